/*
 * Immutable record carrying a single flag, Reiniciando, compared by value equality.
 */
namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

public sealed record RespostaDeReinicio(bool Reiniciando);
