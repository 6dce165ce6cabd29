using ElveLia.Terminal.Nucleo.Contratos.Servidor;

namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// Monta, a partir de uma leitura crua da máquina, o <see cref="PedidoDaMaquina"/> — e sabe
/// montá-lo do mesmo jeito sempre.
/// </summary>
public static class RetratoDaMaquina
{
    /// <summary>Tamanho máximo do nome de uma impressora e dos textos de porta e driver.</summary>
    public const int TamanhoMaximoDaFila = 120;

    /// <summary>Quantidade máxima de impressoras enviadas.</summary>
    public const int MaximoDeImpressoras = 64;

    /// <summary>Tamanho máximo do nome do PDV no envio.</summary>
    public const int TamanhoMaximoDoNome = 80;

    /// <summary>
    /// O retrato que vale como "esta é a máquina": o nome em branco some do envio, o nome longo
    /// demais é cortado, e as impressoras sem nome ou com o nome grande demais são descartadas;
    /// as restantes saem sem repetição, ordenadas pelo nome e limitadas em quantidade.
    /// </summary>
    public static PedidoDaMaquina Montar(LeituraDaMaquina leitura)
    {
        // A name that is blank after trimming is sent as null, so the server never receives an
        // empty string as the station name.
        var nome = leitura.NomeDoPdv?.Trim();
        if (string.IsNullOrEmpty(nome))
        {
            nome = null;
        }
        else if (nome.Length > TamanhoMaximoDoNome)
        {
            // Trimming again after the cut drops spaces left at the new end. For example, an
            // 85-character name keeps its first 80 characters, minus any trailing spaces.
            nome = nome[..TamanhoMaximoDoNome].TrimEnd();
        }

        // Printers are filtered before the cap of 64, and an over-long name drops the printer
        // instead of being cut. Cutting could let two distinct names collide.
        var impressoras = (leitura.Impressoras ?? [])
            .Where(i => !string.IsNullOrWhiteSpace(i.Nome) && i.Nome.Trim().Length <= TamanhoMaximoDaFila)
            .Select(i => new ImpressoraDetectada(
                i.Nome.Trim(),
                Cortar(i.Porta),
                Cortar(i.Driver),
                i.Padrao))
            .DistinctBy(i => i.Nome, StringComparer.Ordinal)
            .OrderBy(i => i.Nome, StringComparer.Ordinal)
            .Take(MaximoDeImpressoras)
            .ToList();

        return new PedidoDaMaquina(nome, impressoras);
    }

    /// <summary>
    /// A impressão digital da máquina — o nome mais cada impressora (nome, porta, driver e se é a
    /// padrão) na mesma ordem em que o envio as manda.
    /// </summary>
    public static string ImpressaoDigital(PedidoDaMaquina pedido)
    {
        var partes = new List<string> { pedido.Nome ?? string.Empty };
        // The ordinal sort in Montar fixes the order here, so the same machine always gives the
        // same fingerprint. Unit and record separators keep fields and printers from running
        // together.
        partes.AddRange(pedido.ImpressorasWindows.Select(
            i => $"{i.Nome}\u001F{i.Porta}\u001F{i.Driver}\u001F{(i.Padrao ? 1 : 0)}"));
        return string.Join('\u001E', partes);
    }

    /// <summary>
    /// Port and driver texts are cut, not dropped, because the printer's identity is its name
    /// alone.
    /// </summary>
    private static string? Cortar(string? texto)
    {
        var aparado = texto?.Trim();
        if (string.IsNullOrEmpty(aparado))
        {
            return null;
        }

        return aparado.Length > TamanhoMaximoDaFila ? aparado[..TamanhoMaximoDaFila] : aparado;
    }
}
