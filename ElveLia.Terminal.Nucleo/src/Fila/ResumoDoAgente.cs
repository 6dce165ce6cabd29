namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// Frases que o agente mostra na janela do estado. A principal diz como está a conexão com o
/// servidor; a secundária diz quantas impressoras estão OK e quantas estão falhando.
/// </summary>
public static class ResumoDoAgente
{
    public static (string Principal, string Secundario) Compor(EstadoDoAgente? estado)
    {
        // A null state means the service gave no answer, so neither the server nor the printers
        // can be described.
        if (estado is null)
        {
            return ("Serviço de impressão não está respondendo", "Impressoras: sem informação");
        }

        // An unbound agent returns here, before the server status or the printer list is read.
        if (!estado.Vinculado)
        {
            return ("Agente não vinculado a este terminal", "Impressoras: nenhuma");
        }

        // Unknown statuses are shown as sent rather than hidden.
        var servidor = estado.Servidor.Situacao switch
        {
            SituacoesDoServidor.Ok => "Servidor: conectado",
            SituacoesDoServidor.Fora => "Servidor: sem conexão",
            SituacoesDoServidor.CredencialRecusada => "Servidor: credencial recusada",
            SituacoesDoServidor.TerminalRevogado => "Servidor: terminal revogado",
            _ => $"Servidor: {estado.Servidor.Situacao}"
        };

        var total = estado.Impressoras.Count;
        // Only "FALHANDO" counts as failing; every other printer status is counted as OK.
        var falhando = estado.Impressoras.Count(i => i.Situacao == SituacoesDaImpressora.Falhando);
        // Example: 3 printers with 1 failing gives "2 impressoras OK, 1 falhando".
        var impressoras = total == 0
            ? "Nenhuma impressora neste terminal"
            : falhando == 0
                ? $"{total} {Plural(total)} OK"
                : $"{total - falhando} {Plural(total - falhando)} OK, {falhando} falhando";

        return (servidor, impressoras);
    }

    /// <summary>
    /// Only 1 takes the singular, so 0 reads "impressoras".
    /// </summary>
    private static string Plural(int n) => n == 1 ? "impressora" : "impressoras";
}
