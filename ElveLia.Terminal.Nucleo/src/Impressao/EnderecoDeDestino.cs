using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// REGRA DE OURO: o destino da impressão que vem do site só é usado depois de CONFERIR com uma
/// regra desta classe, e as regras ficam em um lugar só.
/// </summary>
public static partial class EnderecoDeDestino
{
    /// <summary>
    /// A velocidade de uma impressora serial. VelocidadeSerialPadrao e a padrao quando o destino nao traz
    /// ':velocidade'. VelocidadeSerialMinima e VelocidadeSerialMaxima sao o intervalo aceito. Uma velocidade
    /// fora deste intervalo nao casa esta regra e o destino e recusado.
    /// </summary>
    public const int VelocidadeSerialPadrao = 9600;
    public const int VelocidadeSerialMinima = 300;
    public const int VelocidadeSerialMaxima = 921600;

    /// <summary>
    /// A maior porta COM aceita, COM1 a COM255. A regra e fixa (^COM([1-9][0-9]{0,2})$, sem 'COM0' e sem
    /// 'COM01').
    /// </summary>
    public const int MaiorPortaCom = 255;

    /// <summary>A porta de uma impressora de rede que nao traz porta no destino (a porta raw).</summary>
    public const int PortaDeRedePadrao = 9100;

    /// <summary>O limite de tamanho do destino.</summary>
    public const int TamanhoMaximoDoDestino = 120;

    /// <summary>SufixoDeNomeLocal e o sufixo que resolve sozinho na rede local.</summary>
    public const string SufixoDeNomeLocal = ".local";

    /// <summary>True quando a porta e de COM1 a COM255, sem zero a esquerda.</summary>
    public static bool EhNomeDePortaCom([NotNullWhen(true)] string? porta)
    {
        if (porta is not null && NomeDePortaCom().Match(porta) is { Success: true } confere)
        {
            // The pattern admits up to three digits, so parsing cannot overflow; only the 255
            // ceiling refuses COM256 to COM999.
            return int.Parse(confere.Groups[1].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture) <= MaiorPortaCom;
        }

        return false;
    }

    /// <summary>
    /// Le o destino de uma impressora SERIAL, quando cai na regra. Aceita 'COM3' e 'COM3:9600', com velocidade
    /// de 300 a 921600 bits por segundo. O nome da porta e a faixa sao conferidos por EhNomeDePortaCom e
    /// TentarLerInteiro. Este codigo nao abre porta nenhuma.
    /// </summary>
    public static bool TentarLerSerial(string? texto, [NotNullWhen(true)] out EnderecoSerial? destino)
    {
        destino = null;
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        // A third part, such as "COM3:9600:1", is refused rather than ignored.
        var partes = texto.Trim().Split(':');
        if (partes.Length > 2)
        {
            return false;
        }

        // Upper-casing lets "com3" pass and stores it as "COM3", the form the pattern expects.
        var porta = partes[0].Trim().ToUpperInvariant();
        if (!EhNomeDePortaCom(porta))
        {
            return false;
        }

        var velocidade = VelocidadeSerialPadrao;
        // An empty speed such as "COM3:" fails parsing and is refused; the 9600 default applies
        // only when no ':' is present.
        if (partes.Length == 2 && !TentarLerInteiro(partes[1], VelocidadeSerialMinima, VelocidadeSerialMaxima, out velocidade))
        {
            return false;
        }

        destino = new EnderecoSerial(porta, velocidade);
        return true;
    }

    /// <summary>
    /// Le o destino de uma impressora de REDE. Aceita 'ip', 'ip:porta', nome, e 'nome:porta'. Nao abre socket
    /// nenhum e nao resolve nome.
    /// </summary>
    public static bool TentarLerRede(string? texto, [NotNullWhen(true)] out EnderecoDeRede? destino)
    {
        destino = null;
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        var normalizado = texto.Trim();

        // Destino longo demais, com barra (caminho) ou com espaco nao e endereco de impressora: recusa.
        if (normalizado.Length > TamanhoMaximoDoDestino || normalizado.Contains('/') || normalizado.Any(char.IsWhiteSpace))
        {
            return false;
        }

        // An IPv6 literal splits into more than two parts here and is refused.
        var partes = normalizado.Split(':');
        if (partes.Length > 2)
        {
            return false;
        }

        var porta = PortaDeRedePadrao;
        // Port 0 and anything above 65535 are refused; without a port the raw 9100 is used.
        if (partes.Length == 2 && !TentarLerInteiro(partes[1], 1, 65535, out porta))
        {
            return false;
        }

        // The host keeps its original casing; only the suffix comparison ignores case.
        if (!EhHostPermitido(partes[0]))
        {
            return false;
        }

        destino = new EnderecoDeRede(partes[0], porta);
        return true;
    }

