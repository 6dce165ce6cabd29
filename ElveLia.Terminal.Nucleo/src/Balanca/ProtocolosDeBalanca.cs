namespace ElveLia.Terminal.Nucleo.Balanca;

// O nome do PESO_PROTOCOLO viaja pelo cadastro e pelas leituras remotas. Quem lê a serial é a
// estação, então ela resolve o nome aqui.
public static class ProtocolosDeBalanca
{
    /// <summary>
    /// Matching is exact and case-sensitive. A null or unknown name returns null, which the caller
    /// turns into PROTOCOLO_DESCONHECIDO.
    /// </summary>
    public static IProtocoloDeBalanca? Obter(string? nome) => nome switch
    {
        ProtocoloToledoPrt5.NomeDoProtocolo => ProtocoloToledoPrt5.Instancia,
        _ => null,
    };
}
