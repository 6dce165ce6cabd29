namespace ElveLia.Terminal.Nucleo.Contratos.Servidor;

/// <summary>
/// Situacao de um trabalho como vem da API do servidor.
/// </summary>
public static class SituacoesDoTrabalho
{
    /// <summary>
    /// Na fila.
    /// </summary>
    public const string Pendente = "PENDENTE";

    /// <summary>
    /// O agente falhou ao imprimir.
    /// </summary>
    public const string Erro = "ERRO";
}
