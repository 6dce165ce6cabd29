/*
 * Drives the agent's bridge attendant end to end with JSON request lines, the way the page sends
 * them, and checks each reply's ok flag, data and error code. The helpers build a fresh attendant
 * per test over its own temporary data folder, so no bond or stored state carries from one test to
 * the next. Network printing is checked against a loopback TCP listener that captures the bytes
 * sent. One test goes through the named pipe server, and the last ones cover the argument parser
 * and the diagnostic command.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElveLia.Terminal.Agente.Configuracao;
using ElveLia.Terminal.Agente.Servicos;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElveLia.Terminal.Testes;

public class AgenteTestes
{
    /// <summary>
    /// A null folder gets a new temporary subdirectory, so every options object starts from empty
    /// data unless a test passes a path.
    /// </summary>
    internal static OpcoesDoAgente Opcoes(IReadOnlyList<string> apis, string? pastaDeDados = null) => new()
    {
        ApiPermitidas = apis,
        PastaDeDados = pastaDeDados ?? Directory.CreateTempSubdirectory("agente-").FullName,
        PastaRestrita = false,
        Versao = "1.0.0",
    };

    /// <summary>
    /// Builds the whole agent assembly with a no-op logger factory and keeps only its attendant;
    /// the strings given become the allowed API list.
    /// </summary>
    internal static AtendenteDaPonte Atendente(params string[] apis) =>
        new MontagemDoAgente(Opcoes(apis), NullLoggerFactory.Instance).Atendente;

    /// <summary>A linha de um pedido da ponte, como a página manda.</summary>
    internal static string Pedido(string tipo, string? dados = null) =>
        $$"""{"wss":1,"id":"t1","tipo":"{{tipo}}"{{(dados is null ? "" : ",\"dados\":" + dados)}}}""";

    internal static Task<RespostaDaPonte> PerguntarAsync(AtendenteDaPonte atendente, string tipo, string? dados = null) =>
        atendente.AtenderAsync(Pedido(tipo, dados), CancellationToken.None);

    /// <summary>Uma impressora de rede de teste no loopback: devolve a porta e o que ela receber.</summary>
    internal static (int Porta, Task<byte[]> Recebido) ImpressoraDeRede()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint after
        // Start.
        var escuta = new TcpListener(IPAddress.Loopback, 0);
        escuta.Start();
        // Accepts one connection and copies until the sender closes its side, so the task ends
        // only after the agent closes the socket; the listener then stops.
        async Task<byte[]> ReceberAsync()
        {
            using var cliente = await escuta.AcceptTcpClientAsync();
            using var memoria = new MemoryStream();
            await cliente.GetStream().CopyToAsync(memoria);
            escuta.Stop();
            return memoria.ToArray();
        }
        // ReceberAsync is started here, before the caller sends anything, so the accept is already
        // pending when the agent connects.
        return (((IPEndPoint)escuta.LocalEndpoint).Port, ReceberAsync());
    }

    [Fact]
    public async Task EstadoSemVinculo()
    {
        // A fresh data folder means no bond was ever stored.
        var resposta = await PerguntarAsync(Atendente(), "agente.estado");

        Assert.True(resposta.Ok);
        Assert.False(resposta.Dados!.Value.GetProperty("vinculado").GetBoolean());
        Assert.Equal("NAO_VINCULADO", resposta.Dados.Value.GetProperty("servidor").GetProperty("situacao").GetString());
    }

    [Fact]
    public async Task ConfereAApiPelaListaDoAgente()
    {
        var atendente = Atendente("http://127.0.0.1:5080");

        // The list entry has no trailing slash and the request has one, and the test expects them
        // to match; an address outside the list gets API_NAO_PERMITIDA.
        Assert.True((await PerguntarAsync(atendente, "agente.conferir_api", """{"api":"http://127.0.0.1:5080/"}""")).Ok);
        Assert.Equal("API_NAO_PERMITIDA", (await PerguntarAsync(atendente, "agente.conferir_api", """{"api":"https://golpe.com"}""")).Erro!.Codigo);
    }

    [Fact]
    public async Task RecarregarSemVinculoEDadosInvalidos()
    {
        // With no dados and no bond, the attendant answers DADOS_INVALIDOS.
        Assert.Equal("DADOS_INVALIDOS", (await PerguntarAsync(Atendente(), "agente.recarregar")).Erro!.Codigo);
    }

    [Fact]
    public async Task TesteLocalNaRedeMandaAPaginaEmEscPos()
    {
        var (porta, recebido) = ImpressoraDeRede();

        // 58 mm maps to 32 columns, so the page's ruler is the digits 1 to 32 on one line.
        var resposta = await PerguntarAsync(Atendente(), "impressora.testar_local",
            $$"""{"destino_tipo":"REDE","destino":"127.0.0.1:{{porta}}","perfil":"ESCPOS","largura_mm":58}""");

        Assert.True(resposta.Ok);
        // This completes only once the agent has closed the connection.
        var bytes = await recebido;
        Assert.Equal([0x1B, 0x40], bytes[..2]);
        // Latin1 maps each byte to one char, so the text search sees the raw bytes.
        Assert.Contains("12345678901234567890123456789012\n", Encoding.Latin1.GetString(bytes));
    }

    [Theory]
    [InlineData("""{"destino_tipo":"REDE","destino":"8.8.8.8","perfil":"ESCPOS"}""", "DADOS_INVALIDOS")]
    [InlineData("""{"destino_tipo":"REDE","destino":"127.0.0.1","perfil":"XPTO"}""", "DADOS_INVALIDOS")]
    [InlineData("""{"destino_tipo":"REDE","destino":"127.0.0.1","perfil":"ESCPOS","largura_mm":30}""", "DADOS_INVALIDOS")]
    [InlineData("""{"destino_tipo":"SERIAL","destino":"127.0.0.1","perfil":"PAGINA"}""", "DADOS_INVALIDOS")]
    public async Task TesteLocalRecusaOQueNaoConfere(string dados, string codigo)
    {
        // The cases are a destination outside the local network, an unknown profile, a width of 30
        // mm, and a serial type given a network address.
        Assert.Equal(codigo, (await PerguntarAsync(Atendente(), "impressora.testar_local", dados)).Erro!.Codigo);
    }

    [Fact]
    public async Task TesteLocalSemNinguemNaPortaFalha()
    {
        // Nothing listens on this port, so the connect fails and the attendant reports
        // IMPRESSORA_FALHOU.
        var fechada = ServidorHttpTestes.PortaLivre();

        var resposta = await PerguntarAsync(Atendente(), "impressora.testar_local", $$"""{"destino_tipo":"REDE","destino":"127.0.0.1:{{fechada}}","perfil":"ESCPOS"}""");

        Assert.Equal("IMPRESSORA_FALHOU", resposta.Erro!.Codigo);
    }

    [Fact]
    public async Task TipoDesconhecidoEEnvelopeQuebrado()
    {
        var atendente = Atendente();

        Assert.Equal("TIPO_DESCONHECIDO", (await PerguntarAsync(atendente, "xyz.abc")).Erro!.Codigo);
        // A truncated JSON line fails at envelope level, before the type is looked at.
        Assert.Equal("ENVELOPE_DESCONHECIDO", (await atendente.AtenderAsync("""{"wss":1,"id":"t1" """, CancellationToken.None)).Erro!.Codigo);
    }

    [Fact]
    public async Task UmaIdaEVoltaPeloPipe()
    {
        // A unique pipe name per run keeps parallel runs from reaching each other's server.
        var nome = "ElveLia.Terminal.Testes." + Guid.NewGuid().ToString("N");
        using var parar = new CancellationTokenSource();
        // The server loop starts before the client connects and runs until parar is cancelled.
        var servindo = new ServidorDoPipe(nome, Atendente(), NullLogger<ServidorDoPipe>.Instance).ServirAsync(parar.Token);

        await using (var pipe = new NamedPipeClientStream(".", nome, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            // Waits at most 5000 ms for the server's pipe.
            await pipe.ConnectAsync(5000);
            await LinhaDoEnvelope.EscreverAsync(pipe, """{"wss":1,"id":"p9","tipo":"agente.estado"}""", CancellationToken.None);
            var resposta = Envelope.LerResposta(await LinhaDoEnvelope.LerAsync(pipe, CancellationToken.None));
            // The reply carries the request's own id.
            Assert.Equal("p9", resposta!.Id);
            Assert.True(resposta.Ok);
        }

        // The using block disposes the client first; cancelling and then awaiting lets the server
        // loop end before the test returns.
        parar.Cancel();
        await servindo;
    }

    [Fact]
    public void ArgumentosDoAgente()
    {
        var lidos = Agente.Configuracao.ArgumentosDoAgente.Ler(["--dados", "/tmp/x", "--api-permitida", "http://127.0.0.1:5080"]);

        Assert.Equal("/tmp/x", lidos.PastaDeDados);
        Assert.Equal(["http://127.0.0.1:5080"], lidos.ApiPermitidasAdicionais);
        // A flag that needs a value but is followed by another flag throws, and so does an unknown
        // flag.
        Assert.Throws<ArgumentException>(() => Agente.Configuracao.ArgumentosDoAgente.Ler(["--dados", "--api-permitida", "x"]));
        Assert.Throws<ArgumentException>(() => Agente.Configuracao.ArgumentosDoAgente.Ler(["--outro"]));
    }

    [Fact]
    public async Task DiagnosticoDaImpressoraImprimeAMesmaPagina()
    {
        var (porta, recebido) = ImpressoraDeRede();
        var saida = new StringWriter();

        // The result is written to saida and the second writer is discarded. At 80 mm the page has
        // 48 columns, and return code 0 means the printout went through.
        var codigo = await Diagnostico.ExecutarAsync(
            Diagnostico.Pedido(["impressora", "--tipo", "REDE", "--destino", $"127.0.0.1:{porta}", "--largura", "80"]),
            Atendente(), saida, TextWriter.Null, CancellationToken.None);

        Assert.Equal(0, codigo);
        Assert.Contains("\"impresso\": true", saida.ToString());
        Assert.Contains("(48 colunas)", Encoding.Latin1.GetString(await recebido));
        // The diagnostic parser rejects an unknown option and an unknown subcommand.
        Assert.Throws<ArgumentException>(() => Diagnostico.Pedido(["impressora", "--porta", "COM3"]));
        Assert.Throws<ArgumentException>(() => Diagnostico.Pedido(["impressoras"]));
    }
}
