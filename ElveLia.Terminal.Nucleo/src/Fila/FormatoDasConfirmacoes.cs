using System.Text.Json;
using ElveLia.Terminal.Nucleo.Comum;

namespace ElveLia.Terminal.Nucleo.Fila;

public static class FormatoDasConfirmacoes
{
    public const int Versao = 1;

    // Cem caracteres dão folga de sobra para qualquer formato de chave sensato, e
    // cortam na origem a entrada de um arquivo adulterado que usa o Id como bomba.
    public const int TamanhoMaximoDoId = 100;

    public static string Escrever(IReadOnlyCollection<ConfirmacaoPendente> pendentes)
    {
        var arquivo = new Arquivo(
            Versao,
            [.. pendentes.Select(p => new Item(p.TrabalhoId, p.ImpressoraId))]);

        return JsonSerializer.Serialize(arquivo, OpcoesJson.Padrao);
    }

    /// <summary>
    /// Reads at most maximo entries. Any unreadable file, wrong version or missing list gives an
    /// empty list rather than an error.
    /// </summary>
    public static IReadOnlyList<ConfirmacaoPendente> Ler(string json, int maximo)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<ConfirmacaoPendente>();
        }

        Arquivo? arquivo;
        try
        {
            arquivo = JsonSerializer.Deserialize<Arquivo>(json, OpcoesJson.Padrao);
        }
        catch (JsonException)
        {
            // Arquivo corrompido perde a lista.
            return Array.Empty<ConfirmacaoPendente>();
        }

        if (arquivo?.Versao != Versao || arquivo.Pendentes is null)
        {
            return Array.Empty<ConfirmacaoPendente>();
        }

        // Duplicates are matched ignoring case and only the first one is kept, so a job is never
        // confirmed twice.
        var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var validas = new List<ConfirmacaoPendente>();

        foreach (var item in arquivo.Pendentes)
        {
            // O arquivo é do operador, não do servidor: cada entrada é conferida aqui.
            if (validas.Count >= maximo)
            {
                break;
            }

            if (item is null || item.TrabalhoId is null || item.ImpressoraId is null)
            {
                continue;
            }

            if (!Valido(item.TrabalhoId) || !Valido(item.ImpressoraId))
            {
                continue;
            }

            if (!vistos.Add(item.TrabalhoId))
            {
                continue;
            }

            validas.Add(new ConfirmacaoPendente(item.TrabalhoId, item.ImpressoraId));
        }

        return validas;
    }

    private static bool Valido(string id) => !string.IsNullOrWhiteSpace(id) && id.Length <= TamanhoMaximoDoId;

    private sealed record Arquivo(int? Versao, IReadOnlyList<Item>? Pendentes);
    private sealed record Item(string TrabalhoId, string ImpressoraId);
}
