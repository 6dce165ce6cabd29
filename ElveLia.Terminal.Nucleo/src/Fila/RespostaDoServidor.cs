namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// O que o servidor devolveu para uma tentativa de envio: o <paramref name="Desfecho"/> já
/// classificado, o código HTTP quando houve, e um <paramref name="Detalhe"/> opcional.
/// </summary>
public sealed record RespostaDoServidor(
    DesfechoDoServidor Desfecho,
    int? Status,
    string? Detalhe = null);
