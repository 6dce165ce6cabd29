using ElveLia.Terminal.Nucleo.Contratos.Servidor;
using ElveLia.Terminal.Nucleo.Fila;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Testes;

public class ProcessadorDaFilaTestes
{
    private readonly ServidorDeTeste _servidor = new();
    private readonly DestinoDeTeste _destino = new();
    private readonly RelogioDeTeste _relogio = new();
    /// <summary>
    /// This store outlives every processor built by Novo, so confirmations one processor could not
    /// deliver are still there for the next one.
    /// </summary>
    private readonly ConfirmacoesEmMemoria _confirmacoes = new();

    /// <summary>
    /// Only the link can be replaced; when none is given, a default linked VinculoDeTeste is used.
    /// The single destination _destino receives everything printed.
    /// </summary>
    private ProcessadorDaFila Novo(IVinculoAtual? vinculo = null) => new(_servidor, new DestinosDeImpressao([_destino]), vinculo ?? new VinculoDeTeste(),
        _relogio, new RegistroDeTeste(), new OpcoesDoProcessador { Versao = "1.0.0" }, _confirmacoes);

    /// <summary>
    /// Every job targets IMP-1, the key tests use in _servidor.Filas. Only the id varies; the other
    /// arguments stay fixed.
    /// </summary>
    private static TrabalhoNaFila Trabalho(string id) => new(id, "IMP-1", "PEDIDO", "Pedido " + id, 1, 0, null, null, false);

    internal static async Task CicloAsync(ProcessadorDaFila processador)
    {
        await processador.ExecutarCicloAsync(CancellationToken.None);
        // Awaiting idle after the cycle lets callers assert on prints, errors and confirmations as
        // soon as this returns.
        await processador.AguardarOciosoAsync();
    }

    [Fact]
    public async Task ImprimeNaOrdemEConfirma()
    {
        _servidor.Filas["IMP-1"] = [Trabalho("T1"), Trabalho("T2")];
        var processador = Novo();

        await CicloAsync(processador);

        // Impressos must follow queue order, T1 then T2, and each job reaches the destination
        // exactly once.
        Assert.Equal(["T1", "T2"], _servidor.Impressos);
        Assert.Equal(2, _destino.Recebidos.Count);
        var estado = processador.ObterEstado();
        Assert.Equal(SituacoesDoServidor.Ok, estado.Servidor.Situacao);
        Assert.Equal("Loja 1", estado.Loja);
        Assert.Equal(SituacoesDaImpressora.Ok, Assert.Single(estado.Impressoras).Situacao);
    }

    [Fact]
    public async Task ConfirmacaoNaoOuvidaFicaGuardadaEVaiSemImprimirDeNovo()
    {
        _servidor.Filas["IMP-1"] = [Trabalho("T1")];
        // The server is out when the printed mark is sent, so T1 prints but its confirmation is
        // kept in the store.
        _servidor.DesfechoDoImpresso = DesfechoDoServidor.Fora;
        await CicloAsync(Novo());
        Assert.Equal("T1", Assert.Single(_confirmacoes.Carregar()).TrabalhoId);

        // Um agente novo (o reinício) com o mesmo armazém confirma antes de ler a fila.
        _servidor.DesfechoDoImpresso = DesfechoDoServidor.Sucesso;
        // The new processor shares _confirmacoes. It delivers the stored T1 confirmation, and
        // _destino still holds a single job, so T1 was not printed twice and the store ends empty.
        await CicloAsync(Novo());

        Assert.Equal(["T1"], _servidor.Impressos);
        Assert.Single(_destino.Recebidos);
        Assert.Empty(_confirmacoes.Carregar());
    }

    [Fact]
    public async Task FalhaDaImpressoraVaiAoServidorEEsperaAntesDeTentarDeNovo()
    {
        _servidor.Filas["IMP-1"] = [Trabalho("T1")];
        _destino.Resultado = ResultadoDoEnvio.Falha(MotivoDoEnvio.Falhou, "sem papel");
        var processador = Novo();

        await CicloAsync(processador);
        // The printer's failure reason reaches the server as "id: reason".
        Assert.Equal(["T1: sem papel"], _servidor.Erros);
        var impressora = Assert.Single(processador.ObterEstado().Impressoras);
        Assert.Equal(SituacoesDaImpressora.Falhando, impressora.Situacao);
        Assert.Equal("sem papel", impressora.UltimoErro);

        // Antes dos 10 s da primeira espera a fila não é lida de novo; depois, imprime.
        var leituras = _servidor.LeiturasDeFila;
        _relogio.Agora += TimeSpan.FromSeconds(5);
        await CicloAsync(processador);
        // At 5 s, still inside the 10 s wait, the queue read count must not change.
        Assert.Equal(leituras, _servidor.LeiturasDeFila);

        _destino.Resultado = ResultadoDoEnvio.Sucesso;
        // 5 + 6 = 11 s is past the 10 s wait, so the queue is read again, T1 prints and the
        // printer goes back to Ok.
        _relogio.Agora += TimeSpan.FromSeconds(6);
        await CicloAsync(processador);
        Assert.Equal(["T1"], _servidor.Impressos);
        Assert.Equal(SituacoesDaImpressora.Ok, Assert.Single(processador.ObterEstado().Impressoras).Situacao);
    }

    [Fact]
    public async Task CredencialRecusadaParaAImpressao()
    {
        _servidor.Filas["IMP-1"] = [Trabalho("T1")];
        // A credential refused on the announcement ends the cycle before any queue read, so
        // nothing reaches the destination.
        _servidor.DesfechoDoAnuncio = DesfechoDoServidor.CredencialRecusada;
        var processador = Novo();

        await CicloAsync(processador);

        Assert.Equal(SituacoesDoServidor.CredencialRecusada, processador.ObterEstado().Servidor.Situacao);
        Assert.Equal(0, _servidor.LeiturasDeFila);
        Assert.Empty(_destino.Recebidos);
    }

    [Fact]
    public async Task SemVinculoSoDizAVersaoEOMotivo()
    {
        // With no link, the server queue is never read and the state reports NaoVinculado.
        var processador = Novo(new VinculoDeTeste { Vinculado = false });

        await CicloAsync(processador);

        var estado = processador.ObterEstado();
        Assert.False(estado.Vinculado);
        Assert.Equal(SituacoesDoServidor.NaoVinculado, estado.Servidor.Situacao);
        Assert.Equal(0, _servidor.LeiturasDeFila);
    }
}
