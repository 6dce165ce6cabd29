using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ElveLia.Terminal.Agente.Adaptadores.Windows;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Agente.Adaptadores.Destinos;

/// <summary>
/// Entrega pelo spooler do Windows, em modo RAW, e acompanha o trabalho na
/// fila até ele sair.
/// </summary>
public sealed class DestinoWindows : IDestinoDeImpressao
{
    /// <summary>Entre uma consulta e outra ao spooler.</summary>
    public static readonly TimeSpan IntervaloDeConsulta = AcompanhamentoDoSpooler.IntervaloPadrao;

    /// <summary>Quanto um trabalho pode ficar na fila.</summary>
    public static readonly TimeSpan LimiteNaFila = AcompanhamentoDoSpooler.LimitePadrao;

    private readonly ILogger<DestinoWindows> _log;

    public DestinoWindows(ILogger<DestinoWindows> log)
    {
        _log = log;
    }

    public string Tipo => TiposDeDestino.Windows;

    public async Task<ResultadoDoEnvio> EnviarAsync(string destino, byte[] dados, CancellationToken ct)
    {
        // From here on the handle must be disposed on every exit, or be handed to the tracking
        // below, which then owns it.
        var impressora = SpoolerDoWindows.Abrir(destino, out var erro);
        if (impressora is null)
        {
            return SpoolerDoWindows.EhImpressoraInexistente(erro)
                ? ResultadoDoEnvio.Falha(MotivoDoEnvio.DestinoInexistente,
                    $"A impressora \"{destino}\" não existe neste Windows.")
                : ResultadoDoEnvio.Falha(MotivoDoEnvio.Falhou,
                    $"O Windows recusou abrir a impressora \"{destino}\": " +
                    new Win32Exception(erro).Message);
        }

        // Antes de soltar dados crus: uma fila com driver de página não
        // imprime bytes ESC/POS, e recusar aqui diz a causa.
        var driver = SpoolerDoWindows.LerDriver(impressora);
        // An unknown driver (null) is not refused; the raw bytes go to the queue anyway.
        if (driver is not null && ClasseDoDriver.EhPaginaCerta(driver))
        {
            var recusa = ClasseDoDriver.RecusaDoEscPos(destino, driver);
            // Dispose before returning, because this exit skips the tracking that would otherwise
            // own the handle.
            impressora.Dispose();
            return ResultadoDoEnvio.Falha(MotivoDoEnvio.DadosInvalidos, recusa);
        }

        int trabalho;
        try
        {
            trabalho = SpoolerDoWindows.EscreverRaw(impressora, "ElveLia Terminal", dados);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException)
        {
            // The job never reached the queue, so nothing tracks it and the handle is released
            // here.
            impressora.Dispose();
            return ResultadoDoEnvio.Falha(MotivoDoEnvio.Falhou,
                "O spooler do Windows recusou o trabalho: " + ex.Message);
        }
        catch
        {
            impressora.Dispose();
            throw;
        }

        _log.LogDebug("Trabalho {Trabalho} no spooler de \"{Destino}\" ({Bytes} bytes).",
            trabalho, destino, dados.Length);

        // The handle passes to this object here, so this method never disposes it after this
        // point.
        var acompanhamento = new AcompanhamentoDoSpooler(
            new TrabalhoNoSpoolerDoWindows(impressora, trabalho, destino),
            RelogioDoSistema.Instancia,
            LimiteNaFila,
            IntervaloDeConsulta,
            AcompanhamentoDoSpooler.JanelaPadrao,
            mensagem => _log.LogDebug("{Mensagem}", mensagem),
            mensagem => _log.LogWarning("{Mensagem}", mensagem));

        // The result reflects the job leaving the queue, or the time limit, not merely the write
        // being accepted.
        return await acompanhamento.EsperarAsync(ct).ConfigureAwait(false);
    }
}

/// <summary>
/// Costura o spooler do Windows ao acompanhamento. O handle pertence a este
/// objeto: quem o recebeu de <c>Abrir</c> e o entregou aqui não pode dispor
/// dele de novo.
/// </summary>
internal sealed class TrabalhoNoSpoolerDoWindows : ITrabalhoNoSpooler, IDisposable
{
    private readonly SpoolerDoWindows.ImpressoraAberta _impressora;

    public TrabalhoNoSpoolerDoWindows(SpoolerDoWindows.ImpressoraAberta impressora, int id, string destino)
    {
        _impressora = impressora;
        Id = id;
        Destino = destino;
    }

    public int Id { get; }
    public string Destino { get; }

    public LeituraDoSpooler? Ler()
    {
        return SpoolerDoWindows.LerTrabalho(_impressora, Id);
    }

    public bool TentarApagar(out string erro)
    {
        if (SpoolerDoWindows.ApagarTrabalho(_impressora, Id, out var codigo))
        {
            // Null on success, so the caller reads erro only when this returns false.
            erro = null;
            return true;
        }

        erro = new Win32Exception(codigo).Message;
        return false;
    }

    public void Dispose()
    {
        // Disposing here releases the handle shared with the open printer that created this job.
        _impressora.Dispose();
    }
}
