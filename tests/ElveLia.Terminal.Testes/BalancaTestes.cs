/*
 * Tests the Toledo PRT5 frame parser and the scale query over a scripted channel that answers each
 * request with the next queued frame. The test clock makes waits instant, so retries toward a
 * stable weight run without delay.
 */
using ElveLia.Terminal.Nucleo.Balanca;

namespace ElveLia.Terminal.Testes;

public class BalancaTestes
{
    /// <summary>Uma balança de teste: cada pedido devolve o próximo quadro da lista (ou nada).</summary>
    private sealed class CanalDeTeste(params byte[][] respostas) : ICanalDaBalanca
    {
        /// <summary>
        /// The queue order is the order of answers; once it is empty, requests get no reply.
        /// </summary>
        private readonly Queue<byte[]> _respostas = new(respostas);
        private byte[] _pendente = [];
        public int Pedidos { get; private set; }

        public void Escrever(ReadOnlySpan<byte> bytes)
        {
            Pedidos++;
            // Each write counts as one request and replaces any unread bytes with the next frame.
            _pendente = _respostas.Count > 0 ? _respostas.Dequeue() : [];
        }

        public int Ler(Span<byte> destino, TimeSpan espera)
        {
            // Copies as much as fits and keeps the rest, so a frame can be read in pieces; with
            // nothing pending it returns 0, and espera is ignored.
            var n = Math.Min(destino.Length, _pendente.Length);
            _pendente.AsSpan(0, n).CopyTo(destino);
            _pendente = _pendente[n..];
            return n;
        }

        public void DescartarEntrada() => _pendente = [];
    }

    /// <summary>
    /// Wraps the ASCII body between STX (0x02) and ETX (0x03).
    /// </summary>
    private static byte[] Quadro(string corpo) => [0x02, .. System.Text.Encoding.ASCII.GetBytes(corpo), 0x03];

    [Theory]
    [InlineData("01250", EstadoDoQuadro.Completo, "1.250")]
    [InlineData("IIIII", EstadoDoQuadro.Completo, null)]
    [InlineData("01A50", EstadoDoQuadro.Invalido, null)]
    public void ToledoLeOQuadro(string corpo, EstadoDoQuadro estado, string? kg)
    {
        var quadro = ProtocoloToledoPrt5.Instancia.Interpretar(Quadro(corpo));

        Assert.Equal(estado, quadro.Estado);
        if (kg is not null) Assert.Equal(kg, quadro.Leitura!.Value.Kg);
        // The first four bytes lack the closing byte, so the frame reads as incomplete.
        Assert.Equal(EstadoDoQuadro.Incompleto, ProtocoloToledoPrt5.Instancia.Interpretar(Quadro(corpo)[..4]).Estado);
    }

    [Fact]
    public async Task EsperaEstabilizar()
    {
        var canal = new CanalDeTeste(Quadro("IIIII"), Quadro("00500"));

        var resultado = await new ConsultaDaBalanca(new RelogioDeTeste()).ConsultarAsync(ProtocoloToledoPrt5.Instancia, canal, CancellationToken.None);

        Assert.Equal("0.500", resultado.Leitura!.Value.Kg);
        // The unstable first frame makes the query ask again, and the second answer supplies the
        // weight.
        Assert.Equal(2, canal.Pedidos);
    }

    [Theory]
    [InlineData("BALANCA_INSTAVEL", "IIIII", "IIIII", "IIIII", "IIIII", "IIIII", "IIIII", "IIIII", "IIIII", "IIIII")]
    [InlineData("BALANCA_NEGATIVO", "NNNNN")]
    [InlineData("BALANCA_SOBRECARGA", "SSSSS")]
    [InlineData("BALANCA_SEM_RESPOSTA")]
    public async Task DesvioViraOCodigoDele(string codigo, params string[] quadros)
    {
        // With no frames, every request gets silence, which the query reports as
        // BALANCA_SEM_RESPOSTA.
        var canal = new CanalDeTeste([.. quadros.Select(Quadro)]);

        var resultado = await new ConsultaDaBalanca(new RelogioDeTeste()).ConsultarAsync(ProtocoloToledoPrt5.Instancia, canal, CancellationToken.None);

        Assert.Equal(codigo, resultado.Codigo);
    }
}
