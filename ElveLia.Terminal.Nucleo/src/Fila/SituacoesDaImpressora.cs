/*
 * Printer status strings reported to the server: working or failing.
 */
namespace ElveLia.Terminal.Nucleo.Fila;

public static class SituacoesDaImpressora
{
    public const string Ok = "OK";

    public const string Falhando = "FALHANDO";
}
