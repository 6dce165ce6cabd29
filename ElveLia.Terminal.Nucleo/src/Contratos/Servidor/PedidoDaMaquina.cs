using System.Text.Json.Serialization;

namespace ElveLia.Terminal.Nucleo.Contratos.Servidor;

/// <summary>
/// Dados desta máquina: o nome e a lista de impressoras que o Windows conhece.
/// </summary>
public sealed record PedidoDaMaquina(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Nome,
    IReadOnlyList<ImpressoraDetectada> ImpressorasWindows);

/// <summary>Uma impressora conhecida pelo Windows (nome como aparece ao imprimir, driver e porta).</summary>
public sealed record ImpressoraDetectada(
    string Nome,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Porta,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Driver,
    bool Padrao);
