/*
 * Tests the agent's HTTP adapter against a real HttpListener on a free loopback port.
 * ResponderAsync starts a queue read, accepts its one request, answers with the given status and
 * body, then returns the raw path, the Authorization header and the adapter's classified result.
 * Each test checks either how the request is formed or how the response is classified.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElveLia.Terminal.Agente.Adaptadores.Servidor;
using ElveLia.Terminal.Agente.Configuracao;
using ElveLia.Terminal.Nucleo.Contratos.Servidor;
using ElveLia.Terminal.Nucleo.Fila;

namespace ElveLia.Terminal.Testes;

public class ServidorHttpTestes
{
    internal static int PortaLivre()
    {
        // Port 0 makes the operating system choose a free port. The listener stops at once, so
        // callers can bind the number themselves.
        var escuta = new TcpListener(IPAddress.Loopback, 0);
        escuta.Start();
        var porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
        escuta.Stop();
        return porta;
    }

    /// <summary>Responde um pedido com o status e o corpo dados e devolve o que o agente mandou.</summary>
    private static async Task<(string Rota, string? Autorizacao, RespostaDoServidor<FilaDeImpressao> Resposta)> ResponderAsync(int status, string corpo)
    {
        var porta = PortaLivre();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{porta}/");
        http.Start();
        // The credential factory points the adapter at this listener, with identifier CAIXA-1 and
        // token tok-1.
        var servidor = new ServidorHttpDoAgente(new HttpClient(), () => new Credencial($"http://127.0.0.1:{porta}", "CAIXA-1", "tok-1"));

        // The call is started but not awaited, so the listener can accept the request it sends;
        // awaiting it here would wait for an answer nobody writes.
        var chamada = servidor.LerFilaAsync("IMP 1", 10, CancellationToken.None);
        var contexto = await http.GetContextAsync();
        contexto.Response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(corpo);
        await contexto.Response.OutputStream.WriteAsync(bytes);
        contexto.Response.Close();
        // The adapter's result is awaited last, after the response is closed.
        return (contexto.Request.RawUrl!, contexto.Request.Headers["Authorization"], await chamada);
    }

    [Fact]
    public async Task FilaLidaComOTokenNaRota()
    {
        var (rota, autorizacao, resposta) = await ResponderAsync(200,
            """{"itens":[{"id":"T1","impressora_id":"IMP 1","tipo":"PEDIDO","conteudo":"Pedido 1","vias":2}]}""");

        // The id "IMP 1" is escaped as %20 in the path, and the limit goes in the query string.
        Assert.Equal("/agente/impressoras/IMP%201/fila?limite=10", rota);
        Assert.Equal("Bearer tok-1", autorizacao);
        Assert.Equal(DesfechoDoServidor.Sucesso, resposta.Desfecho);
        Assert.Equal(2, Assert.Single(resposta.Corpo!.Itens).Vias);
    }

    /// <summary>
    /// A 200 with a non-JSON body is classified as Fora, like a 502. Status 403 is split further by
    /// erro.codigo in the body.
    /// </summary>
    [Theory]
    [InlineData(200, "<html>ok</html>", DesfechoDoServidor.Fora)]
    [InlineData(401, "", DesfechoDoServidor.CredencialRecusada)]
    [InlineData(403, """{"erro":{"codigo":"TERMINAL_REVOGADO"}}""", DesfechoDoServidor.TerminalRevogado)]
    [InlineData(403, """{"erro":{"codigo":"IMPRESSORA_DE_OUTRO_TERMINAL"}}""", DesfechoDoServidor.ImpressoraDeOutroTerminal)]
    [InlineData(404, """{"erro":{"codigo":"NAO_ENCONTRADO"}}""", DesfechoDoServidor.NaoEncontrado)]
    [InlineData(409, "{}", DesfechoDoServidor.Conflito)]
    [InlineData(502, "Bad Gateway", DesfechoDoServidor.Fora)]
    public async Task RespostaClassificadaPeloStatusEPeloCodigo(int status, string corpo, DesfechoDoServidor desfecho)
    {
        Assert.Equal(desfecho, (await ResponderAsync(status, corpo)).Resposta.Desfecho);
    }

    [Fact]
    public async Task SemServidorEForaSemStatus()
    {
        // Nothing listens on the freed port, so the connection fails; Fora with a null Status
        // distinguishes this from a 5xx answer.
        var servidor = new ServidorHttpDoAgente(new HttpClient(), () => new Credencial($"http://127.0.0.1:{PortaLivre()}", "CAIXA-1", "tok-1"));

        var resposta = await servidor.MarcarImpressoAsync("T1", CancellationToken.None);

        Assert.Equal(DesfechoDoServidor.Fora, resposta.Desfecho);
        Assert.Null(resposta.Status);
    }
}
