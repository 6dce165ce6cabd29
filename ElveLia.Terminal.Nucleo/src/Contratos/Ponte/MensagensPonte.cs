/*
 * Immutable message records for a bridge: a terminal state snapshot pairing window details with
 * raw agent JSON, and request and reply pairs for fullscreen, template, borderless, minimize,
 * maximize, drag and close.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

public sealed record EstadoDoTerminal(
    JanelaNoEstado Janela,
    JsonElement? Agente);

public sealed record JanelaNoEstado(
    string Versao,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? TelaCheia = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Molde = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Maximizada = null);

public sealed record PedidoDeTelaCheia(bool? Ligada);
public sealed record RespostaDeTelaCheia(bool TelaCheia);

public sealed record RespostaDeFechamento(bool Fechando);

public sealed record RespostaDeMinimizar(bool Minimizada);
public sealed record PedidoDeMolde(string Molde);
public sealed record RespostaDeMolde(string Molde);

public sealed record PedidoDeSemBorda(bool? Ligada);
public sealed record RespostaDeSemBorda(bool SemBorda);

public sealed record RespostaDeArrasto(bool Arrastando);

public sealed record RespostaDeMaximizar(bool Maximizada);
