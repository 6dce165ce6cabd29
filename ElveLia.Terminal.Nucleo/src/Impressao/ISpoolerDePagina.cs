namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// Acesso ao spooler do Windows para impressao de pagina.
/// </summary>
public interface ISpoolerDePagina
{
    /// <summary>
    /// Impressora aberta, ou o motivo da falha.
    /// </summary>
    IImpressoraDePaginaAberta? Abrir(string destino, out ResultadoDoEnvio? falha);
}
