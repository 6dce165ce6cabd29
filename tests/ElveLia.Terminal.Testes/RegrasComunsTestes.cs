/*
 * Checks shared pure rules by calling static helpers with literal inputs. The rules cover URL
 * origins and the API allow list, window layouts over the work area, when a failed navigation
 * shows the offline page, the saved full-screen preference and the permission check on the data
 * folder. The only state involved is a fresh temp file.
 */
using ElveLia.Terminal.Nucleo.Comum;

namespace ElveLia.Terminal.Testes;

public class RegrasComunsTestes
{
    [Theory]
    [InlineData("https://PDV.ElveLia.com.br:443/caixa?x=1", "https://pdv.elvelia.com.br")]
    [InlineData("http://127.0.0.1:5080/", "http://127.0.0.1:5080")]
    [InlineData("http://localhost/", "http://localhost")]
    [InlineData("http://[::1]:8080", "http://[::1]:8080")]
    [InlineData("http://pdv.elvelia.com.br", null)]
    [InlineData("ftp://pdv.elvelia.com.br", null)]
    [InlineData("pdv.elvelia.com.br", null)]
    public void OrigemSoParaHttpsOuHttpDestaMaquina(string url, string? origem)
    {
        Assert.Equal(origem, Enderecos.OrigemDe(url));
    }

    [Fact]
    public void ApiTemDeSerSoAOrigemEEstarNaLista()
    {
        // One entry ends in a slash and one does not, yet both match below, so comparison works on
        // normalised origins.
        string[] permitidas = ["https://api.elvelia.com.br/", "http://127.0.0.1:5080"];

        Assert.Equal("https://api.elvelia.com.br", Enderecos.NormalizarApi("HTTPS://api.elvelia.com.br/"));
        Assert.Null(Enderecos.NormalizarApi("https://api.elvelia.com.br/v1"));
        Assert.Null(Enderecos.NormalizarApi("https://api.elvelia.com.br?x=1"));
        Assert.True(Enderecos.ApiPermitida("https://api.elvelia.com.br", permitidas));
        // A host that only starts with an allowed host is refused, so matching is by whole origin,
        // not by prefix.
        Assert.False(Enderecos.ApiPermitida("https://api.elvelia.com.br.golpe.com", permitidas));
        Assert.True(Enderecos.OrigemPermitida("http://127.0.0.1:5080/pdv", permitidas));
        // The same host on another port is a different origin and is refused.
        Assert.False(Enderecos.OrigemPermitida("http://127.0.0.1:5081/pdv", permitidas));
    }

    [Fact]
    public void MoldesDividemAAreaDeTrabalho()
    {
        // The area starts at y 40 with height 1041. The top half gets 520; the bottom half starts
        // at 40 + 520 = 560 and takes the remaining 1041 - 520 = 521.
        var area = new Retangulo(0, 40, 1920, 1041);

        // Names are trimmed and lowercased; unknown names give null.
        Assert.Equal("cima", MoldeDaJanela.Ler(" Cima "));
        Assert.Null(MoldeDaJanela.Ler("lado"));
        Assert.Equal(new Retangulo(0, 40, 1920, 520), MoldeDaJanela.Calcular(area, "cima"));
        Assert.Equal(new Retangulo(0, 560, 1920, 521), MoldeDaJanela.Calcular(area, "baixo"));
    }

    /// <summary>
    /// The page shows only when navegacao equals ultima and the navigation failed.
    /// OperationCanceled does not count. Unknown counts with status 502, but not when the
    /// navigation succeeded with 200.
    /// </summary>
    [Theory]
    [InlineData(7, 7, false, "ConnectionAborted", 0, true)]
    [InlineData(7, 7, false, "Unknown", 502, true)]
    [InlineData(7, 7, false, "OperationCanceled", 0, false)]
    [InlineData(6, 7, false, "ConnectionAborted", 0, false)]
    [InlineData(7, 7, true, "Unknown", 200, false)]
    public void SemConexaoSoNaFalhaDaUltimaNavegacao(ulong navegacao, ulong ultima, bool sucesso, string erro, int status, bool mostra)
    {
        Assert.Equal(mostra, FalhaDeNavegacao.DeveMostrarSemConexao(navegacao, ultima, sucesso, erro, status));
    }

    [Fact]
    public void PreferenciaDaTelaCheiaVoltaNaProximaAbertura()
    {
        // A new GUID folder that does not exist yet: the first read gives null, and the write must
        // succeed there.
        var caminho = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "janela.json");

        Assert.Null(PreferenciaDaJanela.LerTelaCheia(caminho));
        Assert.True(PreferenciaDaJanela.GravarTelaCheia(caminho, false));
        Assert.False(PreferenciaDaJanela.LerTelaCheia(caminho));
    }

    [Fact]
    public void PastaDeDadosSoParaSystemEAdministradores()
    {
        RegraDaPasta[] certas = [new("S-1-5-18", true), new("S-1-5-32-544", true), new("S-1-1-0", false)];

        Assert.Empty(ConferenciaDaPastaDeDados.Problemas("S-1-5-32-544", true, certas));
        // Another owner, a false flag and an extra fourth rule are combined; the test pins only
        // the total at three.
        Assert.Equal(3, ConferenciaDaPastaDeDados.Problemas("S-1-5-21-1", false, [.. certas, new("S-1-5-32-545", true)]).Count);
    }
}
