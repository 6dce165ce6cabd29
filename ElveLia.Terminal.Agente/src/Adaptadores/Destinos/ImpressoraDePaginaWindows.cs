using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ElveLia.Terminal.Agente.Adaptadores.Windows;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Agente.Adaptadores.Destinos;

/// <summary>
/// Desenha o documento pelo GDI do Windows, uma via por página, em fonte
/// Consolas de passo fixo.
/// </summary>
public sealed class ImpressoraDePaginaWindows : ISpoolerDePagina
{
    public IImpressoraDePaginaAberta Abrir(string destino, out ResultadoDoEnvio falha)
    {
        var impressora = SpoolerDoWindows.Abrir(destino, out var erro);
        if (impressora is null)
        {
            falha = SpoolerDoWindows.EhImpressoraInexistente(erro)
                ? ResultadoDoEnvio.Falha(MotivoDoEnvio.DestinoInexistente,
                    $"A impressora \"{destino}\" não existe neste Windows.")
                : ResultadoDoEnvio.Falha(MotivoDoEnvio.Falhou,
                    $"O Windows recusou abrir a impressora \"{destino}\": " +
                    new Win32Exception(erro).Message);
            return null;
        }

        falha = ResultadoDoEnvio.Sucesso;
        // The driver name may be null; the handle now belongs to Aberta and is released in its
        // Dispose.
        return new Aberta(impressora, destino, SpoolerDoWindows.LerDriver(impressora));
    }

