/*
 * Server calls the agent makes. They announce the terminal, read its configuration, read a
 * printer's queue, mark jobs printed or failed, wait for remote scale read requests and send their
 * results, and register the machine. Every call takes a cancellation token and returns a
 * RespostaDoServidor. The generic form also carries a typed body.
 */
using ElveLia.Terminal.Nucleo.Contratos.Servidor;

namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// Falar com o servidor.
/// </summary>
public interface IServidorDoAgente
{
    Task<RespostaDoServidor> AnunciarAsync(PedidoDeAnuncio pedido, CancellationToken ct);

    Task<RespostaDoServidor<ConfiguracaoDoAgente>> LerConfiguracaoAsync(
        string identificador,
        CancellationToken ct);

    /// <summary>
    /// Fila de uma impressora deste terminal (<c>impressora_id</c>).
    /// </summary>
    Task<RespostaDoServidor<FilaDeImpressao>> LerFilaAsync(
        string impressoraId,
        int limite,
        CancellationToken ct);

    Task<RespostaDoServidor> MarcarImpressoAsync(string trabalhoId, CancellationToken ct);

    Task<RespostaDoServidor<ResultadoDoErro>> MarcarErroAsync(
        string trabalhoId,
        string mensagem,
        CancellationToken ct);

    /// <summary>
    /// Waits up to espera for pending scale read requests. Each answer goes back through
    /// EnviarResultadoDaLeituraAsync with its pedidoId.
    /// </summary>
    Task<RespostaDoServidor<PedidosDeLeituraDaBalanca>> EsperarPedidosDeLeituraAsync(
        TimeSpan espera,
        CancellationToken ct);

    Task<RespostaDoServidor> EnviarResultadoDaLeituraAsync(
        string pedidoId,
        ResultadoDaLeituraRemota resultado,
        CancellationToken ct);

    Task<RespostaDoServidor> RegistrarMaquinaAsync(PedidoDaMaquina pedido, CancellationToken ct);
}
