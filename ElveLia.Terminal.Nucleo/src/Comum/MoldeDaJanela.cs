namespace ElveLia.Terminal.Nucleo.Comum;

/// <summary>Um retângulo da tela, em pixels.</summary>
public readonly record struct Retangulo(int X, int Y, int Largura, int Altura);

/// <summary>
/// Os moldes da janela: <c>cima</c> é a metade de cima da área de trabalho, <c>baixo</c> a de baixo e
/// <c>normal</c> a janela como estava.
/// </summary>
public static class MoldeDaJanela
{
    public const string Cima = "cima";
    public const string Baixo = "baixo";
    public const string Normal = "normal";

    /// <summary>O nome do molde, ou null quando o texto não é um molde.</summary>
    public static string? Ler(string? texto) => texto?.Trim().ToLowerInvariant() switch
    {
        Cima => Cima,
        Baixo => Baixo,
        Normal => Normal,
        _ => null,
    };

    /// <summary>O retângulo do molde dentro da área de trabalho.</summary>
    public static Retangulo Calcular(Retangulo area, string molde)
    {
        var metade = area.Altura / 2;
        return molde switch
        {
            Cima => area with { Altura = metade },
            Baixo => area with { Y = area.Y + metade, Altura = area.Altura - metade },
            _ => area,
        };
    }
}
