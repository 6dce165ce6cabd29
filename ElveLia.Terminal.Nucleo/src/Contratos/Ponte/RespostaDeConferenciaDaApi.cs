/*
 * Immutable record with one flag, Permitida, carrying a yes-or-no result.
 */
namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

public sealed record RespostaDeConferenciaDaApi(bool Permitida);
