/*
 * Builds one ESC/POS byte array for a DocumentoParaImprimir. Renderizar writes the initialization,
 * then, if there is content, the profile's text preparation and a body repeated once per copy.
 * Each copy has an optional second-copy banner, a feed and the profile's cut, and the drawer pulse
 * comes last. The body comes either from styled lines (LinhasNormalizadas, then CorpoComDestaque)
 * or from plain text through NormalizarTexto. QR data is only turned into commands by
 * ComandosDoQrcode after DadosDoQrcode accepts it.
 */
using System.IO;
using System.Text;
using ElveLia.Terminal.Nucleo.Contratos.Servidor;

namespace ElveLia.Terminal.Nucleo.Impressao;

public readonly record struct LinhaComEstilo(string Texto, bool Negrito, bool Dupla, string? Qrcode = null);

public static class RenderizadorEscPos
{
    public const string FaixaDeSegundaVia = "*** SEGUNDA VIA ***";

    public const int MinimoDeVias = 1;

    public const int MaximoDeVias = 5;

    // O tamanho do comando do QR Code vai num campo de dois bytes: a quantidade de
    // dados mais três. O limite mantém o código pequeno o bastante para a coluna.
    public const int MaximoDoQrcode = 1_000;

    // O módulo é o tamanho de um quadrado do código em pontos. Quatro costuma ser o
    // melhor equilíbrio entre caber na coluna e a leitora conseguir decodificar.
    public const byte ModuloDoQrcode = 4;

    public static byte[] Renderizar(DocumentoParaImprimir documento, IPerfilDeImpressora perfil)
    {
        ArgumentNullException.ThrowIfNull(documento);
        ArgumentNullException.ThrowIfNull(perfil);

        using var saida = new MemoryStream();

        saida.Write(ComandosEscPos.Inicializar);

        if (documento.Conteudo is not null)
        {
            saida.Write(perfil.PreparacaoDoTexto);

            // The body and banner are encoded once, before the loop, and the same bytes are
            // written for every copy.
            var corpo = documento.TemLinhas
                ? CorpoComDestaque(LinhasNormalizadas(documento.Linhas!), perfil)
                : perfil.CodificarTexto(NormalizarTexto(documento.Conteudo));

            var rotulo = documento.SegundaVia
                ? perfil.CodificarTexto(FaixaDeSegundaVia + "\n")
                : null;

            // Out-of-range counts are pulled into range: 0 or a negative count prints one copy,
            // and 9 prints five.
            var vias = Math.Clamp(documento.Vias, MinimoDeVias, MaximoDeVias);

            for (var i = 0; i < vias; i++)
            {
                if (rotulo is not null)
                {
                    saida.Write(ComandosEscPos.NegritoLiga);
                    saida.Write(rotulo);
                    saida.Write(ComandosEscPos.NegritoDesliga);
                }

                saida.Write(corpo);
                saida.Write(ComandosEscPos.AvancoAntesDoCorte);
                saida.Write(perfil.Corte);
            }
        }

        // The drawer pulse is sent even when Conteudo is null, but never on a second-copy print.
        if (documento.AbrirGaveta && !documento.SegundaVia)
        {
            saida.Write(perfil.PulsoDaGaveta);
        }

        return saida.ToArray();
    }

    /// <summary>
    /// Null entries become empty unstyled lines, and a line with accepted QR data drops its text.
    /// Text with embedded breaks is split into several lines that share one style, so "A\r\nB"
    /// becomes "A\nB\n" and yields the lines "A" and "B".
    /// </summary>
    public static IReadOnlyList<LinhaComEstilo> LinhasNormalizadas(
        IReadOnlyList<LinhaDoPapel> linhas)
    {
        ArgumentNullException.ThrowIfNull(linhas);

        var resultado = new List<LinhaComEstilo>(linhas.Count);

        foreach (var linha in linhas)
        {
            var qrcode = DadosDoQrcode(linha?.Qrcode);

            if (qrcode is not null)
            {
                resultado.Add(new LinhaComEstilo(string.Empty, false, false, qrcode));
                continue;
            }

            var texto = NormalizarTexto(linha?.Texto ?? string.Empty);
            var negrito = linha?.Negrito ?? false;
            var dupla = linha?.Dupla ?? false;

            // An empty text still adds a line, so a blank line in the layout survives.
            // NormalizarTexto returns "" for "", so this case is reached.
            if (texto.Length == 0)
            {
                resultado.Add(new LinhaComEstilo(string.Empty, negrito, dupla));
                continue;
            }

            // TrimEnd removes every trailing break, not just the one NormalizarTexto added. For
            // example, "A\n\n" yields only "A".
            foreach (var parte in texto.TrimEnd('\n').Split('\n'))
            {
                resultado.Add(new LinhaComEstilo(parte, negrito, dupla));
            }
        }

        return resultado;
    }

