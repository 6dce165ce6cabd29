namespace ElveLia.Terminal.Nucleo.Balanca;

// O que um quadro recebido pode ser: Incompleto pede mais bytes, Invalido é lixo na entrada
// (BALANCA_RESPOSTA_INVALIDA), Completo carrega a leitura.
public readonly record struct QuadroDaBalanca(EstadoDoQuadro Estado, LeituraDaBalanca? Leitura)
{
    public static QuadroDaBalanca Incompleto => new(EstadoDoQuadro.Incompleto, null);

    public static QuadroDaBalanca Invalido => new(EstadoDoQuadro.Invalido, null);

    /// <summary>
    /// Only Completo carries a reading. Incompleto and Invalido always have a null Leitura.
    /// </summary>
    public static QuadroDaBalanca Completo(LeituraDaBalanca leitura) =>
        new(EstadoDoQuadro.Completo, leitura);
}
