namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// Uma impressora ja aberta, pronta para desenhar.
/// </summary>
public interface IImpressoraDePaginaAberta : IDisposable
{
    string Driver { get; }

    /// <summary>
    /// Returns the spooler job id that Acompanhar takes.
    /// </summary>
    int Desenhar(DocumentoDePagina documento, string arquivoDeSaida);

    ITrabalhoNoSpooler Acompanhar(int trabalho);
}
