namespace ElveLia.Terminal.Nucleo.Fila;

// É só o que o processador precisa para confirmar depois: os dois Ids.
/// <param name="TrabalhoId">Identifica o trabalho no servidor.</param>
/// <param name="ImpressoraId">A impressora que recebeu, enviada de volta na confirmação.</param>
public sealed record ConfirmacaoPendente(string TrabalhoId, string ImpressoraId);

/// <summary>
/// Keeps confirmations in memory only. Both operations take the lock, and Carregar returns a copy
/// so callers never see a later Gravar half done.
/// </summary>
public sealed class ConfirmacoesEmMemoria : IArmazemDeConfirmacoes
{
    /// <summary>
    /// Counts calls to Gravar, whether or not the list changed.
    /// </summary>
    public int Gravacoes { get; private set; }

    private readonly Lock _trava = new();
    private List<ConfirmacaoPendente> _guardadas = new();

    public IReadOnlyList<ConfirmacaoPendente> Carregar()
    {
        lock (_trava)
        {
            return [.. _guardadas];
        }
    }

    public void Gravar(IReadOnlyCollection<ConfirmacaoPendente> pendentes)
    {
        lock (_trava)
        {
            // Each write replaces the whole list, mirroring how the file is rewritten.
            _guardadas = pendentes.ToList();
            Gravacoes++;
        }
    }
}
