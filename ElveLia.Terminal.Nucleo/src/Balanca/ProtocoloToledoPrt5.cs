/*
 * Singleton protocol that supplies a one-byte read request and turns received bytes into a frame.
 * Interpretar searches from the end of the buffer for the newest ETX that has an STX exactly six
 * bytes before it, and parses the five bytes between them. Three bodies made of a single repeated
 * byte mean unstable, negative or overload, each with zero grams. Any other body must be all
 * digits, read as a weight in grams. When no frame is usable, the last ETX and STX positions
 * decide between invalid and incomplete.
 */
namespace ElveLia.Terminal.Nucleo.Balanca;

/// <summary>
/// Protocolo Toledo PRT5 de leitura de balanca.
/// Pedido de leitura: um byte 0x05.
/// Quadro da balanca: STX, cinco bytes de indicacao, ETX.
/// </summary>
public sealed class ProtocoloToledoPrt5 : IProtocoloDeBalanca
{
    public const string NomeDoProtocolo = "TOLEDO_PRT5";
    public const byte Enq = 0x05;
    public const byte Stx = 0x02;
    public const byte Etx = 0x03;
    public const int TamanhoDoCorpo = 5;

    public static ProtocoloToledoPrt5 Instancia { get; } = new();

    private ProtocoloToledoPrt5()
    {
    }

    public string Nome => NomeDoProtocolo;

    public int VelocidadePadrao => 2400;

    public ReadOnlySpan<byte> Pedido =>
    [
        Enq,
    ];

    public QuadroDaBalanca Interpretar(ReadOnlySpan<byte> recebido)
    {
        // fim stops at 6, so fim - 6 is never negative. A frame needs at least seven bytes, and
        // the newest frame wins. A frame whose body is not digits is skipped, and the search goes
        // on to earlier bytes.
        for (var fim = recebido.Length - 1; fim >= TamanhoDoCorpo + 1; fim--)
        {
            if (recebido[fim] != Etx || recebido[fim - TamanhoDoCorpo - 1] != Stx)
            {
                continue;
            }

            var leitura = InterpretarCorpo(recebido.Slice(fim - TamanhoDoCorpo, TamanhoDoCorpo));
            if (leitura is not null)
            {
                return QuadroDaBalanca.Completo(leitura.Value);
            }
        }

        // An ETX after the last STX, or one with no STX at all, closes something unreadable, so
        // the result is Invalido. No ETX, or an STX after the last ETX, is Incompleto, because
        // more bytes may still arrive.
        var inicio = recebido.LastIndexOf(Stx);
        var final = recebido.LastIndexOf(Etx);
        return final > inicio && final >= 0
            ? QuadroDaBalanca.Invalido
            : QuadroDaBalanca.Incompleto;
    }

    private static LeituraDaBalanca? InterpretarCorpo(ReadOnlySpan<byte> corpo)
    {
        // These checks run before the digit parse, so these bodies are never read as numbers.
        if (TodosIguais(corpo, 0x49))
        {
            return new LeituraDaBalanca(SituacaoDaBalanca.Instavel, 0);
        }

        if (TodosIguais(corpo, 0x4E))
        {
            return new LeituraDaBalanca(SituacaoDaBalanca.Negativo, 0);
        }

        if (TodosIguais(corpo, 0x53))
        {
            return new LeituraDaBalanca(SituacaoDaBalanca.Sobrecarga, 0);
        }

        // Bytes 0x30 to 0x39 are decimal digits. For the body 0x30 0x31 0x32 0x33 0x34 the total
        // goes 0, 1, 12, 123, 1234 grams. Five digits reach at most 99999, so int cannot overflow.
        var gramas = 0;
        foreach (var caractere in corpo)
        {
            if (caractere is < 0x30 or > 0x39)
            {
                return null;
            }

            gramas = gramas * 10 + (caractere - 0x30);
        }

        return new LeituraDaBalanca(SituacaoDaBalanca.Estavel, gramas);
    }

    private static bool TodosIguais(ReadOnlySpan<byte> corpo, byte valor)
    {
        foreach (var caractere in corpo)
        {
            if (caractere != valor)
            {
                return false;
            }
        }

        return true;
    }
}
