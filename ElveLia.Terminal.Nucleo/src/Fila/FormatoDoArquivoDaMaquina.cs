using System.Text.Json;

namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// O arquivo que carrega a identidade da máquina: o nome do arquivo e a leitura do nome do PDV
/// gravado nele.
/// </summary>
public static class FormatoDoArquivoDaMaquina
{
    /// <summary>Nome do arquivo da identidade da máquina.</summary>
    public const string NomeDoArquivo = "maquina.json";

    /// <summary>
    /// O nome que mora num conteúdo do <c>maquina.json</c>, ou <c>null</c> quando não há: JSON que
    /// não leia, ou arquivo sem um nome de fato.
    /// </summary>
    public static string? LerNome(string conteudo)
    {
        // Empty or whitespace content counts as no name and skips parsing entirely.
        if (string.IsNullOrWhiteSpace(conteudo))
        {
            return null;
        }

        try
        {
            // The depth cap of 8 limits how deep a corrupted or hand-edited file can nest.
            using var documento = JsonDocument.Parse(conteudo, new JsonDocumentOptions { MaxDepth = 8 });
            if (documento.RootElement.ValueKind != JsonValueKind.Object
                || !documento.RootElement.TryGetProperty("nome_do_pdv", out var nome)
                || nome.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var aparado = nome.GetString()?.Trim();
            return string.IsNullOrEmpty(aparado) ? null : aparado;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
