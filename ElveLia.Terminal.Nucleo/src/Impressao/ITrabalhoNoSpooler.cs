namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// Trabalho ja enfileirado no spooler.
/// </summary>
public interface ITrabalhoNoSpooler : IDisposable
{
    int Id { get; }

    string Destino { get; }

    /// <summary>
    /// Null when the job cannot be read.
    /// </summary>
    LeituraDoSpooler? Ler();

    bool TentarApagar(out string? erro);
}
