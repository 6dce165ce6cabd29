namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// De onde vem o nome e o MAC que o anuncio manda ao servidor.
/// </summary>
public interface IFonteDaMaquina
{
    /// <summary>
    /// Name and MAC read from this machine.
    /// </summary>
    LeituraDaMaquina Ler();
}
