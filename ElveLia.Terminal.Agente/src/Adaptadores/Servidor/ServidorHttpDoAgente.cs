/*
 * Each public method builds its route and sends it through ChamarAsync, which reads the credential
 * fresh on every call and returns a Chamada with the outcome, the HTTP status, the raw body and
 * the error code. Calls that only need the outcome go through SemCorpo, which drops the body.
 * Calls that return data go through LerAsync, which deserializes the body. A missing credential, a
 * local timeout, a transport failure or an unreadable body all become Fora. Cancellation by the
 * caller's own token is not caught and leaves the method as an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ElveLia.Terminal.Agente.Configuracao;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Servidor;
using ElveLia.Terminal.Nucleo.Fila;

namespace ElveLia.Terminal.Agente.Adaptadores.Servidor;

/// <summary>
/// A API do servidor por HTTP: o endereço e o token vêm da credencial de cada chamada, e cada
/// resposta sai classificada pelo status e pelo código do erro. Sem resposta, tempo esgotado ou
/// corpo que não é JSON é o servidor fora.
/// </summary>
public sealed class ServidorHttpDoAgente : IServidorDoAgente
{
    /// <summary>Quanto uma chamada comum espera pela resposta.</summary>
    public static readonly TimeSpan LimiteDaChamada = TimeSpan.FromSeconds(15);

    /// <summary>A folga do long-poll da balança além da espera pedida ao servidor.</summary>
    public static readonly TimeSpan FolgaDoLongPoll = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;
    /// <summary>
    /// Invoked on every call, so a credential saved after construction is used from the next call
    /// on. Null means there is no link yet.
    /// </summary>
    private readonly Func<Credencial?> _credencial;

    public ServidorHttpDoAgente(HttpClient http, Func<Credencial?> credencial)
    {
        _http = http;
        _credencial = credencial;
    }

    public async Task<RespostaDoServidor> AnunciarAsync(PedidoDeAnuncio pedido, CancellationToken ct) =>
        SemCorpo(await ChamarAsync(HttpMethod.Post, "/agente/anuncio", pedido, LimiteDaChamada, ct).ConfigureAwait(false));

    public Task<RespostaDoServidor<ConfiguracaoDoAgente>> LerConfiguracaoAsync(string identificador, CancellationToken ct) =>
        LerAsync<ConfiguracaoDoAgente>(HttpMethod.Get, "/agente/configuracao?identificador=" + Uri.EscapeDataString(identificador), null, LimiteDaChamada, ct);

    public Task<RespostaDoServidor<FilaDeImpressao>> LerFilaAsync(string impressoraId, int limite, CancellationToken ct) =>
        LerAsync<FilaDeImpressao>(HttpMethod.Get, $"/agente/impressoras/{Uri.EscapeDataString(impressoraId)}/fila?limite={limite}", null, LimiteDaChamada, ct);

    public async Task<RespostaDoServidor> MarcarImpressoAsync(string trabalhoId, CancellationToken ct) =>
        SemCorpo(await ChamarAsync(HttpMethod.Post, $"/agente/trabalhos/{Uri.EscapeDataString(trabalhoId)}/impresso", null, LimiteDaChamada, ct).ConfigureAwait(false));

    public Task<RespostaDoServidor<ResultadoDoErro>> MarcarErroAsync(string trabalhoId, string mensagem, CancellationToken ct) =>
        LerAsync<ResultadoDoErro>(HttpMethod.Post, $"/agente/trabalhos/{Uri.EscapeDataString(trabalhoId)}/erro", new PedidoDeErro(mensagem), LimiteDaChamada, ct);

    /// <summary>
    /// The wait is truncated to whole seconds for the query. The local limit is the wait plus
    /// FolgaDoLongPoll, so with a 30 s wait the call gets 40 s and is not cut while the server is
    /// still holding the request.
    /// </summary>
    public Task<RespostaDoServidor<PedidosDeLeituraDaBalanca>> EsperarPedidosDeLeituraAsync(TimeSpan espera, CancellationToken ct) =>
        LerAsync<PedidosDeLeituraDaBalanca>(HttpMethod.Get, $"/agente/balancas/pedidos?espera={(int)espera.TotalSeconds}", null, espera + FolgaDoLongPoll, ct);

    public async Task<RespostaDoServidor> EnviarResultadoDaLeituraAsync(string pedidoId, ResultadoDaLeituraRemota resultado, CancellationToken ct) =>
        SemCorpo(await ChamarAsync(HttpMethod.Post, $"/agente/balancas/pedidos/{Uri.EscapeDataString(pedidoId)}/resultado", resultado, LimiteDaChamada, ct).ConfigureAwait(false));

    public async Task<RespostaDoServidor> RegistrarMaquinaAsync(PedidoDaMaquina pedido, CancellationToken ct) =>
        SemCorpo(await ChamarAsync(HttpMethod.Put, "/agente/maquina", pedido, LimiteDaChamada, ct).ConfigureAwait(false));

    private static RespostaDoServidor SemCorpo(Chamada chamada) => new(chamada.Desfecho, chamada.Status, chamada.Detalhe);

    /// <summary>Uma chamada que devolve corpo: o sucesso com um corpo que não se lê é o servidor fora.</summary>
    private async Task<RespostaDoServidor<T>> LerAsync<T>(HttpMethod metodo, string rota, object? corpo, TimeSpan limite, CancellationToken ct)
        where T : class
    {
        var chamada = await ChamarAsync(metodo, rota, corpo, limite, ct).ConfigureAwait(false);
        // Any outcome other than success is passed through unchanged with no body, so the caller
        // never sees a partial T.
        if (chamada.Desfecho != DesfechoDoServidor.Sucesso)
            return new RespostaDoServidor<T>(chamada.Desfecho, chamada.Status, null, chamada.Detalhe);
        try
        {
            // A body of JSON null deserializes to null and is reported as Fora. An empty or
            // malformed body throws JsonException, which the catch below turns into Fora as well.
            var lido = JsonSerializer.Deserialize<T>(chamada.Corpo, OpcoesJson.Padrao);
            return lido is null
                ? new RespostaDoServidor<T>(DesfechoDoServidor.Fora, chamada.Status, null, "resposta vazia")
                : new RespostaDoServidor<T>(DesfechoDoServidor.Sucesso, chamada.Status, lido);
        }
        catch (JsonException)
        {
            return new RespostaDoServidor<T>(DesfechoDoServidor.Fora, chamada.Status, null, "resposta que não é JSON");
        }
    }

    private async Task<Chamada> ChamarAsync(HttpMethod metodo, string rota, object? corpo, TimeSpan limite, CancellationToken ct)
    {
        // Without a credential no request is sent at all, and the caller gets Fora with "sem
        // vínculo".
        if (_credencial() is not { } credencial)
            return new Chamada(DesfechoDoServidor.Fora, null, [], "sem vínculo");

        // The routes all start with "/", so the origin in Api is expected to have no trailing
        // slash, as Enderecos.NormalizarApi produces.
        using var pedido = new HttpRequestMessage(metodo, credencial.Api + rota);
        pedido.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credencial.Token);
        if (corpo is not null)
            pedido.Content = JsonContent.Create(corpo, corpo.GetType(), options: OpcoesJson.Padrao);

        using var tempo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One linked token bounds both the send and the body read, so a slow body counts against
        // the same limit.
        tempo.CancelAfter(limite);
        try
        {
            using var resposta = await _http.SendAsync(pedido, tempo.Token).ConfigureAwait(false);
            var bytes = await resposta.Content.ReadAsByteArrayAsync(tempo.Token).ConfigureAwait(false);
            var status = (int)resposta.StatusCode;
            // The error code is read from the body whatever the status. ClassificadorDeStatus
            // decides the outcome from the status and the code together.
            var codigo = ErroDoServidor.LerCodigo(bytes);
            return new Chamada(ClassificadorDeStatus.Classificar(status, codigo), status, bytes, codigo);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new Chamada(DesfechoDoServidor.Fora, null, [], "tempo esgotado");
        }
        catch (HttpRequestException e)
        {
            return new Chamada(DesfechoDoServidor.Fora, null, [], e.Message);
        }
    }

    private sealed record Chamada(DesfechoDoServidor Desfecho, int? Status, byte[] Corpo, string? Detalhe);
}
