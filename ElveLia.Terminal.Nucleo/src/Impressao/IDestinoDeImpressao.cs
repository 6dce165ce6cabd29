/*
 * Print target of a given type that sends raw bytes to a destination.
 */
namespace ElveLia.Terminal.Nucleo.Impressao;

public interface IDestinoDeImpressao
{
    string Tipo { get; }

    Task<ResultadoDoEnvio> EnviarAsync(string destino, byte[] dados, CancellationToken ct);
}
