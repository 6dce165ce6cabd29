namespace ElveLia.Terminal.Nucleo.Contratos.Servidor;

/// <summary>
/// Tipos de trabalho que o servidor coloca na fila de impressao alem da
/// impressao de pedido.
/// </summary>
public static class TiposDeTrabalho
{
    /// <summary>
    /// Pulso da gaveta de dinheiro pela impressora do terminal.
    /// </summary>
    public const string AbrirGaveta = "ABRIR_GAVETA";
}