    private static byte[] CorpoComDestaque(
        IReadOnlyList<LinhaComEstilo> linhas,
        IPerfilDeImpressora perfil)
    {
        using var saida = new MemoryStream();

        foreach (var linha in linhas)
        {
            // O QR Code é desenhado como imagem pela própria impressora: não passa
            // pela codificação de texto, que o corromperia com acentos e bytes nulos.
            if (linha.Qrcode is not null)
            {
                saida.Write(ComandosDoQrcode(linha.Qrcode));
                continue;
            }

            // The styles are switched off in reverse order after the text, so each line leaves the
            // printer in normal style.
            if (linha.Negrito) saida.Write(ComandosEscPos.NegritoLiga);
            if (linha.Dupla) saida.Write(ComandosEscPos.TamanhoDuplo);

            saida.Write(perfil.CodificarTexto(linha.Texto + "\n"));

            if (linha.Dupla) saida.Write(ComandosEscPos.TamanhoNormal);
            if (linha.Negrito) saida.Write(ComandosEscPos.NegritoDesliga);
        }

        return saida.ToArray();
    }

    public static string? DadosDoQrcode(string? dados)
    {
        // A null return makes LinhasNormalizadas treat the line as text instead of a QR code. This
        // covers empty data and data over 1000 characters.
        if (string.IsNullOrEmpty(dados) || dados.Length > MaximoDoQrcode)
        {
            return null;
        }

        // Só os caracteres imprimíveis do ASCII: um caractere acentuado viraria vários
        // bytes na codificação do texto e o QR Code ficaria ilegível, em silêncio.
        foreach (var caractere in dados)
        {
            // Accepts space through tilde only. Any tab, break or character above tilde rejects
            // the whole value.
            if (caractere < ' ' || caractere > '~')
            {
                return null;
            }
        }

        return dados;
    }

    public static byte[] ComandosDoQrcode(string dados)
    {
        var codificados = Encoding.ASCII.GetBytes(dados);
        // The length goes out low byte first, then high byte. For 20 characters it is 23, written
        // as 0x17 0x00. The 1000-character limit gives 1003, which is written as 0xEB 0x03.
        var comprimento = codificados.Length + 3;

        using var saida = new MemoryStream();

        // Centraliza o desenho. O alinhamento volta ao esquerdo logo em seguida.
        saida.Write(new byte[] { 0x1B, 0x61, 0x01 });

        saida.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 });
        saida.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, ModuloDoQrcode });
        saida.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31 });
        saida.Write(new byte[] { 0x1D, 0x28, 0x6B, (byte)(comprimento & 0xFF), (byte)(comprimento >> 8), 0x31, 0x50, 0x30 });
        saida.Write(codificados);
        saida.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 });

        // The break ends the QR line before the alignment is reset.
        saida.Write(new byte[] { 0x0A });
        saida.Write(new byte[] { 0x1B, 0x61, 0x00 });

        return saida.ToArray();
    }

    public static string NormalizarTexto(string texto)
    {
        var normalizado = new StringBuilder(texto.Length + 1);

        for (var i = 0; i < texto.Length; i++)
        {
            var c = texto[i];

            if (c == '\r')
            {
                // A CR followed by LF is skipped, and the LF itself is appended on the next pass.
                if (i + 1 >= texto.Length || texto[i + 1] != '\n')
                {
                    normalizado.Append('\n');
                }

                continue;
            }

            if (c is '\t' or '\n')
            {
                normalizado.Append(c);
                continue;
            }

            if (char.IsControl(c))
            {
                normalizado.Append('?');
                continue;
            }

            normalizado.Append(c);
        }

        // Empty input stays empty, so no lone break is produced for it.
        if (normalizado.Length > 0 && normalizado[^1] != '\n')
        {
            normalizado.Append('\n');
        }

        return normalizado.ToString();
    }
}
