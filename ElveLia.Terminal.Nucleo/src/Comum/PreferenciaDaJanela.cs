using System.Text.Json;

namespace ElveLia.Terminal.Nucleo.Comum;

/// <summary>
/// A tela cheia que o atendente escolheu, guardada no janela.json para a próxima abertura.
/// </summary>
public static class PreferenciaDaJanela
{
    /// <summary>A escolha guardada, ou null sem arquivo ou com arquivo que não se lê.</summary>
    public static bool? LerTelaCheia(string caminho)
    {
        try
        {
            return File.Exists(caminho)
                ? JsonSerializer.Deserialize<Arquivo>(File.ReadAllText(caminho), OpcoesJson.Padrao)?.TelaCheia
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Grava a escolha; false quando o arquivo não pôde ser escrito.</summary>
    public static bool GravarTelaCheia(string caminho, bool ligada)
    {
        try
        {
            var pasta = Path.GetDirectoryName(caminho);
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            File.WriteAllText(caminho, JsonSerializer.Serialize(new Arquivo(ligada), OpcoesJson.Padrao));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private sealed record Arquivo(bool? TelaCheia);
}
