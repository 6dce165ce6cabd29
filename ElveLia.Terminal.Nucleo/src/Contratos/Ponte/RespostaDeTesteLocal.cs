namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

/// <summary>
/// Reply to a local printer test; true when the test page printed.
/// </summary>
public sealed record RespostaDeTesteLocal(bool Impresso);
