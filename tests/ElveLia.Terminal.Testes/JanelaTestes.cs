/*
 * Tests the window process's message router and its configuration loading. Window requests go to a
 * fake window that records calls. Agent-bound requests go through a pipe client whose pipe nobody
 * serves, so they come back as agent-unreachable. The configuration tests layer base settings, an
 * environment file, a saved preference and command-line arguments, and check the errors raised for
 * bad input.
 */
using System.Text.Json;
using ElveLia.Terminal.Janela;
using ElveLia.Terminal.Janela.Paginas;
using ElveLia.Terminal.Janela.Ponte;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;

namespace ElveLia.Terminal.Testes;

public class JanelaTestes
{
    /// <summary>A janela de teste: guarda o que o roteador pediu.</summary>
    private sealed class JanelaDeTeste : IAtendenteDaJanela
    {
        public List<string> Pedidos { get; } = [];
        /// <summary>
        /// Starts in full screen, as the terminal state test expects.
        /// </summary>
        public bool EmTelaCheia { get; private set; } = true;
        public string Molde { get; private set; } = "normal";
        public bool Maximizada { get; private set; }
        /// <summary>
        /// A null argument toggles the current state.
        /// </summary>
        public bool DefinirTelaCheia(bool? ligada) => EmTelaCheia = ligada ?? !EmTelaCheia;
        public void FecharDepoisDeResponder() => Pedidos.Add("fechar");
        public void Minimizar() => Pedidos.Add("minimizar");
        /// <summary>
        /// Stores whatever is passed, null included.
        /// </summary>
        public string? DefinirMolde(string? molde) => Molde = molde!;
        /// <summary>
        /// Echoes the value without storing it.
        /// </summary>
        public bool DefinirSemBorda(bool ligada) => ligada;
        public void Arrastar() => Pedidos.Add("arrastar");
        public bool AlternarMaximizar() => Maximizada = !Maximizada;
    }

    private readonly JanelaDeTeste _janela = new();
    private readonly RoteadorDeMensagens _roteador;

    /// <summary>
    /// No agent serves this pipe name, so forwarded requests find the agent down.
    /// </summary>
    public JanelaTestes() =>
        _roteador = new RoteadorDeMensagens(new ClienteDoPipe("ElveLia.Terminal.Testes.SemAgente"), "1.0.0", _janela);

    private Task<RespostaDaPonte> PedirAsync(string tipo, string? dados = null) =>
        _roteador.AtenderAsync(AgenteTestes.Pedido(tipo, dados), CancellationToken.None);

    [Fact]
    public async Task PedidosDaJanelaMudamAJanela()
    {
        // Each step reads the reply's data, so it checks that the router passes the window's
        // answer back.
        Assert.False((await PedirAsync("janela.tela_cheia", """{"ligada":false}""")).Dados!.Value.GetProperty("tela_cheia").GetBoolean());
        Assert.Equal("baixo", (await PedirAsync("janela.molde", """{"molde":"baixo"}""")).Dados!.Value.GetProperty("molde").GetString());
        Assert.True((await PedirAsync("janela.maximizar")).Dados!.Value.GetProperty("maximizada").GetBoolean());
        Assert.True((await PedirAsync("janela.sem_borda", """{"ligada":true}""")).Dados!.Value.GetProperty("sem_borda").GetBoolean());
        Assert.True((await PedirAsync("janela.minimizar")).Ok);
        Assert.True((await PedirAsync("janela.arrastar")).Ok);
        Assert.True((await PedirAsync("janela.fechar")).Dados!.Value.GetProperty("fechando").GetBoolean());
        // Only these three calls are recorded; the list shows each was made once, in request
        // order.
        Assert.Equal(["minimizar", "arrastar", "fechar"], _janela.Pedidos);
    }

    [Theory]
    [InlineData("janela.molde", """{"molde":"lado"}""", "DADOS_INVALIDOS")]
    [InlineData("janela.sem_borda", "{}", "DADOS_INVALIDOS")]
    [InlineData("janela.tela_cheia", "[true]", "DADOS_INVALIDOS")]
    [InlineData("agente.estado", null, "TIPO_DESCONHECIDO")]
    [InlineData("agente.reiniciar", null, "TIPO_DESCONHECIDO")]
    [InlineData("balanca.ler", """{"porta":"COM3"}""", "AGENTE_FORA")]
    public async Task RecusasEORepasseSemAgente(string tipo, string? dados, string codigo)
    {
        // Window requests with bad data fail validation. agente.estado and agente.reiniciar are
        // not routed by the window, while balanca.ler is forwarded and fails as AGENTE_FORA.
        Assert.Equal(codigo, (await PedirAsync(tipo, dados)).Erro!.Codigo);
        // No refused request may have changed the window template.
        Assert.Equal("normal", _janela.Molde);
    }

