namespace ElveLia.Terminal.Nucleo.Comum;

public static class FalhaDeNavegacao
{
    /// <summary>
    /// True só para a falha da navegação mais recente que o próprio navegador não cancelou (uma nova
    /// navegação cancela a anterior); uma resposta HTTP de erro nunca é cancelamento.
    /// </summary>
    public static bool DeveMostrarSemConexao(ulong navegacao, ulong ultimaNavegacao, bool sucesso, string erroWeb, int statusHttp) =>
        !sucesso
        && navegacao == ultimaNavegacao
        && (statusHttp > 0 || !string.Equals(erroWeb, "OperationCanceled", StringComparison.Ordinal));
}
