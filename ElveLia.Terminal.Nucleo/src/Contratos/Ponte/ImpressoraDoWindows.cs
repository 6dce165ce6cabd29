/*
 * Immutable record holding a name, port, driver text and a default flag.
 */
namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

public sealed record ImpressoraDoWindows(string Nome, string Porta, string Driver, bool Padrao);
