namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// O estilo de uma linha: negrito e altura dupla.
/// </summary>
public readonly record struct EstiloDaLinha(bool Negrito, bool Dupla);

/**
 * Um documento pronto para a impressora de pagina: as linhas de cada via, o numero de colunas e,
 * opcionalmente, o estilo de cada linha de cada via (no mesmo indice). Sem estilos (null), tudo e texto puro.
 */
public sealed record DocumentoDePagina(
    IReadOnlyList<IReadOnlyList<string>> Vias,
    int Colunas,
    IReadOnlyList<IReadOnlyList<EstiloDaLinha>>? Estilos = null)
{
    /// <summary>A forma da linha <paramref name="linha"/> da via <paramref name="via"/>, ou a texto puro.</summary>
    public EstiloDaLinha EstiloDe(int via, int linha)
    {
        var estilos = Estilos;
        // A missing style list, or one shorter than the lines, yields plain text (default) instead
        // of an error. Negative indices are not handled here.
        if (estilos is null || via >= estilos.Count || linha >= estilos[via].Count)
        {
            return default;
        }

        return estilos[via][linha];
    }
}

/// <summary>
/// Monta o documento de pagina a partir do documento a imprimir: uma lista de linhas por via, com a
/// marca de segunda via quando pedida.
/// </summary>
public static class RenderizadorDePagina
{
    /// <summary>
    /// Monta as vias do documento (de 1 a 5).
    /// </summary>
    /// <param name="documento">O que vai para as vias; sem conteudo, nao ha documento (nunca vira pagina em branco).</param>
    /// <param name="colunas">Quantas colunas cabem na largura da pagina (no minimo 1).</param>
    public static DocumentoDePagina? Montar(DocumentoParaImprimir documento, int colunas)
    {
        ArgumentNullException.ThrowIfNull(documento);

        if (documento.Conteudo is null)
        {
            return null;
        }

        // The copy count is forced into 1 to 5. For example, 0 becomes 1 and 8 becomes 5.
        var vias = Math.Clamp(documento.Vias, RenderizadorEscPos.MinimoDeVias, RenderizadorEscPos.MaximoDeVias);
        if (documento.TemLinhas)
        {
            // O caminho estruturado: as linhas chegam prontas e com estilo por linha, e a segunda via
            // ganha uma linha de marca em negrito no topo.
            var linhasEscPos = RenderizadorEscPos.LinhasNormalizadas(documento.Linhas!);
            var linhas = new List<string>(linhasEscPos.Select(l => l.Texto.Replace("\t", Tabulacao, StringComparison.Ordinal)));
            var estiloPorLinha = new List<EstiloDaLinha>(linhasEscPos.Select(l => new EstiloDaLinha(l.Negrito, l.Dupla)));
            // Without a second-copy header, every copy shares the same line and style list
            // instances, so none may be changed afterwards.
            var viasPorEntrada = new List<IReadOnlyList<string>>(vias);
            var estilosPorEntrada = new List<IReadOnlyList<EstiloDaLinha>>(vias);
            for (var via = 0; via < vias; via++)
            {
                viasPorEntrada.Add(documento.SegundaVia
                    ? [RenderizadorEscPos.FaixaDeSegundaVia, .. linhas]
                    : linhas);
                // The style list gets the same extra first entry as the lines, keeping the
                // line-to-style indices aligned.
                estilosPorEntrada.Add(documento.SegundaVia
                    ? [new EstiloDaLinha(Negrito: true, Dupla: false), .. estiloPorLinha]
                    : estiloPorLinha);
            }

            // Fewer than 1 column becomes 1.
            return new DocumentoDePagina(viasPorEntrada, Math.Max(colunas, 1), estilosPorEntrada);
        }

        var texto = RenderizadorEscPos.NormalizarTexto(documento.Conteudo).Replace("\t", Tabulacao, StringComparison.Ordinal);
        // O texto corrido vira uma linha por quebra; as quebras do fim nao viram linhas em branco.
        var linhasDoTexto = texto.TrimEnd('\n').Split('\n');
        var viasAntigas = new List<IReadOnlyList<string>>(vias);
        for (var via = 0; via < vias; via++)
        {
            viasAntigas.Add(documento.SegundaVia
                ? [RenderizadorEscPos.FaixaDeSegundaVia, .. linhasDoTexto]
                : linhasDoTexto);
        }

        return new DocumentoDePagina(viasAntigas, Math.Max(colunas, 1));
    }

    public const string Tabulacao = "    ";
}
