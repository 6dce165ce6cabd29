/*
 * Polls one print job in the Windows spooler at a fixed interval and turns each reading into
 * success, failure or an indeterminate result that still holds this instance. RodarAsync loops
 * over Verificar, which reads the job, logs state changes and decides the outcome. On a failure
 * state, a read error or a timeout, ApagarEFalhar tries to delete the job. If Windows refuses the
 * delete, Ficar switches to observe-only mode, where only the job printing or leaving the queue
 * ends the wait. Elapsed time counts from construction, so EsperarAsync and AcompanharAsync share
 * one limit.
 */
using System.Globalization;
using ElveLia.Terminal.Nucleo.Comum;

namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// Acompanha um trabalho na fila do Windows até ele sair impresso, falhar ou ficar preso. Em erro ou
/// demora, tenta apagar o trabalho; se o Windows não deixar, passa a só observar.
/// </summary>
public sealed class AcompanhamentoDoSpooler : IAcompanhamentoDoEnvio, IDisposable
{
    public const string MensagemDeApagado = "O trabalho foi apagado da fila do Windows e não foi impresso.";

    /// <summary>
    /// Any one of these flags makes Verificar report a failure, but only after Impresso and the
    /// deletion flags have been checked and only outside observe-only mode.
    /// </summary>
    private const SituacaoNoSpooler SituacoesDeFalha = SituacaoNoSpooler.Erro
                                                     | SituacaoNoSpooler.Offline
                                                     | SituacaoNoSpooler.SemPapel
                                                     | SituacaoNoSpooler.FilaBloqueada
                                                     | SituacaoNoSpooler.IntervencaoDoUsuario;

    /// <summary>
    /// Seeing either flag sets _vistoApagando, so a later disappearance of the job counts as
    /// deleted rather than printed.
    /// </summary>
    private const SituacaoNoSpooler SituacoesDeApagado = SituacaoNoSpooler.Apagando | SituacaoNoSpooler.Apagado;

    public static readonly TimeSpan IntervaloPadrao = TimeSpan.FromMilliseconds(250);
    public static readonly TimeSpan LimitePadrao = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan JanelaPadrao = TimeSpan.FromSeconds(2);

    private readonly ITrabalhoNoSpooler _trabalho;
    private readonly IRelogio _relogio;
    private readonly TimeSpan _limite;
    private readonly TimeSpan _intervalo;
    private readonly TimeSpan _janela;
    private readonly Action<string>? _depurar;
    private readonly Action<string>? _avisar;
    private readonly DateTimeOffset _inicio;

    private SituacaoNoSpooler? _ultimaVista;
    private bool _vistoApagando;
    /// <summary>
    /// Set only by Ficar. Afterwards, failure flags, read errors and the time limit no longer end
    /// the wait.
    /// </summary>
    private bool _soObservar;
    private string? _motivoDaEspera;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically in Dispose, so the job is disposed at most once even
    /// if both RodarAsync and a caller call Dispose.
    /// </summary>
    private int _descartado;

    public AcompanhamentoDoSpooler(ITrabalhoNoSpooler trabalho,
                                   IRelogio relogio,
                                   TimeSpan limite,
                                   TimeSpan intervalo,
                                   TimeSpan janela,
                                   Action<string>? depurar = null,
                                   Action<string>? avisar = null)
    {
        _trabalho = trabalho;
        _relogio = relogio;
        _limite = limite;
        _intervalo = intervalo;
        _janela = janela;
        _depurar = depurar;
        _avisar = avisar;
        // The elapsed time compared against _limite starts here, not at each call to EsperarAsync
        // or AcompanharAsync.
        _inicio = relogio.Agora;
    }

    /// <summary>Espera até o trabalho terminar, falhar ou ficar preso.</summary>
    public Task<ResultadoDoEnvio> EsperarAsync(CancellationToken ct) => RodarAsync(null, ct);

