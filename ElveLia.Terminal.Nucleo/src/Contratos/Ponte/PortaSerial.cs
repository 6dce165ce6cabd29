/*
 * Immutable record pairing a port string with its description text.
 */
namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

public sealed record PortaSerial(string Porta, string Descricao);
