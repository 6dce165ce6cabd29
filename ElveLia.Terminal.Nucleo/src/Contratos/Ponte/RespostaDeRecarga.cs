/*
 * Immutable record holding two integer counts, Impressoras and Balancas.
 */
namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

public sealed record RespostaDeRecarga(int Impressoras, int Balancas);
