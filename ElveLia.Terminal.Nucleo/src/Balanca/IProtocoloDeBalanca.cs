/*
 * Scale protocol contract: its name, default speed, request bytes and parsing of received bytes.
 */
namespace ElveLia.Terminal.Nucleo.Balanca;

public interface IProtocoloDeBalanca
{
    string Nome { get; }

    int VelocidadePadrao { get; }

    ReadOnlySpan<byte> Pedido { get; }

    QuadroDaBalanca Interpretar(ReadOnlySpan<byte> recebido);
}
