/*
 * Groups printer records and serial port records, each typed as a read-only list.
 */
namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

public sealed record Perifericos(
    IReadOnlyList<ImpressoraDoWindows> ImpressorasWindows,
    IReadOnlyList<PortaSerial> PortasSerial);
