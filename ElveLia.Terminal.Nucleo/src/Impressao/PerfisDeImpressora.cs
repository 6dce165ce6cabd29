using System.Text;

namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// Os perfis de impressora pelo nome, com o nome exato: <c>ESCPOS</c> (térmica compatível com
/// Epson) e <c>PAGINA</c> (impressora comum, pelo driver do Windows).
/// </summary>
public static class PerfisDeImpressora
{
    public const string EscPos = "ESCPOS";
    public const string Pagina = "PAGINA";

    /// <summary>O perfil ESC/POS do nome, ou null (PAGINA não é ESC/POS).</summary>
    public static IPerfilDeImpressora? Obter(string? nome) => nome switch
    {
        EscPos => PerfilEscPos.Instancia,
        _ => null,
    };

    public static bool EhPagina(string? nome) => nome == Pagina;

    /// <summary>
    /// Epson e compatíveis: página de código 850 (ESC t 2), que tem as letras do português, corte
    /// parcial (GS V 1) e pulso da gaveta no pino 2 (ESC p 0).
    /// </summary>
    private sealed class PerfilEscPos : IPerfilDeImpressora
    {
        public static PerfilEscPos Instancia { get; } = new();

        private readonly Encoding _codificacao;

        private PerfilEscPos()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _codificacao = Encoding.GetEncoding(850, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);
        }

        public string Nome => EscPos;

        public ReadOnlySpan<byte> PreparacaoDoTexto => [0x1B, 0x74, 0x02];

        public ReadOnlySpan<byte> Corte => [0x1D, 0x56, 0x01];

        public ReadOnlySpan<byte> PulsoDaGaveta => [0x1B, 0x70, 0x00, 0x19, 0xFA];

        public byte[] CodificarTexto(string texto) => _codificacao.GetBytes(texto);
    }
}
