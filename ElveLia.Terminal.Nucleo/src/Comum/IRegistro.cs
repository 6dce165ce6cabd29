namespace ElveLia.Terminal.Nucleo.Comum;

/// <summary>
/// Registro comum de diagnostico do terminal.
/// </summary>
public interface IRegistro
{
    /// <summary>
    /// Levels for diagnostic messages; only Falhar carries an exception.
    /// </summary>
    void Informar(string mensagem);

    void Avisar(string mensagem);

    void Falhar(string mensagem, Exception? excecao = null);
}
