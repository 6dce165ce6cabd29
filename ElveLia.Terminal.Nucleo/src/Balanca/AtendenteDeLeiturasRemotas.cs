using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;
using ElveLia.Terminal.Nucleo.Contratos.Servidor;
using ElveLia.Terminal.Nucleo.Fila;

namespace ElveLia.Terminal.Nucleo.Balanca;

// Long-poll (esperar) no comando remoto de leitura de peso. Uma volta espera até o Servidor
// devolver os pedidos de leitura do terminal, presa no máximo pela espera do long-poll. Para cada
// pedido lê a porta serial, monta o resultado (kg fixo 3 casas ou o código do desvio já traduzido)
// e o envia como resposta; o Servidor entrega a quem pediu o peso.
//
// As leituras rodam em série, cada uma com seu próprio timeout na porta.
//
// Com o terminal desvinculado, o atendente dorme em vez de gravar aviso a cada pulso. Nunca
// lança.
public sealed class AtendenteDeLeiturasRemotas
{
    private readonly IServidorDoAgente _servidor;
    private readonly ILeitorDeBalanca _leitor;
    private readonly IVinculoAtual _vinculo;
    private readonly IRegistro _registro;
    private readonly OpcoesDasLeiturasRemotas _opcoes;

    /// <summary>
    /// Counts consecutive "server unreachable" turns and indexes the ServidorFora ladder. Only a
    /// successful poll or a missing binding resets it to 0; a refused credential or another refusal
    /// leaves it as it was.
    /// </summary>
    private int _quedasSeguidas;

    public AtendenteDeLeiturasRemotas(
        IServidorDoAgente servidor,
        ILeitorDeBalanca leitor,
        IVinculoAtual vinculo,
        IRegistro registro,
        OpcoesDasLeiturasRemotas opcoes)
    {
        _servidor = servidor;
        _leitor = leitor;
        _vinculo = vinculo;
        _registro = registro;
        _opcoes = opcoes;
    }

    // Faz uma volta: espera pedidos de leitura (a espera na sala é do próprio servidor), lê cada porta
    // e responde. Devolve quanto esperar antes da próxima volta (Zero quando pontuou a volta).
    public async Task<TimeSpan> AtenderUmaVezAsync(CancellationToken ct)
    {
        try
        {
            if (!_vinculo.Vinculado)
            {
                // Sem registro vigente (ainda não vinculado, ou revogado): dorme e tenta de novo
                // na próxima volta.
                _quedasSeguidas = 0;
                return _opcoes.SemVinculo;
            }

            // This wait can block for up to EsperaDoLongPoll (25 s by default). The turn loop
            // therefore depends on the server to bound it, and on ct to end it.
            var resposta = await _servidor.EsperarPedidosDeLeituraAsync(_opcoes.EsperaDoLongPoll, ct)
                .ConfigureAwait(false);

            switch (resposta.Desfecho)
            {
                case DesfechoDoServidor.Sucesso:
                    _quedasSeguidas = 0;
                    // A null body counts as an empty batch. The turn still returns Zero, so the
                    // next long-poll starts right away.
                    await AtenderItensAsync(
                        resposta.Corpo?.Itens ?? Array.Empty<PedidoDeLeituraDaBalanca>(),
                        ct).ConfigureAwait(false);
                    return TimeSpan.Zero;

                case DesfechoDoServidor.CredencialRecusada:
                case DesfechoDoServidor.TerminalRevogado:
                    return _opcoes.CredencialRecusada;

                case DesfechoDoServidor.Fora:
                    return ProximaEsperaDeQueda();

                default:
                    return _opcoes.ServidorRecusou;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return TimeSpan.Zero;
        }
        catch (Exception e)
        {
            _registro.Falhar("Falha inesperada ao atender os pedidos de leitura remota da balanca.", e);
            return _opcoes.ServidorRecusou;
        }
    }

    private async Task AtenderItensAsync(
        IReadOnlyList<PedidoDeLeituraDaBalanca> itens, CancellationToken ct)
    {
        foreach (var item in itens)
        {
            // A reply cannot be sent without an id, so the item is skipped rather than read.
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                _registro.Avisar("O servidor devolveu um pedido de leitura da balanca sem id; ignorado.");
                continue;
            }

            try
            {
                var resultado = await LerAsync(item, ct).ConfigureAwait(false);
                await ResponderAsync(item.Id, resultado, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e)
            {
                _registro.Falhar($"Falha ao atender o pedido de leitura {item.Id} da balanca.", e);
            }
        }
    }

    private async Task<ResultadoDaLeituraRemota> LerAsync(
        PedidoDeLeituraDaBalanca item, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(item.Porta))
        {
            return Falha(
                CodigosDeErro.DadosInvalidos,
                "A balança está cadastrada sem porta no computador onde ela está ligada. "
                + "Corrija o cadastro do terminal.");
        }

        var protocolo = ProtocolosDeBalanca.Obter(item.Protocolo);
        if (protocolo is null)
        {
            return Falha(
                CodigosDeErro.ProtocoloDesconhecido,
                $"O ElveLia Terminal onde a balança está ligada não conhece o protocolo "
                + $"\"{item.Protocolo}\". Atualize o ElveLia Terminal naquele computador.");
        }

        var velocidade = item.Velocidade ?? protocolo.VelocidadePadrao;
        // Zero, negative or absurd baud rates become a DADOS_INVALIDOS reply to the requester
        // instead of an exception from the serial port.
        if (velocidade is <= 0 or > 1_000_000)
        {
            return Falha(CodigosDeErro.DadosInvalidos, $"Velocidade da porta inválida: {velocidade}.");
        }

        var consulta = await _leitor.LerAsync(item.Porta, protocolo, velocidade, ct)
            .ConfigureAwait(false);
        return consulta.Leitura is { } leitura
            ? ResultadoDaLeituraRemota.Peso(leitura.Kg)
            : Falha(consulta.Codigo ?? CodigosDeErro.ErroInterno, consulta.Mensagem ?? "A balança não respondeu.");
    }

