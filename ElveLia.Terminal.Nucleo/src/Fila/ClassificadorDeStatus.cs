using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>A resposta do servidor: o desfecho, o status HTTP, o corpo lido e um detalhe opcional.</summary>
public sealed record RespostaDoServidor<T>(
    DesfechoDoServidor Desfecho,
    int? Status,
    T? Corpo,
    string? Detalhe = null
) where T : class;

/// <summary>
/// Classifica a resposta pelo status HTTP. Os codigos de NAO_ENCONTRADO e de
/// IMPRESSORA_DE_OUTRO_TERMINAL chegam em 404 e 403.
/// </summary>
public static class ClassificadorDeStatus
{
    /// <summary>
    /// Arms are tried in order, so the coded 403 and 404 cases must stay above the bare 401/403 and
    /// 404 arms. A 403 with any other code, or none, counts as a refused credential. A 404 without
    /// NAO_ENCONTRADO counts as the server being out.
    /// </summary>
    public static DesfechoDoServidor Classificar(int status, string? codigo = null) => status switch
    {
        >= 200 and < 300 => DesfechoDoServidor.Sucesso,
        403 when codigo == CodigosDoServidor.TerminalRevogado => DesfechoDoServidor.TerminalRevogado,
        403 when codigo == CodigosDoServidor.ImpressoraDeOutroTerminal => DesfechoDoServidor.ImpressoraDeOutroTerminal,
        401 or 403 => DesfechoDoServidor.CredencialRecusada,
        404 when codigo == CodigosDoServidor.NaoEncontrado => DesfechoDoServidor.NaoEncontrado,
        404 => DesfechoDoServidor.Fora,
        409 => DesfechoDoServidor.Conflito,
        408 or 429 => DesfechoDoServidor.Fora,
        >= 500 => DesfechoDoServidor.Fora,
        _ => DesfechoDoServidor.Recusado,
    };
}
