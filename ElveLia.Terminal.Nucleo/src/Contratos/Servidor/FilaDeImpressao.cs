using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElveLia.Terminal.Nucleo.Contratos.Servidor;

/// <summary>
/// Invólucro da fila de impressão: a lista de trabalhos que o servidor entrega ao agente.
/// </summary>
public sealed record FilaDeImpressao(IReadOnlyList<TrabalhoNaFila> Itens);

/// <summary>
/// Um item da fila, como o agente o recebe.
///
/// - <c>ReimpressaoDe</c> vem em branco na entrega inicial e preenchido numa reentrega (segunda
///   via). <c>EhSegundaVia</c> diz qual dos dois o agente recebeu.
/// - <c>Linhas</c>, quando presente, traz o conteúdo estruturado do papel.
/// - <c>CriadoEm</c> é um JsonElement para que o texto que o servidor mandou volte igual.
/// </summary>
public sealed record TrabalhoNaFila(
    string Id,
    string ImpressoraId,
    string Tipo,
    string Conteudo,
    int? Vias,
    int? Tentativas,
    JsonElement? CriadoEm,
    string? ReimpressaoDe,
    bool? AbrirGaveta,
    IReadOnlyList<LinhaDoPapel>? Linhas = null)
{
    /// <summary>
    /// A null, empty or whitespace-only ReimpressaoDe all count as the initial delivery; any other
    /// text marks a second copy.
    /// </summary>
    public bool EhSegundaVia => !string.IsNullOrWhiteSpace(ReimpressaoDe);
}

/// <summary>
/// Um item do conteúdo estruturado do papel.
/// </summary>
public sealed record LinhaDoPapel(string Texto, bool? Negrito, bool? Dupla, string? Qrcode = null);

/// <summary>
/// Corpo do aviso de erro que o agente manda ao servidor.
/// </summary>
public sealed record PedidoDeErro(string Mensagem);

/// <summary>
/// Resposta do servidor ao aviso de erro.
/// </summary>
public sealed record ResultadoDoErro(string Situacao, int? Tentativas);

/// <summary>
/// Pedido de anúncio do terminal. O <c>Identificador</c> nulo é omitido do JSON, não mandado.
/// </summary>
public sealed record PedidoDeAnuncio(string Versao, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Identificador);
