namespace ElveLia.Terminal.Nucleo.Comum;

/// <summary>Uma regra da ACL da pasta: o SID e se ela permite (ou nega).</summary>
public sealed record RegraDaPasta(string Sid, bool Permite);

/// <summary>
/// Confere a ACL da pasta de dados do agente: dono Administradores, sem herança, e acesso só para
/// SYSTEM e Administradores.
/// </summary>
public static class ConferenciaDaPastaDeDados
{
    public const string SidDoSystem = "S-1-5-18";
    public const string SidDosAdministradores = "S-1-5-32-544";

    /// <summary>O que está errado na pasta; vazio quando ela está certa.</summary>
    public static IReadOnlyList<string> Problemas(string? dono, bool regrasProtegidas, IEnumerable<RegraDaPasta> regras)
    {
        var problemas = new List<string>();
        if (dono != SidDosAdministradores)
            problemas.Add($"o dono é {dono ?? "desconhecido"}, e não Administradores");
        if (!regrasProtegidas)
            problemas.Add("a pasta herda permissões da pasta de cima");
        foreach (var regra in regras.Where(r => r.Permite && r.Sid != SidDoSystem && r.Sid != SidDosAdministradores))
            problemas.Add($"a pasta dá acesso a {regra.Sid}");
        return problemas;
    }
}
