/*
 * Disposable tracker that awaits the final result of a print submission.
 */
namespace ElveLia.Terminal.Nucleo.Impressao;

public interface IAcompanhamentoDoEnvio : IDisposable
{
    Task<ResultadoDoEnvio> AcompanharAsync(CancellationToken ct);
}