    /// <summary>
    /// True so quando o host e um IPv4 da rede interna da loja ou um nome terminado em .local.
    /// </summary>
    public static bool EhHostPermitido([NotNullWhen(true)] string? host)
    {
        if (string.IsNullOrEmpty(host))
        {
            return false;
        }

        if (Ipv4Decimal().Match(host) is { Success: true } ip)
        {
            Span<byte> octetos = stackalloc byte[4];
            for (var i = 0; i < 4; i++)
            {
                var octeto = int.Parse(ip.Groups[i + 1].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture);
                if (octeto > byte.MaxValue)
                {
                    return false;
                }

                octetos[i] = (byte)octeto;
            }

            // For 172, (o[1] & 0xF0) == 16 holds only for 16 to 31. For example, 172.31 gives 16
            // and passes, while 172.32 gives 32 and fails.
            return EhIpv4Privado(octetos);
        }

        // Sobrou so digitos e pontos que nao formam um endereco completo (numero abreviado como "1.2.3",
        // octeto com zero a esquerda). Nada disso e nome de maquina: quem nao confere com uma regra, nao passa.
        if (SoDigitosEPontos().IsMatch(host))
        {
            return false;
        }

        // Um nome so passa se terminar em .local e for um nome DNS valido.
        return host.Length > SufixoDeNomeLocal.Length
            && host.EndsWith(SufixoDeNomeLocal, StringComparison.OrdinalIgnoreCase)
            && NomeDns().IsMatch(host);
    }

    /// <summary>
    /// Conferencia dos octetos de um IPv4 contra os intervalos reservados a rede interna: 10.0.0.0/8, 172.16.0.0/12,
    /// 192.168.0.0/16, 169.254.0.0/16 (alcance local) e 127.0.0.0/8 (local da propria maquina). O
    /// 0.0.0.0 NÃO entra.
    /// </summary>
    private static bool EhIpv4Privado(ReadOnlySpan<byte> o) => o.Length == 4
        && (o[0] == 10
            || (o[0] == 172 && (o[1] & 0xF0) == 16)
            || (o[0] == 192 && o[1] == 168)
            || (o[0] == 169 && o[1] == 254)
            || o[0] == 127);

    /// <summary>
    /// Conferencia default-deny contra o endereco resolvido: so aceita um IPv4 da rede interna da loja
    /// (os mesmos intervalos de EhIpv4Privado), o loopback IPv6 (::1) e o IPv6 de alcance local (fe80::/10).
    /// </summary>
    public static bool EhEnderecoPermitido(IPAddress endereco)
    {
        ArgumentNullException.ThrowIfNull(endereco);

        // Em dual-stack o endereco pode chegar embrulhado ("::ffff:127.0.0.1"): confere o IPv4 de dentro.
        if (endereco.IsIPv4MappedToIPv6)
        {
            endereco = endereco.MapToIPv4();
        }

        return endereco.AddressFamily switch
        {
            AddressFamily.InterNetwork => EhIpv4Privado(endereco.GetAddressBytes()),
            // Do IPv6 so cabem ::1 e fe80::/10; o resto (incluindo os que carregam um IPv4 embutido) nao cabe.
            AddressFamily.InterNetworkV6 => IPAddress.IsLoopback(endereco) || endereco.IsIPv6LinkLocal,
            // Nenhuma outra familia de endereco entra.
            _ => false,
        };
    }

    /// <summary>
    /// Confere o destino com a regra do tipo. Devolve null quando confere, ou o motivo da recusa.
    /// </summary>
    public static string? Conferir(string? tipo, string? destino)
    {
        // A Windows printer name may contain inner spaces; only the ends are trimmed.
        var destinoNormalizado = destino?.Trim();
        if (string.IsNullOrEmpty(destinoNormalizado))
        {
            return "O destino da impressora está vazio.";
        }

        // The type is compared exactly, so "windows" counts as an unknown type.
        return tipo switch
        {
            TiposDeDestino.Windows => destinoNormalizado.Length > TamanhoMaximoDoDestino
                                              || destinoNormalizado.Any(char.IsControl)
                ? $"O nome da impressora do Windows tem de 1 a {TamanhoMaximoDoDestino} caracteres, " +
                  "sem caractere de controle."
                : null,
            TiposDeDestino.Serial => TentarLerSerial(destinoNormalizado, out _)
                ? null
                : $"Destino serial fora da regra: \"{destinoNormalizado}\". Use COM1 a COM255, " +
                  $"e velocidade de {VelocidadeSerialMinima} a {VelocidadeSerialMaxima} " +
                  "(COM3 ou COM3:9600).",
            TiposDeDestino.Rede => TentarLerRede(destinoNormalizado, out _)
                ? null
                : $"Destino de rede fora da regra: \"{destinoNormalizado}\". Só endereço da rede da " +
                  "loja (10.x, 172.16 a 172.31, 192.168.x, 169.254.x, 127.x) ou nome terminado em " +
                  ".local, com porta de 1 a 65535.",
            _ => $"Tipo de destino desconhecido: \"{tipo}\".",
        };
    }

    /// <summary>
    /// NumberStyles.None refuses signs, spaces and group separators, so "+80" and " 80" fail and
    /// only plain digits within the range pass.
    /// </summary>
    private static bool TentarLerInteiro(string texto, int minimo, int maximo, out int valor) =>
        int.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out valor)
        && valor >= minimo
        && valor <= maximo;

    [GeneratedRegex(@"^COM([1-9][0-9]{0,2})$", RegexOptions.CultureInvariant)]
    private static partial Regex NomeDePortaCom();

    [GeneratedRegex(@"^(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})$", RegexOptions.CultureInvariant)]
    private static partial Regex Ipv4Decimal();

    [GeneratedRegex(@"^[0-9.]+$", RegexOptions.CultureInvariant)]
    private static partial Regex SoDigitosEPontos();

    [GeneratedRegex(@"^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$", RegexOptions.CultureInvariant)]
    private static partial Regex NomeDns();
}
