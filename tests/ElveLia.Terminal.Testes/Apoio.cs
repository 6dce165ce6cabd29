/*
 * In-memory fakes for the core's clock, log, bond, print destination and agent server, so queue,
 * print and scale tests run without real waits, a network or a server. Each fake records what it
 * was asked and answers with values a test can set before calling the code under test.
 */
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Servidor;
using ElveLia.Terminal.Nucleo.Fila;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Testes;

/// <summary>Relógio de teste: a espera só avança a hora.</summary>
internal sealed class RelogioDeTeste : IRelogio
{
    /// <summary>
    /// A fixed start lets tests compute expected times from it.
    /// </summary>
    public DateTimeOffset Agora { get; set; } = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Completes at once and only advances Agora, so retry and polling loops finish instantly while
    /// the elapsed time stays visible to the test.
    /// </summary>
    public Task EsperarAsync(TimeSpan tempo, CancellationToken ct)
    {
        Agora += tempo;
        return Task.CompletedTask;
    }
}

/// <summary>
/// All three levels append to the same list; the exception passed to Falhar is dropped.
/// </summary>
internal sealed class RegistroDeTeste : IRegistro
{
    public List<string> Linhas { get; } = [];
    public void Informar(string mensagem) => Linhas.Add(mensagem);
    public void Avisar(string mensagem) => Linhas.Add(mensagem);
    public void Falhar(string mensagem, Exception? excecao = null) => Linhas.Add(mensagem);
}

internal sealed class VinculoDeTeste : IVinculoAtual
{
    /// <summary>
    /// Starts bonded at generation 1; tests change these values to simulate an unbound agent or a
    /// new bond.
    /// </summary>
    public bool Vinculado { get; set; } = true;
    public string Identificador { get; set; } = "CAIXA-1";
    public long Geracao { get; set; } = 1;
}

/// <summary>Um destino que guarda o que recebeu e responde o que o teste mandar.</summary>
internal sealed class DestinoDeTeste(string tipo = TiposDeDestino.Rede) : IDestinoDeImpressao
{
    public List<byte[]> Recebidos { get; } = [];
    /// <summary>
    /// Every send returns this value until a test changes it.
    /// </summary>
    public ResultadoDoEnvio Resultado { get; set; } = ResultadoDoEnvio.Sucesso;
    public string Tipo => tipo;

    public Task<ResultadoDoEnvio> EnviarAsync(string destino, byte[] dados, CancellationToken ct)
    {
        // Records the exact array received, one entry per send.
        Recebidos.Add(dados);
        return Task.FromResult(Resultado);
    }
}

/// <summary>O servidor do agente em memória: uma fila por impressora e as respostas escolhidas pelo teste.</summary>
internal sealed class ServidorDeTeste : IServidorDoAgente
{
    /// <summary>
    /// Jobs are keyed by printer id; tests add jobs here before the queue is read.
    /// </summary>
    public Dictionary<string, List<TrabalhoNaFila>> Filas { get; } = new();
    public List<string> Impressos { get; } = [];
    public List<string> Erros { get; } = [];
    /// <summary>
    /// Counts every queue read, so tests can check how often the queue was polled.
    /// </summary>
    public int LeiturasDeFila { get; private set; }
    public DesfechoDoServidor DesfechoDoAnuncio { get; set; } = DesfechoDoServidor.Sucesso;
    public DesfechoDoServidor DesfechoDoImpresso { get; set; } = DesfechoDoServidor.Sucesso;
    public List<ImpressoraDoTerminal> Impressoras { get; } =
        [new("IMP-1", "Balcão", 80, TiposDeDestino.Rede, "127.0.0.1:9100", "ESCPOS")];

    /// <summary>
    /// Success maps to status 200; any other outcome maps to 401.
    /// </summary>
    public Task<RespostaDoServidor> AnunciarAsync(PedidoDeAnuncio pedido, CancellationToken ct) =>
        Task.FromResult(new RespostaDoServidor(DesfechoDoAnuncio, DesfechoDoAnuncio == DesfechoDoServidor.Sucesso ? 200 : 401));

    public Task<RespostaDoServidor<ConfiguracaoDoAgente>> LerConfiguracaoAsync(string identificador, CancellationToken ct) =>
        Task.FromResult(new RespostaDoServidor<ConfiguracaoDoAgente>(DesfechoDoServidor.Sucesso, 200,
            new ConfiguracaoDoAgente("AP-1", identificador, "Loja 1", Impressoras, [])));

    public Task<RespostaDoServidor<FilaDeImpressao>> LerFilaAsync(string impressoraId, int limite, CancellationToken ct)
    {
        LeiturasDeFila++;
        // Returns a copy, so removals made by MarcarImpressoAsync don't change a list already
        // handed out; an unknown printer gets an empty queue.
        var itens = Filas.TryGetValue(impressoraId, out var fila) ? fila.ToList() : [];
        return Task.FromResult(new RespostaDoServidor<FilaDeImpressao>(DesfechoDoServidor.Sucesso, 200, new FilaDeImpressao(itens)));
    }

    public Task<RespostaDoServidor> MarcarImpressoAsync(string trabalhoId, CancellationToken ct)
    {
        // Only a successful outcome records the job and removes it from every queue; otherwise the
        // job stays queued and the status code is null.
        if (DesfechoDoImpresso == DesfechoDoServidor.Sucesso)
        {
            Impressos.Add(trabalhoId);
            foreach (var fila in Filas.Values) fila.RemoveAll(t => t.Id == trabalhoId);
        }
        return Task.FromResult(new RespostaDoServidor(DesfechoDoImpresso, DesfechoDoImpresso == DesfechoDoServidor.Sucesso ? 200 : null));
    }

    public Task<RespostaDoServidor<ResultadoDoErro>> MarcarErroAsync(string trabalhoId, string mensagem, CancellationToken ct)
    {
        // Always records "id: message" and answers success with a fixed result.
        Erros.Add(trabalhoId + ": " + mensagem);
        return Task.FromResult(new RespostaDoServidor<ResultadoDoErro>(DesfechoDoServidor.Sucesso, 200, new ResultadoDoErro("PENDENTE", 1)));
    }

    /// <summary>
    /// Returns an empty list at once instead of waiting.
    /// </summary>
    public Task<RespostaDoServidor<PedidosDeLeituraDaBalanca>> EsperarPedidosDeLeituraAsync(TimeSpan espera, CancellationToken ct) =>
        Task.FromResult(new RespostaDoServidor<PedidosDeLeituraDaBalanca>(DesfechoDoServidor.Sucesso, 200, new PedidosDeLeituraDaBalanca([])));

    public Task<RespostaDoServidor> EnviarResultadoDaLeituraAsync(string pedidoId, ResultadoDaLeituraRemota resultado, CancellationToken ct) =>
        Task.FromResult(new RespostaDoServidor(DesfechoDoServidor.Sucesso, 200));

    public Task<RespostaDoServidor> RegistrarMaquinaAsync(PedidoDaMaquina pedido, CancellationToken ct) =>
        Task.FromResult(new RespostaDoServidor(DesfechoDoServidor.Sucesso, 200));
}
