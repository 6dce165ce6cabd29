/*
 * Immutable record carrying a single Api string, compared by value equality.
 */
namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

public sealed record PedidoDeConferenciaDaApi(string Api);