    private async Task ResponderAsync(
        string pedidoId, ResultadoDaLeituraRemota resultado, CancellationToken ct)
    {
        var resposta = await _servidor.EnviarResultadoDaLeituraAsync(pedidoId, resultado, ct)
            .ConfigureAwait(false);

        switch (resposta.Desfecho)
        {
            case DesfechoDoServidor.Sucesso:
                return;

            // Conflict means the request was already answered or has expired. This is expected, so
            // it is logged as information rather than as a warning.
            case DesfechoDoServidor.Conflito:
                _registro.Informar(
                    $"O pedido de leitura {pedidoId} já tinha sido respondido ou passou do prazo; descartado.");
                return;

            default:
                _registro.Avisar(
                    $"O servidor não recebeu o resultado da leitura {pedidoId} "
                    + $"({Descrever(resposta.Status, resposta.Detalhe)}); "
                    + "quem pediu o peso vai ver o pedido expirar.");
                return;
        }
    }

    private TimeSpan ProximaEsperaDeQueda()
    {
        // The index is clamped to the last step, so once the ladder runs out the wait stays on its
        // final value. With the defaults the waits go 1, 2, 5, 10, 30, 30... seconds. The list
        // must not be empty, or Count - 1 is -1 and the indexer throws.
        var espera = _opcoes.ServidorFora[Math.Min(_quedasSeguidas, _opcoes.ServidorFora.Count - 1)];
        // The counter stops at Count, so it cannot grow without limit during a long outage.
        if (_quedasSeguidas < _opcoes.ServidorFora.Count)
        {
            _quedasSeguidas++;
        }

        return espera;
    }

    private static ResultadoDaLeituraRemota Falha(string codigo, string mensagem) =>
        ResultadoDaLeituraRemota.Falha(codigo, Truncar(mensagem));

    /// <summary>
    /// Keeps messages to at most 300 characters. For example, a 450-character message becomes its
    /// first 297 characters plus "...", which is exactly 300.
    /// </summary>
    private static string Truncar(string mensagem) =>
        mensagem.Length <= 300 ? mensagem : mensagem[..297] + "...";

    /// <summary>
    /// Example: status 503 with detail "timeout" gives "HTTP 503 timeout". No status and no detail
    /// gives "sem resposta".
    /// </summary>
    private static string Descrever(int? status, string? detalhe) =>
        status is { } http
            ? $"HTTP {http}{(detalhe is null ? string.Empty : " " + detalhe)}"
            : detalhe ?? "sem resposta";
}
