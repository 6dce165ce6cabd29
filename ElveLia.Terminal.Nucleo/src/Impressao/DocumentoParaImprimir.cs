using ElveLia.Terminal.Nucleo.Contratos.Servidor;

namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// O que vai para o papel, já sem os detalhes do servidor: o texto (ou as linhas com estilo), as
/// vias, se é segunda via e se a gaveta abre. Sem conteúdo, só a gaveta.
/// </summary>
public sealed record DocumentoParaImprimir(
    string? Conteudo,
    int Vias,
    bool SegundaVia,
    bool AbrirGaveta,
    IReadOnlyList<LinhaDoPapel>? Linhas = null)
{
    public bool TemLinhas => Linhas is { Count: > 0 };

    /// <summary>
    /// Um trabalho <c>ABRIR_GAVETA</c> não leva conteúdo e só abre a gaveta; a reimpressão é a
    /// segunda via.
    /// </summary>
    public static DocumentoParaImprimir De(TrabalhoNaFila trabalho) =>
        trabalho.Tipo == TiposDeTrabalho.AbrirGaveta
            ? new DocumentoParaImprimir(null, 1, false, true)
            : new DocumentoParaImprimir(trabalho.Conteudo, trabalho.Vias ?? 1, trabalho.EhSegundaVia,
                trabalho.AbrirGaveta ?? false, trabalho.Linhas);
}
