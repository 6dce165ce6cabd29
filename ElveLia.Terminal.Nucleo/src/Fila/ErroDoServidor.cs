using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>Le o envelope de erro da API ({"erro": {"codigo": ...}}).</summary>
public static class ErroDoServidor
{
    /// <summary>Teto do codigo de erro extraido do corpo.</summary>
    public const int TamanhoMaximoDoCodigo = 64;

    /// <summary>
    /// Devolve o codigo do erro ou null. Falha em silencio por contrato: a chamada que
    /// classificou o erro pelo status nunca morre por causa do corpo.
    /// </summary>
    public static string? LerCodigo(ReadOnlySpan<byte> corpo)
    {
        // An empty body has no code, so it returns null without invoking the parser.
        if (corpo.IsEmpty)
        {
            return null;
        }

        try
        {
            // MaxDepth 16 caps nesting, so a deeply nested body throws JsonException and yields
            // null instead of being parsed.
            var leitor = new Utf8JsonReader(corpo, new JsonReaderOptions { MaxDepth = 16 });
            // ParseValue reads only the first JSON value, and the using disposes the document's
            // pooled buffers.
            using var documento = JsonDocument.ParseValue(ref leitor);
            return LerCodigoDoElemento(documento.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? LerCodigoDoElemento(JsonElement raiz)
    {
        // Any shape other than {"erro": {"codigo": "<string>"}} yields null, including a numeric
        // or null codigo.
        if (raiz.ValueKind != JsonValueKind.Object
            || !raiz.TryGetProperty("erro", out var erro)
            || erro.ValueKind != JsonValueKind.Object
            || !erro.TryGetProperty("codigo", out var codigo)
            || codigo.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var valor = codigo.GetString();
        // A blank code, or one over 64 characters, yields null, so callers only ever see a usable
        // short code.
        return !string.IsNullOrWhiteSpace(valor) && valor.Length <= TamanhoMaximoDoCodigo ? valor : null;
    }
}
