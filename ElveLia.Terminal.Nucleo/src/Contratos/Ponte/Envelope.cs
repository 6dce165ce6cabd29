using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElveLia.Terminal.Nucleo.Comum;

namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

/// <summary>Pedido de uma tela: identifica, diz o tipo e leva os dados.</summary>
public sealed record PedidoDaPonte(
    string Id,
    string Tipo,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Dados)
{
    /// <summary>
    /// Versão do envelope. Sai como o primeiro campo do json.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public int Wss => Envelope.Versao;
}

/// <summary>Resposta a um pedido: sempre com o mesmo id do pedido.</summary>
public sealed record RespostaDaPonte
{
    /// <summary>Versão do envelope; ver <see cref="PedidoDaPonte.Wss"/>.</summary>
    public int Wss { get; init; } = Envelope.Versao;

    public string? Id { get; init; }
    public bool Ok { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Dados { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ErroDaPonte? Erro { get; init; }
}

/// <summary>Erro estável no envelope.</summary>
public sealed record ErroDaPonte(string Codigo, string Mensagem);

/// <summary>
/// Validação do envelope da ponte: lê os pedidos com rigor e monta as respostas de sucesso e de falha.
/// </summary>
public static class Envelope
{
    /// <summary>
    /// Versão única do envelope. Este valor aparece nos pedidos como <c>"wss": 1</c>.
    /// </summary>
    public const int Versao = 1;

    /// <summary>
    /// Tamanho máximo do Id.
    /// </summary>
    public const int TamanhoMaximoDoId = 128;

    /// <summary>
    /// Erro de formato encontrado na ponte local: o json veio fora do contrato ou com tipo, id ou versão errados.
    /// </summary>
    private const string MensagemDeEnvelopeDesconhecido =
        "O ElveLia Terminal não entendeu o pedido. Atualize o ElveLia Terminal.";

    /// <summary>
    /// Lê uma linha com um pedido. Nunca lança: o que o navegador manda é entrada suspeita, e um
    /// pedido quebrado é recusado com a resposta pronta.
    /// </summary>
    public static LeituraDoEnvelope Ler(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Recusar(null);

        JsonDocument doc;
        try
        {
            // The depth limit of 32 bounds nesting in input from the browser; deeper documents
            // throw JsonException and are refused below like any other bad line.
            doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
        }
        catch (JsonException)
        {
            return Recusar(null);
        }
        // Everything kept past this block must be copied out, because elements of doc become
        // unusable once it is disposed.
        using (doc)
        {
            JsonElement raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object)
                return Recusar(null);

            // O id vem antes de qualquer outra conferência, porque ele é o que comanda a resposta.
            // Um id bom (de texto, não vazio e curto) é devolvido na resposta de recusa; um id
            // ausente ou ruim (vazio ou maior que TamanhoMaximoDoId) fica fora da resposta.
            string? id = raiz.TryGetProperty("id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString()
                : null;
            // An id of only whitespace or longer than 128 characters is treated as absent, so the
            // refusal is sent without an id rather than echoing it.
            if (string.IsNullOrWhiteSpace(id) || id.Length > TamanhoMaximoDoId) id = null;

            // A versão do contrato vem logo depois do id.
            if (!raiz.TryGetProperty("wss", out JsonElement wssEl)
                || wssEl.ValueKind != JsonValueKind.Number
                || !wssEl.TryGetInt32(out int wss)
                || wss != Versao
                || id is null)
                return Recusar(id);

            // The tipo must be a non-blank string; its content is not checked here, so an unknown
            // tipo still produces a valid request.
            if (!raiz.TryGetProperty("tipo", out JsonElement tipoEl)
                || tipoEl.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(tipoEl.GetString()))
                return Recusar(id);

            // `dados` é opcional: um pedido sem a propriedade ou com null chega sem dados.
            JsonElement? dados = raiz.TryGetProperty("dados", out JsonElement dadosEl) && dadosEl.ValueKind != JsonValueKind.Null
                ? dadosEl.Clone()
                : null;

            // The null-forgiving operator holds because the check just above refused any tipo that
            // is null or blank.
            return new LeituraDoEnvelope(new PedidoDaPonte(id, tipoEl.GetString()!, dados), null);
        }
    }

    /// <summary>
    /// O conteúdo de <c>dados</c> lido como <typeparamref name="T"/>. Um pedido sem <c>dados</c> é
    /// lido como <c>{}</c> (valores padrão da entrada); dados que não são um objeto, ou que não se
    /// leem como o modelo, dão false, sem lançar.
    /// </summary>
    public static bool TentarLerDados<T>(PedidoDaPonte pedido, [NotNullWhen(true)] out T? dados) where T : class
    {
        // Data that is present but not an object, such as an array or a number, skips both
        // branches and leaves null, so the method returns false without throwing.
        dados = null;
        try
        {
            // A request without dados is read as an empty object, so a model whose fields all have
            // defaults is accepted with those defaults.
            if (pedido.Dados is null)
                dados = JsonSerializer.Deserialize<T>("{}", OpcoesJson.Padrao);
            else if (pedido.Dados.Value.ValueKind == JsonValueKind.Object)
                dados = JsonSerializer.Deserialize<T>(pedido.Dados.Value, OpcoesJson.Padrao);
        }
        catch (JsonException)
        {
            dados = null;
        }
        // The deserializer can yield null without throwing, for example for the JSON literal null,
        // and that case is reported as false too.
        return dados is not null;
    }

    /// <summary>Resposta de sucesso com o conteúdo do tipo (pode ser vazio).</summary>
    public static RespostaDaPonte Sucesso<T>(string id, T dados) => new()
    {
        Id = id,
        Ok = true,
        Dados = JsonSerializer.SerializeToElement(dados, OpcoesJson.Padrao),
    };

    /// <summary>Resposta de falha estável, para a tela agir pelo código.</summary>
    public static RespostaDaPonte Falha(string? id, string codigo, string mensagem) => new()
    {
        Id = id,
        Ok = false,
        Erro = new ErroDaPonte(codigo, mensagem),
    };

    /// <summary>Serializa uma resposta da ponte no padrão do envelope, sem indentação (uma linha só).</summary>
    public static string Serializar(RespostaDaPonte resposta)
    {
        // OpcoesJson.Padrao is also used when reading, so anything written here can be read back
        // by LerResposta.
        return JsonSerializer.Serialize(resposta, OpcoesJson.Padrao);
    }

    /// <summary>
    /// Serializa um pedido da ponte no padrão do envelope, sem indentação (uma linha só); a mesma forma
    /// com que o <see cref="Ler"/> lê.
    /// </summary>
    public static string Serializar(PedidoDaPonte pedido)
    {
        return JsonSerializer.Serialize(pedido, OpcoesJson.Padrao);
    }

    /// <summary>
    /// Lê uma resposta da ponte a partir do texto (null se o texto não ler como resposta).
    /// </summary>
    public static RespostaDaPonte? LerResposta(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // A line that is valid JSON but not shaped like a reply can still produce an object
            // with default fields, so callers should check Ok and Id as well.
            return JsonSerializer.Deserialize<RespostaDaPonte>(json, OpcoesJson.Padrao);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uma linha que não dava para ler como pedido: a resposta sai como recusa, e o id é devolvido
    /// só quando já tinha dado para pegar (senão a resposta sai sem id).
    /// </summary>
    private static LeituraDoEnvelope Recusar(string? id)
    {
        // Every envelope refusal uses the same code and message, so the page cannot tell which
        // rule failed; only the presence of the id differs.
        return new LeituraDoEnvelope(null, Falha(id, CodigosDeErro.EnvelopeDesconhecido, MensagemDeEnvelopeDesconhecido));
    }
}

/// <summary>Resultado da leitura de uma linha: um pedido válido, ou a resposta de recusa pronta.</summary>
public readonly record struct LeituraDoEnvelope(PedidoDaPonte? Pedido, RespostaDaPonte? Recusa);
