namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// O que o agente decide a partir da resposta de um metodo do servidor.
/// </summary>
public enum DesfechoDoServidor
{
    /// <summary>
    /// Outcomes the agent acts on, one value per case.
    /// </summary>
    Sucesso,

    /// <summary>
    /// DNS, recusa de conexao, timeout ou corpo que nao e JSON.
    /// </summary>
    Fora,

    CredencialRecusada,

    NaoEncontrado,

    Conflito,

    /// <summary>
    /// The server answered but refused the request.
    /// </summary>
    Recusado,

    TerminalRevogado,

    ImpressoraDeOutroTerminal,
}
