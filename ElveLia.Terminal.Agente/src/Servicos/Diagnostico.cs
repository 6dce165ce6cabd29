using System.Text.Json;
using ElveLia.Terminal.Nucleo.Balanca;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Agente.Servicos;

/// <summary>
/// <c>diagnostico perifericos|impressora|balanca [opcoes]</c>: o mesmo pedido que a janela faz pelo
/// pipe, atendido aqui mesmo e impresso em JSON.
/// </summary>
public static class Diagnostico
{
    /// <summary>As opções de cada forma e o campo do pedido que cada uma preenche (os números ficam números).</summary>
    private static readonly Dictionary<string, (string Tipo, Dictionary<string, string> Opcoes, Dictionary<string, object> Padroes)> Formas = new()
    {
        ["perifericos"] = (TiposDaPonte.PerifericosListar, new(), new()),
        ["impressora"] = (TiposDaPonte.ImpressoraTestarLocal,
            new() { ["--tipo"] = "destino_tipo", ["--destino"] = "destino", ["--perfil"] = "perfil", ["--largura"] = "largura_mm" },
            new() { ["perfil"] = PerfisDeImpressora.EscPos }),
        ["balanca"] = (TiposDaPonte.BalancaLer,
            new() { ["--porta"] = "porta", ["--protocolo"] = "protocolo", ["--velocidade"] = "velocidade" },
            new() { ["protocolo"] = ProtocoloToledoPrt5.NomeDoProtocolo }),
    };

    /// <summary>O pedido da forma pedida; forma ou opção desconhecida lança <see cref="ArgumentException"/>.</summary>
    public static PedidoDaPonte Pedido(string[] args)
    {
        if (args.Length == 0 || !Formas.TryGetValue(args[0], out var forma))
            throw new ArgumentException("Diagnostico desconhecido: " + (args.Length == 0 ? "(nenhum)" : args[0]));

        var dados = new Dictionary<string, object>(forma.Padroes);
        for (var i = 1; i < args.Length; i += 2)
        {
            if (!forma.Opcoes.TryGetValue(args[i], out var campo))
                throw new ArgumentException("Opcao desconhecida: " + args[i]);
            if (i + 1 >= args.Length)
                throw new ArgumentException("Faltou o valor de " + args[i] + ".");
            dados[campo] = int.TryParse(args[i + 1], out var numero) && campo is "largura_mm" or "velocidade" ? numero : args[i + 1];
        }
        return new PedidoDaPonte("diagnostico", forma.Tipo, JsonSerializer.SerializeToElement(dados, OpcoesJson.Padrao));
    }

    /// <summary>Atende e imprime: 0 com a resposta em JSON; 1 com o código e a mensagem do erro.</summary>
    public static async Task<int> ExecutarAsync(PedidoDaPonte pedido, AtendenteDaPonte atendente, TextWriter saida, TextWriter erro, CancellationToken ct)
    {
        var resposta = await atendente.AtenderAsync(Envelope.Serializar(pedido), ct).ConfigureAwait(false);
        if (!resposta.Ok)
        {
            await erro.WriteLineAsync($"{resposta.Erro?.Codigo}: {resposta.Erro?.Mensagem}").ConfigureAwait(false);
            return 1;
        }
        await saida.WriteLineAsync(JsonSerializer.Serialize(resposta.Dados, new JsonSerializerOptions(OpcoesJson.Padrao) { WriteIndented = true })).ConfigureAwait(false);
        return 0;
    }
}
