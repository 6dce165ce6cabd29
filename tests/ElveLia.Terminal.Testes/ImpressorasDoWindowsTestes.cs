/*
 * Runs the agent's Windows printer and scale requests against a per-test copy of the sample
 * spooler folder, pointed to by the ELVELIA_SPOOLER variable. Each test gets a fresh copy, so the
 * printed and queued files it sees come only from that test. The Spooler collection keeps these
 * tests from running in parallel with others that share the variable.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ElveLia.Terminal.Testes;

/// <summary>
/// As impressoras do Windows pelo agente, sobre uma cópia das impressoras de exemplo do substituto do
/// spooler (stubs/windows), que lê a pasta da variável ELVELIA_SPOOLER do ambiente do processo.
/// </summary>
[Collection("Spooler")]
public class ImpressorasDoWindowsTestes
{
    /// <summary>
    /// setenv writes the native process environment, which code outside .NET reads; on Unix,
    /// Environment.SetEnvironmentVariable only updates .NET's own copy.
    /// </summary>
    [DllImport("libc", CharSet = CharSet.Ansi)]
    private static extern int setenv(string nome, string valor, int sobrescrever);

    private readonly string _raiz;

    public ImpressorasDoWindowsTestes()
    {
        // Each test instance gets a new temporary folder.
        _raiz = Directory.CreateTempSubdirectory("spooler-").FullName;
        // The sample folder is found relative to the test output directory.
        var exemplo = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/windows/impressoras");
        foreach (var arquivo in Directory.GetFiles(exemplo, "*", SearchOption.AllDirectories))
        {
            var destino = Path.Combine(_raiz, Path.GetRelativePath(exemplo, arquivo));
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            File.Copy(arquivo, destino);
        }
        // The last argument 1 overwrites the value set by an earlier test.
        setenv("ELVELIA_SPOOLER", _raiz, 1);
    }

    private string Impresso(string impressora) =>
        File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_raiz, impressora, "impressos"))), Encoding.Latin1);

    private static Task<Nucleo.Contratos.Ponte.RespostaDaPonte> TestarAsync(string destino, string perfil, string tipo = "WINDOWS") =>
        AgenteTestes.PerguntarAsync(AgenteTestes.Atendente(), "impressora.testar_local",
            $$"""{"destino_tipo":"{{tipo}}","destino":"{{destino}}","perfil":"{{perfil}}"}""");

    [Fact]
    public async Task PerifericosListaAsImpressorasESemPortaCom()
    {
        var resposta = await AgenteTestes.PerguntarAsync(AgenteTestes.Atendente(), "perifericos.listar");

        // The expected list is in name order, the third printer is the default, and no serial
        // ports exist.
        var impressoras = resposta.Dados!.Value.GetProperty("impressoras_windows").EnumerateArray().ToList();
        Assert.Equal(["Laser Escritorio", "Microsoft Print to PDF", "Termica Caixa", "Termica Desligada"],
            impressoras.Select(i => i.GetProperty("nome").GetString()));
        Assert.True(impressoras[2].GetProperty("padrao").GetBoolean());
        Assert.Equal("USB001", impressoras[2].GetProperty("porta").GetString());
        Assert.Empty(resposta.Dados.Value.GetProperty("portas_serial").EnumerateArray());
    }

    [Fact]
    public async Task TrabalhoRawSaiComOsBytes()
    {
        Assert.True((await TestarAsync("Termica Caixa", "ESCPOS")).Ok);
        // Raw ESC/POS output arrives unchanged and starts with the initialize bytes.
        Assert.StartsWith("\u001B@", Impresso("Termica Caixa"));
    }

    [Fact]
    public async Task TrabalhoDePaginaSaiComAsLinhas()
    {
        Assert.True((await TestarAsync("Laser Escritorio", "PAGINA")).Ok);
        Assert.Contains("Destino: WINDOWS Laser Escritorio\n", Impresso("Laser Escritorio"));
    }

    [Fact]
    public async Task RecusasDoWindows()
    {
        // A page printer refuses the ESCPOS profile; an unknown printer name and a serial port
        // that doesn't exist both give DESTINO_INEXISTENTE.
        Assert.Equal("DADOS_INVALIDOS", (await TestarAsync("Laser Escritorio", "ESCPOS")).Erro!.Codigo);
        Assert.Equal("DESTINO_INEXISTENTE", (await TestarAsync("Nao Existe", "ESCPOS")).Erro!.Codigo);
        Assert.Equal("DESTINO_INEXISTENTE", (await TestarAsync("COM3", "ESCPOS", "SERIAL")).Erro!.Codigo);
    }

    [Fact]
    public async Task ImpressoraDesligadaFalhaESaiDaFila()
    {
        var resposta = await TestarAsync("Termica Desligada", "ESCPOS");

        Assert.Equal("IMPRESSORA_FALHOU", resposta.Erro!.Codigo);
        Assert.Contains("desligada", resposta.Erro.Mensagem);
        // The failed job leaves nothing in the printer's queue folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(_raiz, "Termica Desligada", "fila")));
    }

    [Fact]
    public async Task BalancaNumaPortaQueNaoExiste()
    {
        var resposta = await AgenteTestes.PerguntarAsync(AgenteTestes.Atendente(), "balanca.ler", """{"porta":"COM3","protocolo":"TOLEDO_PRT5"}""");

        Assert.Equal("PORTA_INEXISTENTE", resposta.Erro!.Codigo);
    }
}
