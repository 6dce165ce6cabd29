/*
 * Checks ESC/POS rendering of queue jobs: copies separated by cuts, where the drawer pulse goes,
 * the second-copy banner, styled lines with QR codes, the diagnostic page, destination address
 * rules and driver classification. Jobs are built as TrabalhoNaFila, turned into a document by
 * DocumentoParaImprimir.De and rendered with the ESCPOS profile, then known byte sequences are
 * counted in the output.
 */
using System.Text;
using ElveLia.Terminal.Nucleo.Contratos.Servidor;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Testes;

public class ImpressaoTestes
{
    /// <summary>
    /// The profile lookup is taken to succeed for ESCPOS.
    /// </summary>
    private static readonly IPerfilDeImpressora EscPos = PerfisDeImpressora.Obter("ESCPOS")!;

    private static int Ocorrencias(byte[] dados, byte[] trecho) =>
        Enumerable.Range(0, dados.Length - trecho.Length + 1).Count(i => dados.AsSpan(i, trecho.Length).SequenceEqual(trecho));

    [Fact]
    public void ViasCortadasUmaAUmaEGavetaNoFim()
    {
        var trabalho = new TrabalhoNaFila("T1", "IMP-1", "PEDIDO", "Pão de açúcar", 2, 0, null, null, true);

        var bytes = RenderizadorEscPos.Renderizar(DocumentoParaImprimir.De(trabalho), EscPos);

        // The output starts with ESC @, the initialize command.
        Assert.Equal([0x1B, 0x40], bytes[..2]);
        // Two copies give two cuts and print the text twice.
        Assert.Equal(2, Ocorrencias(bytes, EscPos.Corte.ToArray()));
        Assert.Equal(2, Ocorrencias(bytes, EscPos.CodificarTexto("Pão de açúcar\n")));
        // The drawer pulse is the last 5 bytes, after the final cut.
        Assert.Equal(EscPos.PulsoDaGaveta.ToArray(), bytes[^5..]);
        // A página 850 tem as letras do português: nada vira '?'.
        Assert.DoesNotContain((byte)'?', EscPos.CodificarTexto("ãõçáéíóúâêô"));
    }

    [Fact]
    public void SegundaViaLevaAFaixaENaoAbreAGaveta()
    {
        // A value set in the field after null marks a second copy. Asking for 9 copies prints the
        // banner only MaximoDeVias times, and the drawer stays shut even with its flag on.
        var trabalho = new TrabalhoNaFila("T2", "IMP-1", "PEDIDO", "Pedido 7", 9, 0, null, "T1", true);

        var bytes = RenderizadorEscPos.Renderizar(DocumentoParaImprimir.De(trabalho), EscPos);

        Assert.Equal(RenderizadorEscPos.MaximoDeVias, Ocorrencias(bytes, Encoding.ASCII.GetBytes(RenderizadorEscPos.FaixaDeSegundaVia)));
        Assert.Equal(0, Ocorrencias(bytes, EscPos.PulsoDaGaveta.ToArray()));
    }

    [Fact]
    public void AbrirGavetaSoPulsa()
    {
        var trabalho = new TrabalhoNaFila("T3", "IMP-1", TiposDeTrabalho.AbrirGaveta, "ignorado", 1, 0, null, null, null);

        var documento = DocumentoParaImprimir.De(trabalho);

        // The text is ignored: the output is only initialize plus the pulse, and the page renderer
        // builds no page.
        Assert.Equal([.. ComandosEscPos.Inicializar, .. EscPos.PulsoDaGaveta], RenderizadorEscPos.Renderizar(documento, EscPos));
        Assert.Null(RenderizadorDePagina.Montar(documento, 48));
    }

    [Fact]
    public void LinhasEstruturadasLevamOEstiloEOQrcode()
    {
        var trabalho = new TrabalhoNaFila("T4", "IMP-1", "PEDIDO", "", 1, 0, null, null, false,
            [new LinhaDoPapel("TOTAL", true, true), new LinhaDoPapel("x", null, null, "https://elvelia.com.br/p/7")]);

        var bytes = RenderizadorEscPos.Renderizar(DocumentoParaImprimir.De(trabalho), EscPos);

        // Bold and double size wrap the text and are switched off in reverse order.
        byte[] total = [.. ComandosEscPos.NegritoLiga, .. ComandosEscPos.TamanhoDuplo, .. Encoding.ASCII.GetBytes("TOTAL\n"),
            .. ComandosEscPos.TamanhoNormal, .. ComandosEscPos.NegritoDesliga];
        Assert.Equal(1, Ocorrencias(bytes, total));
        Assert.Equal(1, Ocorrencias(bytes, RenderizadorEscPos.ComandosDoQrcode("https://elvelia.com.br/p/7")));
    }

    [Fact]
    public void PaginaDeDiagnosticoTemARéguaDaLargura()
    {
        // Width maps to columns: 58 mm gives 32 and 80 mm gives 48.
        Assert.Equal(32, PaginaDeDiagnostico.ColunasPara(58));
        Assert.Equal(48, PaginaDeDiagnostico.ColunasPara(80));

        var pagina = PaginaDeDiagnostico.MontarParaPagina("WINDOWS", "Caixa", 58, DateTimeOffset.Now);

        Assert.Contains("12345678901234567890123456789012", pagina.Vias[0]);
        Assert.Contains(pagina.Vias[0], l => l.Contains("WINDOWS Caixa"));
        // The first line of the first copy is bold.
        Assert.True(pagina.EstiloDe(0, 0).Negrito);
    }

    [Theory]
    [InlineData("REDE", "192.168.0.50", true)]
    [InlineData("REDE", "impressora.local:9101", true)]
    [InlineData("REDE", "8.8.8.8", false)]
    [InlineData("REDE", "192.168.0.50:0", false)]
    [InlineData("REDE", "impressora.com.br", false)]
    [InlineData("SERIAL", "COM3:9600", true)]
    [InlineData("SERIAL", "COM0", false)]
    [InlineData("SERIAL", "COM3:12", false)]
    [InlineData("WINDOWS", "EPSON TM-T20 Caixa", true)]
    [InlineData("windows", "Caixa", false)]
    public void DestinoSoPassaPelaRegraDoTipo(string tipo, string destino, bool aceito)
    {
        // Conferir returns null when the destination passes. The tipo is case-sensitive, port 0
        // and public hosts are refused, and serial needs a COM number above 0 with a valid speed.
        Assert.Equal(aceito, EnderecoDeDestino.Conferir(tipo, destino) is null);
    }

    [Fact]
    public void DriverDePaginaRecusaEscPos()
    {
        // A PDF driver counts as a page driver; the generic text-only driver does not.
        Assert.True(ClasseDoDriver.EhPaginaCerta("Microsoft Print To PDF"));
        Assert.False(ClasseDoDriver.EhPaginaCerta("Generic / Text Only"));
    }
}
