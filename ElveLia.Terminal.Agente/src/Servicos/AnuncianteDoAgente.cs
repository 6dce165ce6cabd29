/*
 * Checks the fields, then checks the API against the allowed list, and only then touches the
 * network. The announcement goes through a short-lived ServidorHttpDoAgente whose credential
 * function returns the candidate credential, not the stored one. The stored credential changes
 * only when the server answers with success, so a refused or failed link leaves the current link
 * intact.
 */
using ElveLia.Terminal.Agente.Adaptadores.Servidor;
using ElveLia.Terminal.Agente.Configuracao;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;
using ElveLia.Terminal.Nucleo.Contratos.Servidor;
using ElveLia.Terminal.Nucleo.Fila;

namespace ElveLia.Terminal.Agente.Servicos;

/// <summary>O desfecho de um pedido de vínculo: vinculado, ou o código e a mensagem da recusa.</summary>
public sealed record ResultadoDoVinculo(bool Vinculado, string Codigo, string Mensagem);

/// <summary>
/// Vincula o agente a um terminal: confere a API, anuncia com o token novo nessa API e, se o servidor
/// aceitar, guarda a credencial (a nova geração acorda a fila).
/// </summary>
public sealed class AnuncianteDoAgente
{
    private readonly HttpClient _http;
    private readonly ArmazemDaCredencial _armazem;
    private readonly OpcoesDoAgente _opcoes;

    public AnuncianteDoAgente(HttpClient http, ArmazemDaCredencial armazem, OpcoesDoAgente opcoes)
    {
        _http = http;
        _armazem = armazem;
        _opcoes = opcoes;
    }

    public async Task<ResultadoDoVinculo> VincularAsync(PedidoDeVinculo pedido, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(pedido.Token) || string.IsNullOrWhiteSpace(pedido.Api) || string.IsNullOrWhiteSpace(pedido.Identificador))
            return new ResultadoDoVinculo(false, CodigosDeErro.DadosInvalidos, "O pedido de vínculo veio sem token, api ou identificador.");
        // ApiPermitida normalizes both sides, so host case and an explicit default port do not
        // matter. An API with a path, query or fragment fails here.
        if (!Enderecos.ApiPermitida(pedido.Api, _opcoes.ApiPermitidas))
            return new ResultadoDoVinculo(false, CodigosDeErro.ApiNaoPermitida, ConferenciaDaApi.MensagemDeRecusa(pedido.Api));

        // The null-forgiving operator holds because ApiPermitida only returns true when
        // NormalizarApi of this same value is non-null.
        var credencial = new Credencial(Enderecos.NormalizarApi(pedido.Api)!, pedido.Identificador.Trim(), pedido.Token.Trim());
        var resposta = await new ServidorHttpDoAgente(_http, () => credencial)
            .AnunciarAsync(new PedidoDeAnuncio(_opcoes.Versao, credencial.Identificador), ct).ConfigureAwait(false);

        switch (resposta.Desfecho)
        {
            case DesfechoDoServidor.Sucesso:
                // The credential is written only after the server accepted the announcement made
                // with it.
                _armazem.Gravar(credencial);
                return new ResultadoDoVinculo(true, string.Empty, string.Empty);
            case DesfechoDoServidor.Fora:
                return new ResultadoDoVinculo(false, CodigosDeErro.ServidorFora,
                    $"O agente não conseguiu falar com {credencial.Api} ({resposta.Detalhe ?? "sem resposta"}). Confira a internet e tente de novo.");
            // Any other outcome carries an HTTP status, which is shown along with the detail when
            // present.
            default:
                return new ResultadoDoVinculo(false, CodigosDeErro.ServidorRecusou,
                    $"O servidor recusou o vínculo (HTTP {resposta.Status}{(resposta.Detalhe is null ? "" : " " + resposta.Detalhe)}). Confira o token e o identificador do terminal.");
        }
    }
}
