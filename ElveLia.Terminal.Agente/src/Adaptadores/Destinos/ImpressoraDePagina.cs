using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Agente.Adaptadores.Destinos;

/// <summary>
/// Imprime o documento de página numa impressora do Windows: abre pelo spooler, desenha (num arquivo
/// <c>pagina-...</c> da pasta de dados quando o driver grava arquivo, como os de PDF e XPS) e acompanha
/// o trabalho na fila, como o destino RAW.
/// </summary>
public sealed class ImpressoraDePagina : IImpressoraDePagina
{
    private readonly ISpoolerDePagina _spooler;
    private readonly string _pastaDasPaginas;
    private readonly ILogger<ImpressoraDePagina> _log;

    public ImpressoraDePagina(ISpoolerDePagina spooler, string pastaDeDados, ILogger<ImpressoraDePagina> log)
    {
        _spooler = spooler;
        _pastaDasPaginas = Path.Combine(pastaDeDados, "paginas");
        _log = log;
    }

    public async Task<ResultadoDoEnvio> ImprimirAsync(string destino, DocumentoDePagina documento, CancellationToken ct)
    {
        var aberta = _spooler.Abrir(destino, out var falha);
        if (aberta is null)
            return falha ?? ResultadoDoEnvio.Falha(MotivoDoEnvio.Falhou, $"O Windows não abriu a impressora \"{destino}\".");

        int trabalho;
        try
        {
            var extensao = SaidaDaPagina.Extensoes.FirstOrDefault(
                e => aberta.Driver?.Contains(e.TrimStart('.'), StringComparison.OrdinalIgnoreCase) == true);
            var arquivo = extensao is null
                ? null
                : Path.Combine(_pastaDasPaginas, $"pagina-{DateTime.Now:yyyyMMdd-HHmmss-fff}{extensao}");
            trabalho = await Task.Run(() => aberta.Desenhar(documento, arquivo!), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            aberta.Dispose();
            return ResultadoDoEnvio.Falha(MotivoDoEnvio.Falhou, $"O Windows não imprimiu a página em \"{destino}\": {ex.Message}");
        }
        catch
        {
            aberta.Dispose();
            throw;
        }

        // Daqui em diante o handle é do acompanhamento, que o solta quando o trabalho se decide.
        var acompanhamento = new AcompanhamentoDoSpooler(
            aberta.Acompanhar(trabalho),
            RelogioDoSistema.Instancia,
            AcompanhamentoDoSpooler.LimitePadrao,
            AcompanhamentoDoSpooler.IntervaloPadrao,
            AcompanhamentoDoSpooler.JanelaPadrao,
            mensagem => _log.LogDebug("{Mensagem}", mensagem),
            mensagem => _log.LogWarning("{Mensagem}", mensagem));
        return await acompanhamento.EsperarAsync(ct).ConfigureAwait(false);
    }
}