    [Fact]
    public async Task EstadoDoTerminalTrazAJanelaMesmoSemAgente()
    {
        var dados = (await PedirAsync("terminal.estado")).Dados!.Value;

        Assert.Equal("1.0.0", dados.GetProperty("janela").GetProperty("versao").GetString());
        Assert.True(dados.GetProperty("janela").GetProperty("tela_cheia").GetBoolean());
        // With the agent unreachable, the agent field is JSON null rather than an error.
        Assert.Equal(JsonValueKind.Null, dados.GetProperty("agente").ValueKind);
        Assert.Equal("ENVELOPE_DESCONHECIDO", (await _roteador.AtenderAsync("{", CancellationToken.None)).Erro!.Codigo);
    }

    [Fact]
    public void PaginaSemConexaoEscapaOEnderecoEOMotivo()
    {
        // The address carries a quote and a closing script tag, and the reason carries HTML
        // markup.
        var pagina = PaginaSemConexao.Montar("https://pdv.elvelia.com.br/\"</script><script>alert(1)//", "<b>HTTP 502</b> & cia");

        // No template placeholder is left unfilled.
        Assert.DoesNotContain("{{", pagina);
        Assert.DoesNotContain("</script><script>alert", pagina);
        Assert.Contains("&lt;b&gt;HTTP 502&lt;/b&gt; &amp; cia", pagina);
        Assert.Contains("\"https://pdv.elvelia.com.br/\\u0022\\u003C/script\\u003E", pagina);
    }
}

/// <summary>
/// Uses the Ambiente collection because a test sets a process environment variable.
/// </summary>
[Collection("Ambiente")]
public class ConfiguracaoDaJanelaTestes
{
    /// <summary>
    /// Each test instance gets its own temporary folder.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory("janela-").FullName;
    /// <summary>
    /// The saved preference lives under local/janela.json inside that folder.
    /// </summary>
    private string Preferencia => Path.Combine(_pasta, "local", "janela.json");

    private ConfiguracaoDaJanela Carregar(params string[] args) => ConfiguracaoDaJanela.Carregar(_pasta, args, Preferencia);

    private void Arquivo(string nome, string json) => File.WriteAllText(Path.Combine(_pasta, nome), json);

    [Fact]
    public void ArquivoAmbientePreferenciaEArgumentos()
    {
        Arquivo("appsettings.json", """{"PdvUrl":"https://pdv.elvelia.com.br/caixa","OrigensPermitidas":["https://pdv.elvelia.com.br"],"TelaCheia":true}""");
        // The environment file may contain comments and a trailing comma; it overrides only
        // PdvUrl.
        Arquivo("appsettings.Loja.json", """
            {"PdvUrl":"https://pdv.elvelia.com.br/loja", // comentário
            }
            """);

        // DOTNET_ENVIRONMENT selects appsettings.Loja.json; the finally block resets it so other
        // tests don't see it.
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "Loja");
        try
        {
            var configuracao = Carregar();
            Assert.Equal("https://pdv.elvelia.com.br/loja", configuracao.PdvUrl);
            // TelaCheia comes from the base file, since the environment file leaves it out.
            Assert.True(configuracao.TelaCheia);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", null);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Preferencia)!);
        File.WriteAllText(Preferencia, """{"tela_cheia":false}""");
        // The saved preference overrides the base file's TelaCheia.
        Assert.False(Carregar().TelaCheia);

        // The arguments override the address, add its origin without the trailing slash to the
        // allowed origins, and ask to start in the tray.
        var comArgumentos = Carregar("--pdv-url", "http://127.0.0.1:5080/", "--bandeja");
        Assert.Equal("http://127.0.0.1:5080/", comArgumentos.PdvUrl);
        Assert.Contains("http://127.0.0.1:5080", comArgumentos.OrigensPermitidas);
        Assert.True(comArgumentos.IniciarNaBandeja);
        File.Delete(Preferencia);
        // With the preference removed, the flag alone turns full screen off.
        Assert.False(Carregar("--sem-tela-cheia").TelaCheia);
    }

    [Fact]
    public void ErrosDeConfiguracao()
    {
        // With no appsettings.json in the folder, loading throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => Carregar());

        Arquivo("appsettings.json", """{"PdvUrl":"https://pdv.elvelia.com.br/","OrigensPermitidas":["https://outro.elvelia.com.br"]}""");
        // The address's origin is not in the allowed list.
        Assert.Throws<InvalidDataException>(() => Carregar());
        Assert.Throws<ArgumentException>(() => Carregar("--errado"));
        // An unknown flag and a flag missing its value both throw ArgumentException.
        Assert.Throws<ArgumentException>(() => Carregar("--pdv-url"));

        Arquivo("appsettings.json", """{"OrigensPermitidas":["http://pdv.loja"]}""");
        // Plain http on a non-loopback host is refused even though its origin is listed, while the
        // loopback http address above was accepted.
        Assert.Throws<InvalidDataException>(() => Carregar("--pdv-url", "http://pdv.loja/"));
    }
}
