/*
 * Reads a scale asynchronously on a named port, using the given protocol and speed.
 */
namespace ElveLia.Terminal.Nucleo.Balanca;

public interface ILeitorDeBalanca
{
    Task<ResultadoDaConsulta> LerAsync(
        string porta,
        IProtocoloDeBalanca protocolo,
        int velocidade,
        CancellationToken ct);
}
