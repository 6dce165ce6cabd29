namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// O resultado de mandar um documento para a impressora, sem exceção: o motivo diz se o envio deu certo,
/// falhou ou ficou indeterminado.
/// </summary>
public sealed record ResultadoDoEnvio
{
    /// <summary>
    /// O caso sem motivo. Uma instancia so evita alocar um registro a cada pedido que saiu sem problema.
    /// </summary>
    public static ResultadoDoEnvio Sucesso { get; } = new(MotivoDoEnvio.Impresso, null, null);

    private ResultadoDoEnvio(MotivoDoEnvio motivo, string? mensagem, IAcompanhamentoDoEnvio? acompanhamento)
    {
        Motivo = motivo;
        Mensagem = mensagem;
        Acompanhamento = acompanhamento;
    }

    /// <summary>Por que o envio saiu do jeito que saiu.</summary>
    public MotivoDoEnvio Motivo { get; }
    /// <summary>O texto que explica o resultado (opcional).</summary>
    public string? Mensagem { get; }
    /// <summary>
    /// O acompanhamento do envio (so existe quando o motivo e Indeterminado).
    /// </summary>
    public IAcompanhamentoDoEnvio? Acompanhamento { get; }

    /// <summary>True so quando o documento foi impresso.</summary>
    public bool Impresso => Motivo == MotivoDoEnvio.Impresso;

    /// <summary>
    /// True quando ainda nao se sabe se o documento vai sair.
    /// </summary>
    public bool EhIndeterminado => Motivo == MotivoDoEnvio.Indeterminado;

    /// <summary>
    /// Constrói uma falha. Impresso e Indeterminado nao sao aceitos aqui de proposito: cada um tem o seu
    /// caminho proprio.
    /// </summary>
    public static ResultadoDoEnvio Falha(MotivoDoEnvio motivo, string mensagem)
    {
        // Success goes through the single Sucesso instance, and Indeterminado needs a tracker, so
        // neither can be built without its own rule.
        if (motivo == MotivoDoEnvio.Impresso || motivo == MotivoDoEnvio.Indeterminado)
        {
            throw new ArgumentOutOfRangeException(nameof(motivo), motivo,
                "Falha nao pode ser impresso nem indeterminado.");
        }

        return new ResultadoDoEnvio(motivo, mensagem, null);
    }

    /// <summary>
    /// O caso indeterminado: o envio foi aceito, mas ainda nao se sabe se vai sair; o acompanhamento
    /// continua olhando.
    /// </summary>
    public static ResultadoDoEnvio Indeterminado(string mensagem, IAcompanhamentoDoEnvio acompanhamento)
    {
        // An indeterminate result always carries a tracker; the other results never do.
        ArgumentNullException.ThrowIfNull(acompanhamento);
        return new ResultadoDoEnvio(MotivoDoEnvio.Indeterminado, mensagem, acompanhamento);
    }
}
