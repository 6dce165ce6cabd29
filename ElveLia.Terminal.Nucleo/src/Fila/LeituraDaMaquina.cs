using ElveLia.Terminal.Nucleo.Contratos.Ponte;

namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// O que a ponte devolveu ao perguntar sobre <b>esta</b> máquina: o nome do PDV e a lista de
/// impressoras do Windows.
/// </summary>
public sealed record LeituraDaMaquina(
    string? NomeDoPdv,
    IReadOnlyList<ImpressoraDoWindows> Impressoras);
