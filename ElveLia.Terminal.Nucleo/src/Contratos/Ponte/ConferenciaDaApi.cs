using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos;

namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

/// <summary>
/// Conferência do endereço da API: diz se o endereço pedido é uma API permitida neste Terminal.
/// </summary>
public static class ConferenciaDaApi
{
    /// <summary>
    /// Confere se o endereço que veio no pedido é uma API permitida. Um pedido sem o endereço, ou com
    /// dados que não se leem, é uma falha de dados; um endereço que não é permitido é uma recusa.
    /// </summary>
    /// <param name="pedido">O pedido da tela, com o campo <c>api</c>.</param>
    /// <param name="apiPermitidas">Os endereços de API permitidos.</param>
    public static RespostaDaPonte Atender(PedidoDaPonte pedido, IEnumerable<string>? apiPermitidas)
    {
        // The null check and the blank check share one failure code, so a missing, unreadable or
        // empty api field all reach the page as DADOS_INVALIDOS and never as a refusal.
        if (!Envelope.TentarLerDados(pedido, out PedidoDeConferenciaDaApi? entrada) || string.IsNullOrWhiteSpace(entrada.Api))
            return Envelope.Falha(pedido.Id, CodigosDeErro.DadosInvalidos, "Informe o endereço da API (api).");

        // Only a well-formed address reaches this check, so API_NAO_PERMITIDA always means the
        // address was read but is not allowed; the page can tell the two cases apart by code.
        if (!Enderecos.ApiPermitida(entrada.Api, apiPermitidas))
            return Envelope.Falha(pedido.Id, CodigosDeErro.ApiNaoPermitida, MensagemDeRecusa(entrada.Api));

        return Envelope.Sucesso(pedido.Id, new RespostaDeConferenciaDaApi(true));
    }

    /// <summary>
    /// A mensagem de recusa de um endereço que não é uma API permitida.
    /// </summary>
    public static string MensagemDeRecusa(string api) =>
        $"O endereço \"{api}\" não é um servidor do ElveLia permitido neste Terminal.";
}
