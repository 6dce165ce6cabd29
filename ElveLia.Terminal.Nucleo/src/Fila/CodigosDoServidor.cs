namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// Codigos de erro que o servidor devolve na chave <c>erro</c>.
/// </summary>
public static class CodigosDoServidor
{
    /// <summary>
    /// The server no longer accepts this terminal.
    /// </summary>
    public const string TerminalRevogado = "TERMINAL_REVOGADO";

    /// <summary>
    /// O trabalho pertence a outro terminal.
    /// </summary>
    public const string ImpressoraDeOutroTerminal = "IMPRESSORA_DE_OUTRO_TERMINAL";

    /// <summary>
    /// The requested item does not exist on the server.
    /// </summary>
    public const string NaoEncontrado = "NAO_ENCONTRADO";
}
