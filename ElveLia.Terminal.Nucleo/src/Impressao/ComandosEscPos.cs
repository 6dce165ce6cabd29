namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>As sequências ESC/POS comuns a todos os perfis.</summary>
public static class ComandosEscPos
{
    /// <summary>ESC @: volta a impressora ao estado inicial.</summary>
    public static ReadOnlySpan<byte> Inicializar => [0x1B, 0x40];

    /// <summary>ESC E 1 / ESC E 0.</summary>
    public static ReadOnlySpan<byte> NegritoLiga => [0x1B, 0x45, 0x01];

    public static ReadOnlySpan<byte> NegritoDesliga => [0x1B, 0x45, 0x00];

    /// <summary>GS ! 0x11 (altura e largura dobradas) / GS ! 0.</summary>
    public static ReadOnlySpan<byte> TamanhoDuplo => [0x1D, 0x21, 0x11];

    public static ReadOnlySpan<byte> TamanhoNormal => [0x1D, 0x21, 0x00];

    /// <summary>ESC d 4: avança quatro linhas, para o fim do texto passar da lâmina.</summary>
    public static ReadOnlySpan<byte> AvancoAntesDoCorte => [0x1B, 0x64, 0x04];
}