    /// <summary>Acompanha só durante a janela; depois dela, devolve um resultado indeterminado.</summary>
    public Task<ResultadoDoEnvio> AcompanharAsync(CancellationToken ct) => RodarAsync(_relogio.Agora + _janela, ct);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _descartado, 1) == 0)
            _trabalho.Dispose();
    }

    private async Task<ResultadoDoEnvio> RodarAsync(DateTimeOffset? ate, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                ResultadoDoEnvio? resultado = Verificar();
                if (resultado is not null)
                {
                    // An indeterminate result hands out `this` and may be awaited again later, so
                    // the job is disposed only on final results.
                    if (!resultado.EhIndeterminado)
                        Dispose();
                    return resultado;
                }
                // EsperarAsync passes null and keeps looping until Verificar decides. With the
                // default 2 s window and 250 ms interval, AcompanharAsync reads the job roughly
                // nine times before it returns an indeterminate result.
                if (ate is { } limite && _relogio.Agora >= limite)
                    return ResultadoDoEnvio.Indeterminado(
                        _motivoDaEspera ?? $"O trabalho {_trabalho.Id} continua na fila do Windows.", this);
                await _relogio.EsperarAsync(_intervalo, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the job is deleted on a best-effort basis, with the error text
            // ignored, then disposed, and the cancellation is rethrown.
            _trabalho.TentarApagar(out _);
            Dispose();
            throw;
        }
    }

    private ResultadoDoEnvio? Verificar()
    {
        LeituraDoSpooler? leitura;
        try
        {
            leitura = _trabalho.Ler();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // In observe-only mode a failed read returns null, and the next poll simply tries
            // again.
            return _soObservar
                ? null
                : ApagarEFalhar(MotivoDoEnvio.Falhou, "Não foi possível acompanhar o trabalho no spooler: " + ex.Message);
        }

        // A null reading means the job is no longer in the queue. Unless a deletion state was seen
        // earlier, this is taken as printed.
        if (leitura is null)
        {
            // Sumir depois de ter sido visto apagando é apagado, não impresso.
            if (_vistoApagando)
                return ResultadoDoEnvio.Falha(MotivoDoEnvio.Falhou, MensagemDeApagado);
            _depurar?.Invoke($"Trabalho {_trabalho.Id} saiu da fila de \"{_trabalho.Destino}\" em {Decorrido().TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture)} ms.");
            return ResultadoDoEnvio.Sucesso;
        }

        (SituacaoNoSpooler situacao, string texto) = leitura.Value;
        // _ultimaVista starts as null, so the first reading is always logged. After that, a line
        // is logged only on a change, not on every poll.
        if (situacao != _ultimaVista)
        {
            _depurar?.Invoke($"Trabalho {_trabalho.Id} em \"{_trabalho.Destino}\": {situacao} {texto}");
            _ultimaVista = situacao;
        }

        if (situacao.HasFlag(SituacaoNoSpooler.Impresso))
            return ResultadoDoEnvio.Sucesso;

        if ((situacao & SituacoesDeApagado) != 0)
        {
            _vistoApagando = true;
            // A deletion in progress is allowed until _limite. After that, no new delete is
            // attempted, and Ficar is called directly with no error text.
            if (_soObservar || Decorrido() < _limite)
                return null;
            return Ficar("O trabalho ficou preso apagando na fila do Windows de \"" + _trabalho.Destino + "\".", null);
        }

        if (_soObservar)
            return null;

        if ((situacao & SituacoesDeFalha) != 0)
            return ApagarEFalhar(MotivoDoEnvio.Falhou, Descrever(situacao, texto));

        // Example: with LimitePadrao of 30 s, a job still queued without failure flags 30 s after
        // construction is deleted and reported as TempoEsgotado.
        if (Decorrido() >= _limite)
            return ApagarEFalhar(MotivoDoEnvio.TempoEsgotado,
                                 "A impressora não terminou o trabalho em "
                                 + _limite.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)
                                 + " s. Confira se está ligada, com papel e com a tampa fechada.");

        return null;
    }

    private ResultadoDoEnvio ApagarEFalhar(MotivoDoEnvio motivo, string mensagem)
    {
        // A refused delete does not become a final failure. Ficar returns an indeterminate result
        // and keeps watching the job.
        if (!_trabalho.TentarApagar(out string? erro))
            return Ficar(mensagem, erro);
        return ResultadoDoEnvio.Falha(motivo, mensagem);
    }

    private ResultadoDoEnvio Ficar(string mensagem, string? erro)
    {
        _soObservar = true;
        // The Windows error text is trimmed and added in parentheses only when it has
        // non-whitespace content.
        string detalhe = string.IsNullOrWhiteSpace(erro) ? string.Empty : " (" + erro.Trim() + ")";
        _motivoDaEspera = $"{mensagem} E o Windows não deixou apagar o trabalho {_trabalho.Id} da fila{detalhe}: ele pode sair sozinho quando a impressora voltar, e fica em acompanhamento.";
        _avisar?.Invoke(_motivoDaEspera);
        return ResultadoDoEnvio.Indeterminado(_motivoDaEspera, this);
    }

    private TimeSpan Decorrido() => _relogio.Agora - _inicio;

    private static string Descrever(SituacaoNoSpooler situacao, string? texto)
    {
        List<string> partes = new();
        if (situacao.HasFlag(SituacaoNoSpooler.Offline))
            partes.Add("a impressora está desligada ou desconectada");
        if (situacao.HasFlag(SituacaoNoSpooler.SemPapel))
            partes.Add("acabou o papel");
        if (situacao.HasFlag(SituacaoNoSpooler.IntervencaoDoUsuario))
            partes.Add("a impressora pede atenção (tampa aberta, papel ou erro)");
        if (situacao.HasFlag(SituacaoNoSpooler.FilaBloqueada))
            partes.Add("a fila da impressora está bloqueada");
        // Erro alone, or flags not mapped above, falls back to a generic phrase. For example,
        // Offline|SemPapel gives two phrases joined by "; ".
        if (partes.Count == 0)
            partes.Add("a impressora está em erro");

        string descricao = "O Windows informou que " + string.Join("; ", partes) + ".";
        if (!string.IsNullOrWhiteSpace(texto))
            return descricao + " (" + texto.Trim() + ")";
        return descricao;
    }
}
