namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// O que se diz ao operador quando não há como pôr o cupom no papel.
/// </summary>
/// <param name="Codigo">Estável: é por ele que as ordens de impressão e o histórico falam.</param>
/// <param name="Mensagem">Em português, pronta para o painel.</param>
public sealed record MotivoSemVinculo(string Codigo, string Mensagem);
