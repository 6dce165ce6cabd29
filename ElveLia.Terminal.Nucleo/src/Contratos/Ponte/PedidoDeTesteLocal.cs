/*
 * Immutable record of destination type, destination, profile and an optional width.
 */
namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

public sealed record PedidoDeTesteLocal(
    string DestinoTipo,
    string Destino,
    string Perfil,
    int? LarguraMm);
