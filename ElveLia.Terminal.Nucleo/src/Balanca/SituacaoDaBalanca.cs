/*
 * Condition of a scale reading: stable, unstable, negative or overloaded.
 */
namespace ElveLia.Terminal.Nucleo.Balanca;

public enum SituacaoDaBalanca
{
    Estavel,

    Instavel,

    Negativo,

    Sobrecarga,
}