    private static void PrepararPasta(string arquivo)
    {
        var pasta = Path.GetDirectoryName(arquivo);
        // CreateDirectory throws if the folder cannot be made; only the cleanup below swallows
        // errors.
        Directory.CreateDirectory(pasta);

        // Apaga as páginas mais antigas. Best effort: um arquivo aberto em
        // outro programa trava o Delete e a página nova precisa sair mesmo assim.
        try
        {
            // Names are sorted descending ordinally, so if the names sort by time the newest come
            // first. Skipping 199 leaves room for the page about to be written, keeping 200.
            var antigas = new DirectoryInfo(pasta)
                .GetFiles("pagina-*")
                .Where(f => SaidaDaPagina.Extensoes.Contains(
                    f.Extension, StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                .Skip(ArquivosGuardados - 1);
            foreach (var velha in antigas)
            {
                velha.Delete();
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// O corpo da fonte, em pontos, antes de conferir se a linha mais larga
    /// cabe na área desenhável.
    /// </summary>
    public const int CorpoPadraoEmPontos = 10;

    /// <summary>
    /// A borda da página, em décimos de milímetro: 8 mm de cada lado.
    /// </summary>
    private const int MargemEmDecimosDeMm = 80;

    /// <summary>
    /// Quantas páginas gravadas guardar na pasta, contando a que vai ser
    /// gravada agora.
    /// </summary>
    private const int ArquivosGuardados = 200;

    #region Chamadas do GDI32 que não tem embrulho no .NET

    [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateDCW(
        string pwszDriver, string pwszDevice, string pszPort, IntPtr pdm);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int GetDeviceCaps(IntPtr hdc, int index);

    [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFontW(
        int cHeight, int cWidth, int cEscapement, int cOrientation, int cWeight,
        uint bItalic, uint bUnderline, uint bStrikeOut, uint iCharSet,
        uint iOutPrecision, uint iClipPrecision, uint iQuality, uint iPitchAndFamily,
        string pszFaceName);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(IntPtr ho);

    [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetTextExtentPoint32W(IntPtr hdc, string lpString, int c, out Dimensao psizl);

    [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int StartDocW(IntPtr hdc, ref DocInfoW lpdi);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int StartPage(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndPage(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int EndDoc(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern int AbortDoc(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool TextOutW(IntPtr hdc, int x, int y, string lpString, int c);

    [StructLayout(LayoutKind.Sequential)]
    private struct Dimensao
    {
        public int Largura;
        public int Altura;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfoW
    {
        public int Tamanho;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string NomeDoDocumento;

        // Nulo para imprimir; um caminho aqui grava o trabalho em arquivo.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ArquivoDeSaida;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string TipoDeDado;

        public uint Tipo;
    }

    private const int LogPixelsX = 88;
    private const int LogPixelsY = 90;
    private const int HorzRes = 8;
    private const int VertRes = 10;
    private const int PesoNormal = 400;

    /// <summary>Para as linhas em negrito.</summary>
    private const int PesoNegrito = 700;

    private const uint ConjuntoPadrao = 1;
    private const uint PassoFixo = 1;

    /// <summary>FF_MODERN: junto com FIXED_PITCH, um caractere por passo.</summary>
    private const uint FamiliaModerna = 48;

    #endregion

    private sealed class Aberta : IImpressoraDePaginaAberta
    {
        private readonly SpoolerDoWindows.ImpressoraAberta _impressora;
        private readonly string _destino;

        public Aberta(SpoolerDoWindows.ImpressoraAberta impressora, string destino, string driver)
        {
            _impressora = impressora;
            _destino = destino;
            Driver = driver;
        }

        public string Driver { get; }

        public int Desenhar(DocumentoDePagina documento, string arquivoDeSaida)
        {
            if (arquivoDeSaida is not null)
            {
                PrepararPasta(arquivoDeSaida);
            }

            return ImpressoraDePaginaWindows.Desenhar(_destino, documento, arquivoDeSaida);
        }

        public ITrabalhoNoSpooler Acompanhar(int trabalho)
        {
            // Every job shares this handle. Disposing Aberta and a tracking object both dispose
            // the same handle.
            return new TrabalhoNoSpoolerDoWindows(_impressora, trabalho, _destino);
        }

        public void Dispose()
        {
            _impressora.Dispose();
        }
    }

    /// <returns>
    /// O id do trabalho no spooler, para acompanhar.
    /// </returns>
    /// <param name="arquivoDeSaida">
    /// Caminho do arquivo em que o driver grava o trabalho. Nulo imprime de
    /// verdade.
    /// </param>
    private static int Desenhar(string destino, DocumentoDePagina documento, string arquivoDeSaida)
    {
        // DEVMODE nulo: a página sai com o que a impressora anuncia.
        var dc = CreateDCW("WINSPOOL", destino, null, IntPtr.Zero);
        if (dc == IntPtr.Zero)
        {
            var ultimo = Marshal.GetLastPInvokeError();
            // Some failures leave no last error, and code 0 would make an empty Win32Exception.
            throw new Win32Exception(ultimo == 0 ? SpoolerDoWindows.ErroDeImpressoraInexistente : ultimo);
        }

        var fonte = IntPtr.Zero;
        var fonteAnterior = IntPtr.Zero;

        // Uma fonte por estilo de destaque, criada na primeira linha que a
        // pede e apagada no fim.
        var fontes = new Dictionary<EstiloDaLinha, IntPtr>();
        try
        {
            // Resolutions are in dots per inch; 254 tenths of a millimetre make an inch. Example:
            // 203 dpi × 80 / 254 = 63 px margin.
            var resX = GetDeviceCaps(dc, LogPixelsX);
            var resY = GetDeviceCaps(dc, LogPixelsY);
            var larguraFisica = GetDeviceCaps(dc, HorzRes);
            var alturaFisica = GetDeviceCaps(dc, VertRes);
            var margemX = resX * MargemEmDecimosDeMm / 254;
            var margemY = resY * MargemEmDecimosDeMm / 254;

            // A linha mais larga do documento tem que caber na área
            // desenhável, entre as duas margens.
            var larguraDesenhavel = Math.Max(1, larguraFisica - 2 * margemX);
            // The paper's column count is a minimum; a longer or double-width line widens the fit.
            var colunasDoPapel = Math.Max(
                documento.Colunas, LarguraMaiorEmColunas(documento));

            // Começa no corpo padrão, mede a largura do "0" na fonte de
            // verdade e diminui se a linha mais larga não couber.
            var corpoPixels = resY * CorpoPadraoEmPontos / 72;
            fonte = CriarFonte(corpoPixels);

            // Guarda a anterior para devolver ao contexto no fim.
            fonteAnterior = SelectObject(dc, fonte);

            var larguraDoCaractere = LarguraDoCaractere(dc);
            // Example: a 14 px "0" × 48 columns = 672 > 450 px area gives a body of 28 × 450 / 672
            // = 18 px.
            if (larguraDoCaractere * colunasDoPapel > larguraDesenhavel)
            {
                corpoPixels = Math.Max(1,
                    corpoPixels * larguraDesenhavel / (larguraDoCaractere * colunasDoPapel));
                // The old font is deleted only after the new one is selected, so the context never
                // holds a deleted font.
                var temporaria = fonte;
                fonte = CriarFonte(corpoPixels);
                SelectObject(dc, fonte);
                DeleteObject(temporaria);
            }

            // Passo de 115% do corpo entre uma linha e a seguinte.
            var passo = Math.Max(1, corpoPixels * 115 / 100);
            var linhasPorPagina = Math.Max(1, (alturaFisica - 2 * margemY) / passo);
            // The usable height is rounded down to whole steps, so page breaks fall on line
            // boundaries.
            var alturaDesenhavel = linhasPorPagina * passo;

            // Measured again after any shrink; highlighted fonts double this width so double lines
            // keep the same grid.
            var larguraDoCaractereMedida = LarguraDoCaractere(dc);

            var docInfo = new DocInfoW
            {
                Tamanho = Marshal.SizeOf<DocInfoW>(),
                NomeDoDocumento = "ElveLia Terminal",
                ArquivoDeSaida = arquivoDeSaida
            };

            // StartDoc returns the spooler job id, which the caller uses for tracking; zero or
            // less means failure.
            var idDoTrabalho = StartDocW(dc, ref docInfo);
            if (idDoTrabalho <= 0)
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            try
            {
                for (var v = 0; v < documento.Vias.Count; v++)
                {
                    var linhas = documento.Vias[v];
                    Conferir(StartPage(dc) > 0);

                    var y = 0;
                    for (var i = 0; i < linhas.Count; i++)
                    {
                        var linha = linhas[i];
                        var estilo = documento.EstiloDe(v, i);
                        var passoDaLinha = estilo.Dupla ? 2 * passo : passo;

                        // A linha que não cabe no resto da página vira a folha.
                        if (y > 0 && y + passoDaLinha > alturaDesenhavel)
                        {
                            Conferir(EndPage(dc) > 0);
                            Conferir(StartPage(dc) > 0);
                            y = 0;
                        }

                        // Linha vazia só avança o passo: não há o que desenhar.
                        if (linha.Length > 0)
                        {
                            // A linha com destaque troca a fonte só para ela;
                            // as outras continuam na fonte da página.
                            var destacada = estilo != default;
                            // default is the style with no highlight, so plain lines never switch
                            // fonts.
                            if (destacada)
                            {
                                SelectObject(dc, FonteDoDestaque(
                                    fontes, estilo, corpoPixels, larguraDoCaractereMedida));
                            }

                            Conferir(TextOutW(dc, margemX, margemY + y, linha, linha.Length));

                            if (destacada)
                            {
                                // The highlight font stays cached in fontes, so it is deselected
                                // before the finally deletes it.
                                SelectObject(dc, fonte);
                            }
                        }

                        y += passoDaLinha;
                    }

                    Conferir(EndPage(dc) > 0);
                }
            }
            catch
            {
                // AbortDoc drops a partial job, so no half-printed receipt is left in the queue.
                AbortDoc(dc);
                throw;
            }

            Conferir(EndDoc(dc) > 0);
            return idDoTrabalho;
        }
        finally
        {
            // The original font goes back before the deletes, because a font still selected in a
            // DC should not be deleted.
            if (fonteAnterior != IntPtr.Zero)
            {
                SelectObject(dc, fonteAnterior);
            }

            if (fonte != IntPtr.Zero)
            {
                DeleteObject(fonte);
            }

            foreach (var fonteDoEstilo in fontes.Values)
            {
                DeleteObject(fonteDoEstilo);
            }

            DeleteDC(dc);
        }
    }

    /// <summary>
    /// A linha mais larga que o documento desenha, na largura em que sai: a
    /// dupla conta em dobro.
    /// </summary>
    private static int LarguraMaiorEmColunas(DocumentoDePagina documento)
    {
        // Starts at 1 so an empty document never yields zero columns in the size division.
        var maior = 1;
        for (var v = 0; v < documento.Vias.Count; v++)
        {
            for (var i = 0; i < documento.Vias[v].Count; i++)
            {
                var tamanho = documento.Vias[v][i].Length
                    * (documento.EstiloDe(v, i).Dupla ? 2 : 1);
                maior = Math.Max(maior, tamanho);
            }
        }

        return maior;
    }

    /// <summary>
    /// A fonte de uma linha com destaque, pelo corpo da página e pela largura
    /// já medida: a dupla dobra os dois.
    /// </summary>
    private static IntPtr FonteDoDestaque(
        Dictionary<EstiloDaLinha, IntPtr> fontes,
        EstiloDaLinha estilo,
        int corpo,
        int larguraDoCaractere)
    {
        if (fontes.TryGetValue(estilo, out var existente))
        {
            return existente;
        }

        var altura = estilo.Dupla ? 2 * corpo : corpo;
        // Zero lets the GDI choose the width from the height; double width is set explicitly to
        // keep the columns aligned.
        var largura = estilo.Dupla ? 2 * larguraDoCaractere : 0;
        var peso = estilo.Negrito ? PesoNegrito : PesoNormal;

        // A negative height asks for character height, not cell height, matching the body in
        // pixels.
        var handle = CreateFontW(
            -altura, largura, 0, 0, peso,
            0, 0, 0,
            ConjuntoPadrao, 0, 0, 0, PassoFixo | FamiliaModerna, "Consolas");
        if (handle == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        fontes[estilo] = handle;
        return handle;
    }

    /// <summary>
    /// Transforma a falha de uma chamada do GDI em exceção com o erro do
    /// Windows.
    /// </summary>
    private static void Conferir(bool ok)
    {
        if (!ok)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
    }

    private static IntPtr CriarFonte(int corpoEmPixels)
    {
        var handle = CreateFontW(
            -corpoEmPixels, 0, 0, 0, PesoNormal,
            0, 0, 0,
            ConjuntoPadrao, 0, 0, 0, PassoFixo | FamiliaModerna, "Consolas");
        if (handle == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        return handle;
    }

    private static int LarguraDoCaractere(IntPtr dc)
    {
        // A zero width would later divide the body by zero, so it is treated as a failure.
        if (!GetTextExtentPoint32W(dc, "0", 1, out var tamanho) || tamanho.Largura <= 0)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        return tamanho.Largura;
    }
}
