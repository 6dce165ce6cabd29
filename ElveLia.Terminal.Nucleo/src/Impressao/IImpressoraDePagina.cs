namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// Impressao de um documento de pagina. Separado de
/// <see cref="IDestinoDeImpressao"/>: o contrato cru recebe bytes, e a
/// impressao de pagina recebe o documento inteiro.
/// </summary>
public interface IImpressoraDePagina
{
    /// <summary>
    /// Prints a whole page document on the named destination.
    /// </summary>
    Task<ResultadoDoEnvio> ImprimirAsync(
        string destino,
        DocumentoDePagina documento,
        CancellationToken ct);
}
