/*
 * Outcome of parsing scale bytes: a complete, incomplete or invalid frame.
 */
namespace ElveLia.Terminal.Nucleo.Balanca;

public enum EstadoDoQuadro
{
    Completo,

    Incompleto,

    Invalido,
}
