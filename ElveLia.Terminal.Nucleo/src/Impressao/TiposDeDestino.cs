using System.Diagnostics.CodeAnalysis;

namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// Os destinos de impressão que o terminal sabe abrir. O valor vem da configuração como texto.
/// </summary>
public static class TiposDeDestino
{
    /// <summary>Impressora instalada no Windows.</summary>
    public const string Windows = "WINDOWS";
    /// <summary>Impressora em porta serial.</summary>
    public const string Serial = "SERIAL";
    /// <summary>Impressora de rede.</summary>
    public const string Rede = "REDE";

    /// <summary>Diz se o texto é um dos destinos conhecidos.</summary>
    public static bool EhConhecido([NotNullWhen(true)] string? tipo)
        => tipo == Windows || tipo == Serial || tipo == Rede;
}

/// <summary>
/// Porta e velocidade de uma impressora serial.
/// </summary>
public sealed record EnderecoSerial(string Porta, int Velocidade);

/// <summary>
/// Host e porta de uma impressora de rede.
/// </summary>
public sealed record EnderecoDeRede(string Host, int Porta);
