using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>As esperas do processador e o tamanho da mensagem que a fila registra.</summary>
public sealed record OpcoesDoProcessador
{
    /// <summary>Teto da mensagem que a fila registra numa falha; o resto se guarda por nome.</summary>
    public const int TamanhoMaximoDaMensagem = 300;

    /// <summary>
    /// Required, so every options instance must name a version when built.
    /// </summary>
    public required string Versao { get; init; }

    /// <summary>Espera quando nao ha nada para anunciar nem impressao a vista.</summary>
    public TimeSpan IntervaloDaFila { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>De quanto em quanto tempo o terminal se anuncia ao servidor.</summary>
    public TimeSpan IntervaloDoAnuncio { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>De quanto em quanto tempo o terminal atualiza as definicoes publicadas.</summary>
    public TimeSpan IntervaloDaConfiguracao { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Espera entre duas tentativas quando o servidor esta fora.</summary>
    public TimeSpan EsperaComServidorFora { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Espera entre duas tentativas quando a credencial foi recusada.</summary>
    public TimeSpan EsperaComCredencialRecusada { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Quanto esperar antes de ver de novo se o pedido ja foi lancado.</summary>
    public TimeSpan IntervaloDoAcompanhamento { get; init; } = TimeSpan.Zero;

    /// <summary>Quantos trabalhos cada leitura da fila de uma impressora pede ao servidor.</summary>
    public int LimiteDaFila { get; init; } = 10;

    /// <summary>Quantas confirmacoes pendentes o agente guarda, no maximo.</summary>
    public int MaximoDeConfirmacoesPendentes { get; init; } = 100;
}

/// <summary>O que a recarga do vinculo do servidor devolveu.</summary>
public sealed record ResultadoDaRecarga(
    bool Vinculado,
    DesfechoDoServidor Desfecho,
    int? Status,
    int Impressoras,
    int Balancas);

/// <summary>
/// O agente so se apresenta se a API guardada esta entre as que ele atende.
/// </summary>
public static class ConferenciaDoVinculoGuardado
{
    /// <summary>O motivo da divergencia, ou null quando a API guardada e atendida.</summary>
    public static MotivoSemVinculo? Conferir(string api, string identificador, IReadOnlyCollection<string> apiPermitidas)
    {
        // A null result means the stored API is allowed and the agent may present itself.
        if (Comum.Enderecos.ApiPermitida(api, apiPermitidas))
        {
            return null;
        }

        // Without an identifier the terminal part is omitted; otherwise it reads " (terminal X)".
        var quem = string.IsNullOrWhiteSpace(identificador) ? string.Empty : $" (terminal {identificador})";
        // An empty allowed list gets its own wording, so the message never ends in an empty list.
        var atendidas = apiPermitidas.Count == 0
            ? "não tem nenhuma API permitida"
            : $"só permite {string.Join(", ", apiPermitidas)}";
        // The message names both the stored API and the allowed ones so the operator can see the
        // mismatch.
        return new MotivoSemVinculo(
            MotivosSemVinculo.ApiNaoPermitida,
            $"O vínculo guardado aponta para {api}{quem}, e este agente {atendidas}. " +
            "Vincule o agente a este terminal.");
    }
}

/// <summary>O vinculo que este processo esta usando, com quem o lancador pode consultar a vista.</summary>
public interface IVinculoAtual
{
    bool Vinculado { get; }

    string Identificador { get; }

    /// <summary>
    /// Geracao is a long, so comparing values read at different times shows whether the link
    /// changed in between.
    /// </summary>
    long Geracao { get; }

    /// <summary>Null num agente antigo: so o Agente tem o que dizer.</summary>
    MotivoSemVinculo? MotivoSemVinculo => null;
}
