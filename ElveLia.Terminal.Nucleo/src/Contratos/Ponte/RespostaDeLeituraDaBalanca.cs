namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

/// <summary>
/// Reply to a scale read: the situation (ESTAVEL) and the weight in kg with three decimals.
/// </summary>
public sealed record RespostaDeLeituraDaBalanca(string Situacao, string Kg);
