namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// Onde ficam as confirmacoes que o servidor ainda nao respondeu.
/// </summary>
public interface IArmazemDeConfirmacoes
{
    /// <summary>
    /// Confirmations saved earlier; Gravar replaces the whole saved list.
    /// </summary>
    IReadOnlyList<ConfirmacaoPendente> Carregar();

    /// <summary>
    /// Grava a lista inteira.
    /// </summary>
    void Gravar(IReadOnlyCollection<ConfirmacaoPendente> pendentes);
}
