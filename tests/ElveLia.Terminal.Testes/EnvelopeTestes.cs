/*
 * Checks the bridge envelope parser. A line outside the contract yields a refusal instead of a
 * request, and keeps the id only when one could be read. A well-formed request maps its snake_case
 * data onto records and survives a serialize round trip.
 */
using ElveLia.Terminal.Nucleo.Contratos.Ponte;

namespace ElveLia.Terminal.Testes;

public class EnvelopeTestes
{
    [Theory]
    [InlineData("", null)]
    [InlineData("{nao e json", null)]
    [InlineData("[1]", null)]
    [InlineData("""{"wss":1,"tipo":"agente.estado"}""", null)]
    [InlineData("""{"wss":2,"id":"a1","tipo":"agente.estado"}""", "a1")]
    [InlineData("""{"wss":1,"id":"a1","tipo":"  "}""", "a1")]
    [InlineData("""{"wss":1,"id":"   ","tipo":"agente.estado"}""", null)]
    public void LinhaForaDoContratoERecusadaComOIdQuandoHa(string linha, string? id)
    {
        // For wss 2 and for a blank tipo the id is still echoed; a missing or blank id gives null.
        var lido = Envelope.Ler(linha);

        Assert.Null(lido.Pedido);
        Assert.Equal(id, lido.Recusa!.Id);
        Assert.Equal(CodigosDeErro.EnvelopeDesconhecido, lido.Recusa.Erro!.Codigo);
    }

    [Fact]
    public void IdLongoDemaisSaiDaResposta()
    {
        // An id of 129 chars is left out of the refusal.
        var lido = Envelope.Ler($$"""{"wss":1,"id":"{{new string('x', 129)}}","tipo":"agente.estado"}""");
        Assert.Null(lido.Recusa!.Id);
    }

    [Fact]
    public void PedidoBomLeDadosEmSnakeCaseEVoltaPelaMesmaForma()
    {
        var lido = Envelope.Ler("""{"wss":1,"id":"p1","tipo":"impressora.testar_local","dados":{"destino_tipo":"REDE","destino":"127.0.0.1","perfil":"ESCPOS","largura_mm":58}}""");

        // largura_mm binds to the record's width through snake_case naming.
        Assert.True(Envelope.TentarLerDados<PedidoDeTesteLocal>(lido.Pedido!, out var teste));
        Assert.Equal(new PedidoDeTesteLocal("REDE", "127.0.0.1", "ESCPOS", 58), teste);
        Assert.Equal("p1", Envelope.Ler(Envelope.Serializar(lido.Pedido!)).Pedido!.Id);

        var resposta = Envelope.LerResposta(Envelope.Serializar(Envelope.Sucesso("p1", new RespostaDeTesteLocal(true))));
        Assert.True(resposta!.Ok);
        Assert.True(resposta.Dados!.Value.GetProperty("impresso").GetBoolean());
    }

    [Fact]
    public void DadosQueNaoSaoObjetoNaoSeLeem()
    {
        var pedido = Envelope.Ler("""{"wss":1,"id":"p1","tipo":"agente.conferir_api","dados":[1]}""").Pedido!;
        // Dados given as an array cannot be read into the record, and the API check then answers
        // DADOS_INVALIDOS.
        Assert.False(Envelope.TentarLerDados<PedidoDeConferenciaDaApi>(pedido, out _));
        Assert.Equal("DADOS_INVALIDOS", ConferenciaDaApi.Atender(pedido, ["https://api.elvelia.com.br"]).Erro!.Codigo);
    }
}
