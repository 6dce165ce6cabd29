/*
 * Adapts an ILogger to IRegistro, sending each message as the Mensagem template property at
 * information, warning or error level.
 */
using ElveLia.Terminal.Nucleo.Comum;

namespace ElveLia.Terminal.Agente.Adaptadores;

public sealed class RegistroDoLogger(ILogger logger) : IRegistro
{
    public void Informar(string mensagem) => logger.LogInformation("{Mensagem}", mensagem);
    public void Avisar(string mensagem) => logger.LogWarning("{Mensagem}", mensagem);
    public void Falhar(string mensagem, Exception? excecao = null) => logger.LogError(excecao, "{Mensagem}", mensagem);
}
