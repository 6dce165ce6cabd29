/*
 * Immutable positional records hold a terminal's configuration with its printers and scales, a
 * batch of scale reading requests, and the outcome of one reading. The outcome record is built
 * through its two factories, so each instance carries either a weight or an error code with a
 * message.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElveLia.Terminal.Nucleo.Contratos.Servidor
{
    public sealed record ConfiguracaoDoAgente(
        string AparelhoId,
        string Identificador,
        string Loja,
        IReadOnlyList<ImpressoraDoTerminal> Impressoras,
        IReadOnlyList<BalancaDoTerminal> Balancas);

    public sealed record ImpressoraDoTerminal(
        string ImpressoraId,
        string Nome,
        int? LarguraMm,
        string DestinoTipo,
        string Destino,
        string Perfil);

    public sealed record BalancaDoTerminal(
        string Id,
        string Nome,
        string Porta,
        string Protocolo,
        int? Velocidade);

    public sealed record PedidosDeLeituraDaBalanca(IReadOnlyList<PedidoDeLeituraDaBalanca> Itens);

    public sealed record PedidoDeLeituraDaBalanca(
        string Id,
        string BalancaId,
        string Porta,
        string Protocolo,
        int? Velocidade);

    /// <summary>
    /// With System.Text.Json, null properties are left out when writing, so a weight result
    /// serializes only Kg and a failure only Codigo and Mensagem.
    /// </summary>
    public sealed record ResultadoDaLeituraRemota(
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Kg,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Codigo,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Mensagem)
    {
        /// <summary>
        /// Codigo and Mensagem stay null, so Kg is the only field written.
        /// </summary>
        public static ResultadoDaLeituraRemota Peso(string kg) => new(kg, null, null);

        /// <summary>
        /// Kg stays null, so no weight appears alongside the error.
        /// </summary>
        public static ResultadoDaLeituraRemota Falha(string codigo, string mensagem)
            => new(null, codigo, mensagem);
    }
}
