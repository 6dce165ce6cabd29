/*
 * Runs the pipe, the print queue and the remote balance readings concurrently. ExecuteAsync
 * finishes only when all three loops have returned after the host's token is cancelled.
 */
using ElveLia.Terminal.Nucleo.Balanca;
using ElveLia.Terminal.Nucleo.Fila;

namespace ElveLia.Terminal.Agente.Servicos;

/// <summary>
/// As três partes que rodam até o serviço parar: o pipe da janela, a fila de impressão numa batida
/// curta e as leituras remotas da balança.
/// </summary>
public sealed class ServicoDoAgente : BackgroundService
{
    /// <summary>A batida da fila; cada impressora ainda segue a própria espera.</summary>
    public static readonly TimeSpan Batida = TimeSpan.FromSeconds(1);

    private readonly ServidorDoPipe _pipe;
    private readonly ProcessadorDaFila _processador;
    private readonly AtendenteDeLeiturasRemotas _leituras;
    private readonly ILogger<ServicoDoAgente> _log;

    public ServicoDoAgente(MontagemDoAgente montagem, ILogger<ServicoDoAgente> log)
    {
        _pipe = montagem.Pipe;
        _processador = montagem.Processador;
        _leituras = montagem.LeiturasRemotas;
        _log = log;
    }

    protected override Task ExecuteAsync(CancellationToken ct) =>
        Task.WhenAll(_pipe.ServirAsync(ct), RodarFilaAsync(ct), RodarLeiturasAsync(ct));

    private async Task RodarFilaAsync(CancellationToken ct)
    {
        // If a cycle throws something other than cancellation, the error is logged and the loop
        // goes on. The one-second delay is skipped in that case, so the next cycle starts at once.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await _processador.ExecutarCicloAsync(ct).ConfigureAwait(false);
                await Task.Delay(Batida, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                _log.LogError(e, "Falha inesperada no ciclo da fila.");
            }
        }
        // After the loop ends, shutdown waits for the processor to become idle.
        await _processador.AguardarOciosoAsync().ConfigureAwait(false);
    }

    private async Task RodarLeiturasAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The returned wait sets the pause before the next round. Zero or less starts the next
            // round straight away.
            var espera = await _leituras.AtenderUmaVezAsync(ct).ConfigureAwait(false);
            try
            {
                if (espera > TimeSpan.Zero)
                    await Task.Delay(espera, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The only exit besides the loop condition is the service token cancelling the
                // pause.
                break;
            }
        }
    }
}
