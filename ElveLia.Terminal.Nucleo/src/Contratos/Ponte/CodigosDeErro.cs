namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

/// <summary>
/// Codigos publicos emitidos pela ponte quando algo sai do caminho feliz.
/// O aplicativo decide a mensagem a mostrar na tela a partir do codigo recebido.
/// </summary>
public static class CodigosDeErro
{
    public const string AgenteFora = "AGENTE_FORA";

    public const string EnvelopeDesconhecido = "ENVELOPE_DESCONHECIDO";

    public const string TipoDesconhecido = "TIPO_DESCONHECIDO";

    public const string DadosInvalidos = "DADOS_INVALIDOS";

    public const string TempoEsgotado = "TEMPO_ESGOTADO";

    public const string ErroInterno = "ERRO_INTERNO";

    /// <summary>
    /// Shares its value with MotivosSemVinculo so both places emit the same code.
    /// </summary>
    public const string ApiNaoPermitida = ElveLia.Terminal.Nucleo.Fila.MotivosSemVinculo.ApiNaoPermitida;

    public const string ServidorRecusou = "SERVIDOR_RECUSOU";

    /// <summary>
    /// O servidor nao respondeu ou respondeu de forma que nao faz sentido.
    /// </summary>
    public const string ServidorFora = "SERVIDOR_FORA";

    public const string DestinoInexistente = "DESTINO_INEXISTENTE";

    public const string ImpressoraFalhou = "IMPRESSORA_FALHOU";

    /// <summary>
    /// The next three match the non-stable states of SituacaoDaBalanca; stable readings need no
    /// error code.
    /// </summary>
    public const string BalancaInstavel = "BALANCA_INSTAVEL";

    public const string BalancaNegativo = "BALANCA_NEGATIVO";

    public const string BalancaSobrecarga = "BALANCA_SOBRECARGA";

    /// <summary>
    /// No frame came back from the scale in time.
    /// </summary>
    public const string BalancaSemResposta = "BALANCA_SEM_RESPOSTA";

    /// <summary>
    /// Bytes came back from the scale but no valid frame could be parsed from them.
    /// </summary>
    public const string BalancaRespostaInvalida = "BALANCA_RESPOSTA_INVALIDA";

    /// <summary>
    /// The next three split port opening failures so the app can show a specific message.
    /// </summary>
    public const string PortaInexistente = "PORTA_INEXISTENTE";

    public const string PortaEmUso = "PORTA_EM_USO";

    /// <summary>
    /// Porta existe e esta livre, mas abrir falhou por outro motivo.
    /// </summary>
    public const string PortaFalhou = "PORTA_FALHOU";

    /// <summary>
    /// Foi pedido um protocolo de balanca que este agente nao sabe falar.
    /// </summary>
    public const string ProtocoloDesconhecido = "PROTOCOLO_DESCONHECIDO";
}
