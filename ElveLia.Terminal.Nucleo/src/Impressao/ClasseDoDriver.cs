namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>O que o nome do driver do Windows diz da impressora.</summary>
public static class ClasseDoDriver
{
    private static readonly string[] DriversDePagina = ["PDF", "XPS", "PCL", "PostScript"];

    /// <summary>True para um driver que com certeza imprime páginas (PDF, XPS, PCL, PostScript).</summary>
    public static bool EhPaginaCerta(string driver) =>
        DriversDePagina.Any(d => driver.IndexOf(d, StringComparison.OrdinalIgnoreCase) >= 0);

    public static string RecusaDoEscPos(string destino, string driver) =>
        $"A impressora \"{destino}\" usa o driver \"{driver}\", que imprime páginas e não entende ESC/POS. " +
        "Use o perfil PAGINA para ela, ou instale o driver \"Generic / Text Only\" na impressora térmica.";
}
