/*
 * Record of token, API and identifier whose printed text leaves out the token.
 */
namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

public sealed record PedidoDeVinculo(string Token, string Api, string Identificador)
{
    public override string ToString() => $"PedidoDeVinculo {{ Api = {Api}, Identificador = {Identificador} }}";
}
