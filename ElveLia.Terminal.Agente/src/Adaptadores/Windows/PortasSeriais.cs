/*
 * Lists the serial COM ports by merging the names .NET reports with those found through SetupAPI
 * among present devices of the Ports setup class, and pairs each port with its device's friendly
 * name. Listar and Existe both rely on LerDescricoesDoGerenciadorDeDispositivos. It opens a device
 * info set and walks each device in it. For each device it reads the PortName value from the
 * device registry key and the friendly-name property, then destroys the set. The set handle and
 * the SpDevinfoData record are passed to both per-device readers, so those readers work only while
 * the set is still open. Port names from both sources are trimmed and upper-cased so they merge
 * under case-insensitive keys.
 */
using System.Globalization;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Agente.Adaptadores.Windows;

/// <summary>
/// Os nomes que o Windows conhece para as portas seriais e os nomes que
/// alguém deu a elas.
/// </summary>
internal static class PortasSeriais
{
    /// <summary>
    /// Classe de instalação <c>Ports</c> (<c>GUID_DEVCLASS_PORTS</c>).
    /// </summary>
    private static readonly Guid ClasseDePortas = new("4d36e978-e325-11ce-bfc1-08002be10318");

    /// <summary>
    /// <c>INVALID_HANDLE_VALUE</c>.
    /// </summary>
    private static readonly nint HandleInvalido = new(-1);

    // SP_DEVINFO_DATA.
    private struct SpDevinfoData
    {
        /// <summary>
        /// Must hold the struct's marshalled size before the first SetupDiEnumDeviceInfo call.
        /// </summary>
        public int CbSize;
        public Guid ClassGuid;
        public int DevInst;
        public nint Reserved;
    }

    /// <summary>
    /// Restricts the device set to devices currently present.
    /// </summary>
    private const int DigcfPresent = 0x00000002;

    private const int SpdrpFriendlyName = 0x0000000C;
    /// <summary>
    /// Global scope, used with DiregDev to open the device's hardware key rather than its driver
    /// key.
    /// </summary>
    private const int DicsFlagGlobal = 0x00000001;
    private const int DiregDev = 0x00000001;

    /// <summary>
    /// <c>KEY_READ</c>.
    /// </summary>
    private const int KeyRead = 0x20019;

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevsW(
        ref Guid classGuid,
        string? enumerator,
        nint hwndParent,
        int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        nint deviceInfoSet,
        int memberIndex,
        ref SpDevinfoData deviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(
        nint deviceInfoSet,
        ref SpDevinfoData deviceInfoData,
        int property,
        out int propertyRegDataType,
        byte[]? propertyBuffer,
        int propertyBufferSize,
        out int requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiOpenDevRegKey(
        nint deviceInfoSet,
        ref SpDevinfoData deviceInfoData,
        int scope,
        int hwProfile,
        int keyType,
        int samDesired);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint deviceInfoSet);

    /// <summary>
    /// Sorts by the integer after the first three characters, so COM2 comes before COM10. Plain
    /// string order would put COM10 first. A port with no friendly name is described by its own
    /// name.
    /// </summary>
    public static IReadOnlyList<PortaSerial> Listar()
    {
        var descricoes = LerDescricoesDoGerenciadorDeDispositivos();

        // A união cobre as portas que só uma das duas fontes conhece.
        var nomes = new HashSet<string>(
            SerialPort.GetPortNames().Select(p => p.Trim().ToUpperInvariant()),
            StringComparer.OrdinalIgnoreCase);
        nomes.UnionWith(descricoes.Keys);

        return
        [
            .. nomes
                .Where(EnderecoDeDestino.EhNomeDePortaCom)
                .OrderBy(p => int.Parse(p.AsSpan(3), CultureInfo.InvariantCulture))
                .Select(p => new PortaSerial(p, descricoes.GetValueOrDefault(p) ?? p))
        ];
    }

    public static bool Existe(string porta)
    {
        // Short-circuits, so SetupAPI is queried only when no .NET name matches the given port.
        return SerialPort.GetPortNames()
                   .Any(p => string.Equals(p.Trim(), porta, StringComparison.OrdinalIgnoreCase)) ||
               LerDescricoesDoGerenciadorDeDispositivos().ContainsKey(porta);
    }

    /// <summary>
    /// Porta serial → nome amigável do dispositivo, lidos pelo SetupAPI nos
    /// dispositivos presentes da classe de portas.
    /// </summary>
    private static Dictionary<string, string> LerDescricoesDoGerenciadorDeDispositivos()
    {
        var descricoes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var classe = ClasseDePortas;
        var conjunto = SetupDiGetClassDevsW(ref classe, null, nint.Zero, DigcfPresent);
        // Either sentinel counts as failure, and an empty map is returned. Listar then falls back
        // to the .NET names alone.
        if (conjunto == HandleInvalido || conjunto == nint.Zero)
        {
            return descricoes;
        }

        try
        {
            var dispositivo = new SpDevinfoData
            {
                CbSize = Marshal.SizeOf<SpDevinfoData>()
            };

            // The same record is reused on every pass. The loop stops at the first index where
            // enumeration fails.
            for (var indice = 0; SetupDiEnumDeviceInfo(conjunto, indice, ref dispositivo); indice++)
            {
                var porta = LerNomeDaPorta(conjunto, ref dispositivo);
                if (porta is null)
                {
                    continue;
                }

                // If two devices report the same port, the later device's description overwrites
                // the earlier one.
                descricoes[porta] = LerNomeAmigavel(conjunto, ref dispositivo) ?? porta;
            }
        }
        finally
        {
            // Runs even if a reader throws, so the set is always released once opened.
            SetupDiDestroyDeviceInfoList(conjunto);
        }

        return descricoes;
    }

    /// <summary>
    /// Chave <c>Device Parameters</c> do dispositivo, onde o Windows grava a
    /// porta COM alocada para ele.
    /// </summary>
    private static string? LerNomeDaPorta(nint conjunto, ref SpDevinfoData dispositivo)
    {
        var chave = SetupDiOpenDevRegKey(conjunto, ref dispositivo, DicsFlagGlobal, 0, DiregDev, KeyRead);
        if (chave == HandleInvalido || chave == nint.Zero)
        {
            return null;
        }

        // The safe handle owns the key, so disposing it closes the registry key.
        using var chaveDoDispositivo = Microsoft.Win32.RegistryKey.FromHandle(
            new Microsoft.Win32.SafeHandles.SafeRegistryHandle(chave, ownsHandle: true));

        // Upper-cased to match Listar's normalisation of the .NET names. A non-string value yields
        // null.
        return (chaveDoDispositivo.GetValue("PortName") as string)?.Trim().ToUpperInvariant();
    }

    private static string? LerNomeAmigavel(nint conjunto, ref SpDevinfoData dispositivo)
    {
        // This call passes no buffer and only learns the required byte size, so its boolean result
        // is ignored.
        SetupDiGetDeviceRegistryPropertyW(
            conjunto, ref dispositivo, SpdrpFriendlyName, out _, null, 0, out var tamanho);
        if (tamanho <= 0)
        {
            return null;
        }

        var buffer = new byte[tamanho];
        if (!SetupDiGetDeviceRegistryPropertyW(
                conjunto, ref dispositivo, SpdrpFriendlyName, out _, buffer, buffer.Length, out _))
        {
            return null;
        }

        // The property is UTF-16, and trailing NUL terminators are stripped.
        return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
    }
}
