using System.Text.Json;

namespace ElveLia.Terminal.Nucleo.Comum;

/// <summary>
/// O JSON da ponte, da API do servidor e dos arquivos do agente: nomes em snake_case minúsculo.
/// </summary>
public static class OpcoesJson
{
    public static JsonSerializerOptions Padrao { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };
}
