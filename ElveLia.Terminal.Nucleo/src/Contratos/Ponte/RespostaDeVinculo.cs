/*
 * Immutable record carrying a single flag, Vinculado, compared by value equality.
 */
namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

public sealed record RespostaDeVinculo(bool Vinculado);
