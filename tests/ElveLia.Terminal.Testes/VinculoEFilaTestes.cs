/*
 * Runs the agent end to end. The substitute server starts in-process on a random port, fed from a
 * temp JSON file, and a TCP test printer sits at the address the data gives to IMP-REDE. Tests
 * link through the bridge request agente.vincular, post jobs through the /teste endpoints, run one
 * processor cycle, and read the job state back from the server or the bytes from _recebido.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ElveLia.Terminal.Agente.Configuracao;
using ElveLia.Terminal.Agente.Servicos;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace ElveLia.Terminal.Testes;

/// <summary>
/// O agente montado como o início o monta, vinculado ao servidor substituto (stubs/ServidorElveLia) e
/// imprimindo a fila dele numa impressora de rede de teste.
/// </summary>
public sealed class VinculoEFilaTestes : IAsyncLifetime
{
    private WebApplication _servidor = null!;
    private string _api = null!;
    private readonly HttpClient _http = new();
    private readonly int _portaDaImpressora;
    /// <summary>
    /// Completes with the bytes of one connection to the test printer; a test that connects and
    /// closes first uses it up.
    /// </summary>
    private readonly Task<byte[]> _recebido;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own printer port.
    /// </summary>
    public VinculoEFilaTestes() => (_portaDaImpressora, _recebido) = AgenteTestes.ImpressoraDeRede();

    public async Task InitializeAsync()
    {
        var dados = Path.Combine(Directory.CreateTempSubdirectory("servidor-").FullName, "dados.json");
        // The $$ raw string keeps single braces as JSON while {{...}} inserts the printer port.
        // Tests link with tok-1 and CAIXA-01, and the stub checks them against these values.
        await File.WriteAllTextAsync(dados, $$"""
            {"terminais":[{"aparelho_id":"AP-1","identificador":"CAIXA-01","token":"tok-1","loja":"Loja 1","impressoras":[
              {"impressora_id":"IMP-REDE","nome":"Cozinha","largura_mm":80,"destino_tipo":"REDE","destino":"127.0.0.1:{{_portaDaImpressora}}","perfil":"ESCPOS"}]}]}
            """);
        // Port 0 lets the server pick a port; _api is read from Urls only after start.
        _servidor = ServidorElveLia.ServidorElveLia.Criar(["--urls", "http://127.0.0.1:0", "--Dados", dados]);
        await _servidor.StartAsync();
        _api = _servidor.Urls.Single();
    }

    public async Task DisposeAsync() => await _servidor.DisposeAsync();

    /// <summary>
    /// The allow list holds only the stub's URL, so any other API is refused.
    /// </summary>
    private MontagemDoAgente Agente() => new(AgenteTestes.Opcoes([_api]), NullLoggerFactory.Instance);

    private static Task<Nucleo.Contratos.Ponte.RespostaDaPonte> VincularAsync(MontagemDoAgente agente, string api, string token) =>
        AgenteTestes.PerguntarAsync(agente.Atendente, "agente.vincular", $$"""{"token":"{{token}}","api":"{{api}}","identificador":"CAIXA-01"}""");

    private async Task<JsonElement> TrabalhoAsync(string id) =>
        (await _http.GetFromJsonAsync<JsonElement>(_api + "/teste/trabalhos")).EnumerateArray().Single(t => t.GetProperty("id").GetString() == id);

    private async Task<string> NovoTrabalhoAsync(object trabalho) =>
        (await (await _http.PostAsJsonAsync(_api + "/teste/impressoras/IMP-REDE/trabalhos", trabalho)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;

    [Fact]
    public async Task VinculaComOTokenEGuardaACredencial()
    {
        var agente = Agente();

        // The wrong token reaches the server and is refused there. An API outside the list is
        // stopped locally with its own code, and only the right pair links.
        Assert.Equal("SERVIDOR_RECUSOU", (await VincularAsync(agente, _api, "errado")).Erro!.Codigo);
        Assert.Equal("API_NAO_PERMITIDA", (await VincularAsync(agente, "https://golpe.com", "tok-1")).Erro!.Codigo);
        Assert.True((await VincularAsync(agente, _api, "tok-1")).Ok);
        // O agente.json guardado é lido de volta num início novo.
        var relido = new ArmazemDaCredencial(AgenteTestes.Opcoes([_api], Path.GetDirectoryName(agente.Credencial.CaminhoDoArquivo)),
            NullLogger<ArmazemDaCredencial>.Instance);
        // Reading from the folder of the first agent's credential file shows the saved credential
        // is loaded at a new start.
        Assert.Equal(new Credencial(_api, "CAIXA-01", "tok-1"), relido.CredencialAtual());
    }

    [Fact]
    public async Task TrabalhoDaFilaSaiNaImpressoraEFicaImpresso()
    {
        var agente = Agente();
        Assert.True((await VincularAsync(agente, _api, "tok-1")).Ok);
        // Two copies and abrir_gaveta make the received bytes checkable below.
        var id = await NovoTrabalhoAsync(new { conteudo = "Pedido 12", vias = 2, abrir_gaveta = true });

        await ProcessadorDaFilaTestes.CicloAsync(agente.Processador);

        Assert.Equal("IMPRESSO", (await TrabalhoAsync(id)).GetProperty("situacao").GetString());
        var impresso = Encoding.Latin1.GetString(await _recebido);
        // Splitting gives one piece more than there are occurrences, so Length - 1 counts the
        // copies: two.
        Assert.Equal(2, impresso.Split("Pedido 12\n").Length - 1);
        // With abrir_gaveta set, the output must end with exactly these bytes.
        Assert.EndsWith("\u001Bp\0\u0019\u00FA", impresso);
    }

    [Fact]
    public async Task ImpressoraForaDoArVaiParaOErroDoServidor()
    {
        var agente = Agente();
        Assert.True((await VincularAsync(agente, _api, "tok-1")).Ok);
        // Fecha a impressora de teste antes do trabalho.
        using (var cliente = new TcpClient()) { await cliente.ConnectAsync(IPAddress.Loopback, _portaDaImpressora); }
        // Waiting for the empty capture makes sure the test printer has used its one connection,
        // so the print later finds no printer.
        await _recebido;
        var id = await NovoTrabalhoAsync(new { conteudo = "Pedido 13" });

        await ProcessadorDaFilaTestes.CicloAsync(agente.Processador);

        var trabalho = await TrabalhoAsync(id);
        // The server keeps the job pending with one attempt counted, while the agent marks the
        // printer FALHANDO.
        Assert.Equal("PENDENTE", trabalho.GetProperty("situacao").GetString());
        Assert.Equal(1, trabalho.GetProperty("tentativas").GetInt32());
        Assert.Equal("FALHANDO", Assert.Single(agente.Processador.ObterEstado().Impressoras).Situacao);
    }
}
