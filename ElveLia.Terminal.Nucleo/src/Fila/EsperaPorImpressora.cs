namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>A espera entre as tentativas de devolver às impressoras os trabalhos que elas recusaram.</summary>
public static class EsperaPorImpressora
{
    public static IReadOnlyList<TimeSpan> Sequencia { get; } =
    [
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120),
    ];

    /// <param name="falhasSeguidas">Recusas seguidas da impressora de destino, contando a atual.</param>
    public static TimeSpan Para(int falhasSeguidas)
    {
        // Zero or fewer failures means no wait. One failure gives 10 s, and from the fourth on it
        // stays at 120 s.
        return falhasSeguidas <= 0
            ? TimeSpan.Zero
            : Sequencia[Math.Min(falhasSeguidas, Sequencia.Count) - 1];
    }
}
