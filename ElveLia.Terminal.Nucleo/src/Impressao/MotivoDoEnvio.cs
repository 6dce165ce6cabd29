namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// Desfecho de um envio ao destino de impressao.
/// </summary>
public enum MotivoDoEnvio
{
    Impresso,

    /// <summary>
    /// O destino nao existe.
    /// </summary>
    DestinoInexistente,

    /// <summary>
    /// A impressora ou o spooler recusou o documento.
    /// </summary>
    Falhou,

    /// <summary>
    /// Different from Indeterminado: the wait ran out.
    /// </summary>
    TempoEsgotado,

    /// <summary>
    /// O pedido foi recusado por entrada ruim.
    /// </summary>
    DadosInvalidos,

    /// <summary>
    /// Ainda nao se sabe se o documento foi impresso.
    /// </summary>
    Indeterminado,
}
