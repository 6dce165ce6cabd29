/*
 * Reason codes for a missing binding. The bridge's error codes reuse this value.
 */
namespace ElveLia.Terminal.Nucleo.Fila;

public static class MotivosSemVinculo
{
    public const string ApiNaoPermitida = "API_NAO_PERMITIDA";
}
