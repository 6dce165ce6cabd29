namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// A situacao de acesso ao servidor que o agente informa.
/// </summary>
public static class SituacoesDoServidor
{
    /// <summary>
    /// Values sent in the status report as they are.
    /// </summary>
    public const string Ok = "OK";

    public const string Fora = "FORA";

    public const string CredencialRecusada = "CREDENCIAL_RECUSADA";

    public const string TerminalRevogado = "TERMINAL_REVOGADO";

    /// <summary>
    /// O servidor responde, mas falta o vinculo.
    /// </summary>
    public const string NaoVinculado = "NAO_VINCULADO";
}
