using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Agente.Adaptadores.Windows;

/// <summary>
/// O spooler do Windows, falado por P/Invoke no <c>winspool.drv</c>.
/// </summary>
internal static class SpoolerDoWindows
{
    /// <summary>`ERROR_INSUFFICIENT_BUFFER`: a lista cresceu entre as duas
    /// chamadas do `EnumPrinters`, e a passagem seguinte tenta de novo.</summary>
    private const int ErroBufferPequeno = 122;

    /// <summary>
    /// `ERROR_INVALID_PARAMETER`: o `GetJob` devolve isso quando o trabalho não
    /// está mais na fila.
    /// </summary>
    private const int ErroParametroInvalido = 87;

    /// <summary>`ERROR_INVALID_PRINTER_NAME`.</summary>
    public const int ErroDeImpressoraInexistente = 1801;

    /// <summary>`JOB_CONTROL_DELETE` no `SetJob`: apaga o trabalho da fila.</summary>
    private const int JobControlDelete = 0x00000005;

    private const int PrinterEnumLocal = 0x00000002;
    private const int PrinterEnumConnections = 0x00000004;

    /// <summary>
    /// Impressoras locais e conectadas visíveis a este usuário, com a marca da
    /// padrão do Windows, em ordem de nome.
    /// </summary>
    public static IReadOnlyList<ImpressoraDoWindows> ListarImpressoras()
    {
        var impressoraPadrao = LerImpressoraPadrao();

        // The list can grow between the sizing call and the filling call, so a short buffer gets
        // up to three fresh sizing passes before the method gives up.
        for (var tentativa = 0; tentativa < 3; tentativa++)
        {
            // A size of zero or less is read as "no printers", which gives an empty list without
            // the error being checked.
            EnumPrintersW(PrinterEnumLocal | PrinterEnumConnections, null, 2, nint.Zero, 0, out var cbNeeded, out _);
            if (cbNeeded <= 0)
            {
                return [];
            }

            var buffer = Marshal.AllocHGlobal(cbNeeded);
            try
            {
                if (!EnumPrintersW(
                        PrinterEnumLocal | PrinterEnumConnections, null, 2, buffer, cbNeeded, out cbNeeded, out var quantas))
                {
                    var erro = Marshal.GetLastPInvokeError();
                    if (erro == ErroBufferPequeno)
                    {
                        // The continue passes through the finally, so the old buffer is freed
                        // before the next pass allocates a bigger one.
                        continue;
                    }

                    throw new Win32Exception(erro);
                }

                var tamanho = Marshal.SizeOf<PrinterInfo2>();
                var lista = new List<ImpressoraDoWindows>(quantas);

                for (var indice = 0; indice < quantas; indice++)
                {
                    // The PRINTER_INFO_2 records lie next to each other at the start of the
                    // buffer. The strings they point to live later in the same buffer, so they
                    // must be read before it is freed.
                    var info = Marshal.PtrToStructure<PrinterInfo2>(buffer + indice * tamanho);
                    var nome = Marshal.PtrToStringUni(info.PPrinterName) ?? string.Empty;
                    lista.Add(new ImpressoraDoWindows(
                        nome,
                        Marshal.PtrToStringUni(info.PPortName) ?? string.Empty,
                        Marshal.PtrToStringUni(info.PDriverName) ?? string.Empty,
                        string.Equals(nome, impressoraPadrao, StringComparison.OrdinalIgnoreCase)));
                }

                return [.. lista.OrderBy(i => i.Nome, StringComparer.CurrentCultureIgnoreCase)];
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        // Reached only after three passes that all came up short.
        throw new Win32Exception(ErroBufferPequeno);
    }

    /// <summary>`GetDefaultPrinterW` devolve o nome da impressora padrão.</summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinterW([Out] char[]? pszBuffer, ref int pcchBuffer);

    private static string? LerImpressoraPadrao()
    {
        var tamanho = 0;
        // The first call takes a null buffer and only fills in the required length in characters,
        // including the terminator.
        GetDefaultPrinterW(null, ref tamanho);
        if (tamanho <= 0)
        {
            return null;
        }

        var buffer = new char[tamanho];
        // On success tamanho counts the terminator, so one character is dropped. For example,
        // "Caixa" gives 6, and 5 characters are kept.
        return GetDefaultPrinterW(buffer, ref tamanho) ? new string(buffer, 0, Math.Max(0, tamanho - 1)) : null;
    }

    /// <summary>Uma impressora aberta, fechada no <c>ClosePrinter</c>.</summary>
    public sealed class ImpressoraAberta()
        : SafeHandleZeroOrMinusOneIsInvalid(ownsHandle: true)
    {
        /// <summary>
        /// ClosePrinter runs once, when the handle is released, so every ImpressoraAberta has to be
        /// disposed.
        /// </summary>
        protected override bool ReleaseHandle() => ClosePrinter(handle);
    }

    /// <summary>
    /// Abre uma impressora do spooler pelo nome que ela tem nele. Na falha
    /// devolve <c>null</c> e o erro do Win32.
    /// </summary>
    public static ImpressoraAberta? Abrir(string nome, out int erro)
    {
        if (OpenPrinterW(nome, out var impressora, nint.Zero))
        {
            erro = 0;
            return impressora;
        }

        erro = Marshal.GetLastPInvokeError();
        // The marshaller builds a SafeHandle even when OpenPrinter fails, and disposing it here
        // throws away the invalid handle.
        impressora.Dispose();
        return null;
    }

    public static bool EhImpressoraInexistente(int erro)
    {
        return erro == ErroDeImpressoraInexistente;
    }

    /// <summary>O <c>pDriverName</c> do <c>PRINTER_INFO_2</c>.</summary>
    public static string? LerDriver(ImpressoraAberta impressora)
    {
        // This is a sizing call. A size of zero or less is read as "no driver" instead of being
        // raised as an error.
        GetPrinterW(impressora, 2, nint.Zero, 0, out var cbNeeded);
        if (cbNeeded <= 0)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal(cbNeeded);
        try
        {
            if (!GetPrinterW(impressora, 2, buffer, cbNeeded, out _))
            {
                return null;
            }

            var info = Marshal.PtrToStructure<PrinterInfo2>(buffer);
            // The driver string points into the buffer, so it is copied before the finally frees
            // that buffer.
            return Marshal.PtrToStringUni(info.PDriverName);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// <c>StartDocPrinter</c> com o tipo de dado <c>RAW</c>: os bytes vão para a
    /// impressora como estão, sem conversão do driver.
    /// </summary>
    /// <returns>O identificador do trabalho criado na fila.</returns>
    public static int EscreverRaw(ImpressoraAberta impressora, string nomeDoDocumento, byte[] dados)
    {
        var info = new DocInfo1
        {
            NomeDoDocumento = nomeDoDocumento,
            ArquivoDeSaida = null,
            TipoDeDado = "RAW"
        };

        // A return of zero means no document was started. In that case there is no job to abort,
        // so the error is thrown right away.
        var trabalho = StartDocPrinterW(impressora, 1, ref info);
        if (trabalho == 0)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        try
        {
            // StartPage and EndPage are paired inside StartDoc and EndDoc, and EndPage runs even
            // when the write fails.
            if (!StartPagePrinter(impressora))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            try
            {
                if (!WritePrinter(impressora, dados, dados.Length, out var escritos))
                {
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                }

                // If the spooler takes only part of the data, that counts as a failure, and the
                // job is aborted instead of printing a cut-off receipt.
                if (escritos != dados.Length)
                {
                    throw new IOException($"O spooler aceitou {escritos} de {dados.Length} bytes.");
                }
            }
            finally
            {
                EndPagePrinter(impressora);
            }
        }
        catch
        {
            // AbortPrinter deletes the half-written job, and the original exception is then thrown
            // again.
            AbortPrinter(impressora);
            throw;
        }

        // This is outside the catch. If EndDocPrinter fails, the method throws without aborting
        // the job.
        if (!EndDocPrinter(impressora))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        return trabalho;
    }

    /// <summary>
    /// Status e mensagem de um trabalho, lidos com <c>GetJob</c> no nível 1;
    /// <c>null</c> quando o trabalho não está mais na fila.
    /// </summary>
    public static LeituraDoSpooler? LerTrabalho(ImpressoraAberta impressora, int trabalho)
    {
        // The error is read right after the sizing call, while it still belongs to GetJob. A job
        // that has left the queue shows up as ERROR_INVALID_PARAMETER.
        GetJobW(impressora, trabalho, 1, nint.Zero, 0, out var cbNeeded);

        var erro = Marshal.GetLastPInvokeError();
        if (cbNeeded <= 0)
        {
            // Any other error with no size is raised as an exception.
            return erro == ErroParametroInvalido ? null : throw new Win32Exception(erro);
        }

        var buffer = Marshal.AllocHGlobal(cbNeeded);
        try
        {
            // The job can finish between the two calls, so the same check for "not in the queue
            // anymore" is made again here.
            if (!GetJobW(impressora, trabalho, 1, buffer, cbNeeded, out _))
            {
                erro = Marshal.GetLastPInvokeError();
                return erro == ErroParametroInvalido ? null : throw new Win32Exception(erro);
            }

            var info = Marshal.PtrToStructure<JobInfo1>(buffer);
            return new LeituraDoSpooler(
                (SituacaoNoSpooler)info.Status,
                Marshal.PtrToStringUni(info.PStatus));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Apaga um trabalho da fila com <c>JOB_CONTROL_DELETE</c>. Na falha devolve
    /// <c>false</c> e o erro do Win32.
    /// </summary>
    public static bool ApagarTrabalho(ImpressoraAberta impressora, int trabalho, out int erro)
    {
        // For a control command, the level is 0 and no structure is passed.
        var apagou = SetJobW(impressora, trabalho, 0, nint.Zero, JobControlDelete);
        erro = apagou ? 0 : Marshal.GetLastPInvokeError();

        return apagou;
    }

    // ------------------------------------------------------------- a interface

    /// <summary>
    /// <c>OpenPrinter</c> no nome da impressora, sem <c>PRINTER_DEFAULTS</c>.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(
        string? pPrinterName,
        out ImpressoraAberta phPrinter,
        nint pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint hPrinter);

    /// <summary>Nível 1: nome do documento, arquivo de saída e tipo de dado.</summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinterW(
        ImpressoraAberta hPrinter,
        int level,
        ref DocInfo1 pDocInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(ImpressoraAberta hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(
        ImpressoraAberta hPrinter,
        byte[] pBuf,
        int cbBuf,
        out int pcWritten);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(ImpressoraAberta hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(ImpressoraAberta hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool AbortPrinter(ImpressoraAberta hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetJobW(
        ImpressoraAberta hPrinter,
        int jobId,
        int level,
        nint pJob,
        int cbBuf,
        out int pcbNeeded);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetJobW(
        ImpressoraAberta hPrinter,
        int jobId,
        int level,
        nint pJob,
        int command);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrintersW(
        int flags,
        string? name,
        int level,
        nint pPrinterEnum,
        int cbBuf,
        out int pcbNeeded,
        out int pcReturned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinterW(
        ImpressoraAberta hPrinter,
        int level,
        nint pPrinter,
        int cbBuf,
        out int pcbNeeded);

    /// <summary>`DOC_INFO_1`: nome, arquivo de saída e tipo de dado. O arquivo de
    /// saída fica nulo porque o destino é a fila, não um arquivo.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string NomeDoDocumento;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ArquivoDeSaida;
        [MarshalAs(UnmanagedType.LPWStr)] public string TipoDeDado;
    }

    /// <summary>`JOB_INFO_1`. As strings ficam como ponteiro porque aqui elas
    /// vêm do spooler, e não do chamador que monta a estrutura.</summary>
    private struct JobInfo1
    {
        public uint JobId;
        public nint PPrinterName;
        public nint PMachineName;
        public nint PUserName;
        public nint PDocument;
        public nint PDatatype;
        public nint PStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        /// <summary>
        /// The eight ushort fields make up the SYSTEMTIME that is embedded in JOB_INFO_1. They must
        /// stay in this order for the size and offsets to match.
        /// </summary>
        public ushort Ano;
        public ushort Mes;
        public ushort DiaDaSemana;
        public ushort Dia;
        public ushort Hora;
        public ushort Minuto;
        public ushort Segundo;
        public ushort Milissegundo;
    }

    /// <summary>`PRINTER_INFO_2`.</summary>
    private struct PrinterInfo2
    {
        /// <summary>
        /// Field order and types must match PRINTER_INFO_2 exactly, because the array in the buffer
        /// is stepped through using Marshal.SizeOf of this struct.
        /// </summary>
        public nint PServerName;
        public nint PPrinterName;
        public nint PShareName;
        public nint PPortName;
        public nint PDriverName;
        public nint PComment;
        public nint PLocation;
        public nint PDevMode;
        public nint PSepFile;
        public nint PPrintProcessor;
        public nint PDatatype;
        public nint PParameters;
        public nint PSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint CJobs;
        public uint AveragePpm;
    }
}
