namespace ElveLia.Terminal.Janela.Ponte;

/// <summary>
/// O roteador de mensagens enxerga a janela pelo que ela oferece à web; o que de fato
/// acontece com a forma da tela acontece na janela, não no pipe.
/// </summary>
internal interface IAtendenteDaJanela
{
    bool EmTelaCheia { get; }

    /// <summary>
    /// The nullable parameter lets a caller ask for something other than a plain on or off; the
    /// return reports the resulting state.
    /// </summary>
    bool DefinirTelaCheia(bool? ligada);

    void FecharDepoisDeResponder();

    void Minimizar();

    string Molde { get; }

    /// <summary>
    /// Returns null when the requested template is not applied.
    /// </summary>
    string? DefinirMolde(string? molde);

    bool DefinirSemBorda(bool ligada);

    void Arrastar();

    bool AlternarMaximizar();

    bool Maximizada { get; }
}
