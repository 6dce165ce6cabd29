namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

/// <summary>
/// Nomes dos tipos de envelope trocados entre o chassis e o agente local.
/// </summary>
public static class TiposDaPonte
{
    /// <summary>Resumo atual do terminal.</summary>
    public const string TerminalEstado = "terminal.estado";

    /// <summary>Pedido de vinculo novo com a credencial recebida.</summary>
    public const string AgenteVincular = "agente.vincular";

    /// <summary>Pedido de nova leitura da configuracao do agente.</summary>
    public const string AgenteRecarregar = "agente.recarregar";

    /// <summary>Conferencia do endereco da API.</summary>
    public const string AgenteConferirApi = "agente.conferir_api";

    /// <summary>Lista os perifericos locais.</summary>
    public const string PerifericosListar = "perifericos.listar";

    /// <summary>Testa uma impressora local pelo destino dela.</summary>
    public const string ImpressoraTestarLocal = "impressora.testar_local";

    /// <summary>
    /// Asks the agent for one scale reading.
    /// </summary>
    public const string BalancaLer = "balanca.ler";

    /// <summary>
    /// The janela.* types act on the host window, not on peripherals.
    /// </summary>
    public const string JanelaTelaCheia = "janela.tela_cheia";

    public const string JanelaFechar = "janela.fechar";

    public const string JanelaMinimizar = "janela.minimizar";

    public const string JanelaMolde = "janela.molde";

    public const string JanelaSemBorda = "janela.sem_borda";

    public const string JanelaArrastar = "janela.arrastar";

    public const string JanelaMaximizar = "janela.maximizar";

    /// <summary>
    /// Status of the agent itself, apart from the terminal summary.
    /// </summary>
    public const string AgenteEstado = "agente.estado";

    public const string AgenteReiniciar = "agente.reiniciar";
}
