/*
 * Asks the scale for its weight over a serial channel until the reading settles or a failure is
 * classified. ConsultarAsync calls LerUmQuadro once per round. LerUmQuadro clears the input, sends
 * the protocol's request, and collects bytes until the protocol parses a frame or one second
 * passes. A stable reading succeeds at once, and negative or overload fail at once. Any other
 * reading waits 250 ms and retries until two seconds from the start have passed. All times and
 * pauses go through the injected IRelogio.
 */
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;

namespace ElveLia.Terminal.Nucleo.Balanca;

// O que uma consulta completa entrega de volta: a leitura estabilizada ou o código de por que a
// pesagem automática parou aqui.
public sealed record ResultadoDaConsulta(
    LeituraDaBalanca? Leitura,
    string? Codigo,
    string? Mensagem)
{
    public static ResultadoDaConsulta Sucesso(LeituraDaBalanca leitura) => new(leitura, null, null);

    public static ResultadoDaConsulta Falha(string codigo, string mensagem) => new(null, codigo, mensagem);
}

// Pergunta o peso à balança até ele estabilizar: cada volta espera a resposta (até 1 s) e, quando
// ainda não deu para estabilizar, mais um intervalo fixo entre voltas, até passar a janela de
// estabilização.
public sealed class ConsultaDaBalanca
{
    public static readonly TimeSpan EsperaPorResposta = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan IntervaloEntreLeituras = TimeSpan.FromMilliseconds(250);
    public static readonly TimeSpan JanelaDeEstabilizacao = TimeSpan.FromSeconds(2);

    private const int TamanhoDoBuffer = 64;

    private readonly IRelogio _relogio;

    public ConsultaDaBalanca(IRelogio relogio)
    {
        _relogio = relogio;
    }

    public async Task<ResultadoDaConsulta> ConsultarAsync(
        IProtocoloDeBalanca protocolo,
        ICanalDaBalanca canal,
        CancellationToken ct)
    {
        var inicio = _relogio.Agora;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var (quadro, lidos) = LerUmQuadro(protocolo, canal);
            if (quadro.Estado == EstadoDoQuadro.Incompleto)
            {
                // No bytes at all means the scale stayed silent. Some bytes that never formed a
                // frame within the second count as an invalid response instead.
                return lidos == 0
                    ? ResultadoDaConsulta.Falha(
                        CodigosDeErro.BalancaSemResposta,
                        "A balança não respondeu em 1 s. Espere o prato parar e confira se ela está zerada — "
                        + "balançando ou abaixo de zero ela fica muda. Se continuar, confira o cabo, o protocolo "
                        + "PRT5 e a velocidade (C-15).")
                    : RespostaInvalida();
            }

            if (quadro.Estado == EstadoDoQuadro.Invalido || quadro.Leitura is not { } leitura)
                return RespostaInvalida();

            switch (leitura.Situacao)
            {
                case SituacaoDaBalanca.Estavel:
                    return ResultadoDaConsulta.Sucesso(leitura);

                case SituacaoDaBalanca.Negativo:
                    return ResultadoDaConsulta.Falha(
                        CodigosDeErro.BalancaNegativo,
                        "A balança está abaixo de zero. Tire o peso e zere a balança.");

                case SituacaoDaBalanca.Sobrecarga:
                    return ResultadoDaConsulta.Falha(
                        CodigosDeErro.BalancaSobrecarga,
                        "O peso está acima da capacidade da balança.");
            }

            // The window is checked only after a reading that is neither stable nor an error. A
            // read that starts just before two seconds still runs to completion. A stable reading
            // arriving then succeeds, so a whole consultation can last somewhat more than two
            // seconds.
            if (_relogio.Agora - inicio >= JanelaDeEstabilizacao)
            {
                return ResultadoDaConsulta.Falha(
                    CodigosDeErro.BalancaInstavel,
                    "O peso não estabilizou. Espere o prato parar e leia de novo.");
            }

            await _relogio.EsperarAsync(IntervaloEntreLeituras, ct).ConfigureAwait(false);
        }
    }

    private (QuadroDaBalanca Quadro, int Lidos) LerUmQuadro(IProtocoloDeBalanca protocolo, ICanalDaBalanca canal)
    {
        // Leftover bytes from earlier replies would otherwise be parsed together with the new
        // answer.
        canal.DescartarEntrada();
        canal.Escrever(protocolo.Pedido);

        var buffer = new byte[TamanhoDoBuffer];
        var lidos = 0;
        // The deadline is fixed once per request. Each Ler gets only the time that remains, so
        // several partial reads together still stop at one second.
        var limite = _relogio.Agora + EsperaPorResposta;
        while (lidos < buffer.Length)
        {
            var espera = limite - _relogio.Agora;
            if (espera <= TimeSpan.Zero)
                break;

            // A non-positive count means the channel delivered nothing in the remaining time, and
            // the frame ends as it stands.
            var recebidos = canal.Ler(buffer.AsSpan(lidos), espera);
            if (recebidos <= 0)
                break;

            lidos += recebidos;
            // The whole accumulated prefix is reparsed from offset zero after every chunk. For
            // example, 10 bytes followed by 8 bytes are interpreted first as 10, then as 18.
            var quadro = protocolo.Interpretar(buffer.AsSpan(0, lidos));
            if (quadro.Estado != EstadoDoQuadro.Incompleto)
                return (quadro, lidos);
        }

        // Nada recebido é a balança muda. Encher o buffer sem quadro completo é lixo na entrada.
        return (lidos >= buffer.Length ? QuadroDaBalanca.Invalido : QuadroDaBalanca.Incompleto, lidos);
    }

    private static ResultadoDaConsulta RespostaInvalida() =>
        ResultadoDaConsulta.Falha(
            CodigosDeErro.BalancaRespostaInvalida,
            "A balança respondeu algo fora do protocolo PRT5. Confira a velocidade da porta.");
}
