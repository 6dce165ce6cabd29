/*
 * Turns each line sent by the PC's terminal into a bridge response. AtenderAsync parses the line
 * and returns the parser's refusal when no request comes out. Otherwise it dispatches on the
 * request type to a handler, which checks the request's data and calls one of the injected
 * services: queue processor, announcer, print destinations or serial scale reader. Every handled
 * request is answered with an envelope that carries its Id, either Sucesso or Falha with a
 * CodigosDeErro code. Exceptions from any handler are caught in one place, and a restart request
 * is answered before the process exits.
 */
using Microsoft.Extensions.Logging;
using ElveLia.Terminal.Agente.Configuracao;
using ElveLia.Terminal.Nucleo.Balanca;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;
using ElveLia.Terminal.Nucleo.Contratos.Servidor;
using ElveLia.Terminal.Nucleo.Fila;
using ElveLia.Terminal.Nucleo.Impressao;
using ElveLia.Terminal.Agente.Adaptadores.Balanca;
using ElveLia.Terminal.Agente.Adaptadores.Windows;

namespace ElveLia.Terminal.Agente.Servicos;

/// <summary>
/// Atender os pedidos do ElveLia.Terminal do PC. O ElveLia.Terminal manda um pedido por
/// linha e espera um envelope da mesma categoria. Tudo que mexe com este PC
/// - vincular, estado, recarregar, listar as impressoras daqui - passa por
/// aqui, e cada pedido volta com seu mesmo Id.
/// Pedido desconhecido: o ElveLia.Terminal que soube a mais. Avisa e fica de pé, porque
/// derrubar o agente aqui cortaria a impressão justamente de quem precisa
/// da versão nova.
/// </summary>
public sealed class AtendenteDaPonte
{
    /// <summary>Limites da largura da bobina, com folga em volta de 58 e 80 milímetros.</summary>
    public const int LarguraMinimaMm = 40;
    public const int LarguraMaximaMm = 120;

    /// <summary>
    /// Código de saída do reinício pedido pelo ElveLia.Terminal.
    /// Não é 0 (parada normal): o Windows volta a ligar o serviço pela
    /// recuperação configurada nele.
    /// </summary>
    public const int CodigoDeSaidaDoReinicio = 3;

    /// <summary>
    /// Serves both the state query and the immediate reload.
    /// </summary>
    private readonly ProcessadorDaFila processador;
    private readonly AnuncianteDoAgente anunciante;
    private readonly DestinosDeImpressao destinos;
    private readonly LeitorSerialDeBalanca balanca;
    private readonly OpcoesDoAgente opcoes;
    private readonly ILogger<AtendenteDaPonte> log;

    public AtendenteDaPonte(
        ProcessadorDaFila processador,
        AnuncianteDoAgente anunciante,
        DestinosDeImpressao destinos,
        LeitorSerialDeBalanca balanca,
        OpcoesDoAgente opcoes,
        ILogger<AtendenteDaPonte> log)
    {
        this.processador = processador;
        this.anunciante = anunciante;
        this.destinos = destinos;
        this.balanca = balanca;
        this.opcoes = opcoes;
        this.log = log;
    }

    /// <summary>O que este PC tem: impressoras do Spooler e portas seriais.</summary>
    public static Perifericos ListarPerifericos()
    {
        // Uses no instance state, so it is static and needs no constructed attendant.
        var impressoras = SpoolerDoWindows.ListarImpressoras();
        var portas = PortasSeriais.Listar();

        return new Perifericos(impressoras, portas);
    }

    /// <summary>
    /// Traduz o motivo da falha do envio no código que volta no envelope.
    /// </summary>
    public static string CodigoDoEnvio(MotivoDoEnvio motivo)
    {
        // Only three reasons have their own codes; any other MotivoDoEnvio value is reported as
        // ImpressoraFalhou.
        return motivo switch
        {
            MotivoDoEnvio.DestinoInexistente => CodigosDeErro.DestinoInexistente,
            MotivoDoEnvio.TempoEsgotado => CodigosDeErro.TempoEsgotado,
            MotivoDoEnvio.DadosInvalidos => CodigosDeErro.DadosInvalidos,
            _ => CodigosDeErro.ImpressoraFalhou,
        };
    }

    public async Task<RespostaDaPonte> AtenderAsync(string linha, CancellationToken ct)
    {
        // Envelope.Ler yields either a request or a refusal. When Pedido is null the refusal is
        // returned as is, because there is no request Id to echo.
        var lido = Envelope.Ler(linha);
        var pedido = lido.Pedido;
        if (pedido is null) return lido.Recusa!;

        try
        {
            // Each handler is awaited inside the try, so its exceptions reach the catches below.
            // An unknown type produces a TipoDesconhecido failure instead of throwing.
            return pedido.Tipo switch
            {
                TiposDaPonte.AgenteEstado => Envelope.Sucesso(
                    pedido.Id,
                    processador.ObterEstado()),

                TiposDaPonte.AgenteVincular => await VincularAsync(pedido, ct).ConfigureAwait(false),

                TiposDaPonte.AgenteRecarregar => await RecarregarAsync(pedido, ct).ConfigureAwait(false),

                TiposDaPonte.AgenteReiniciar => Reiniciar(pedido),

                TiposDaPonte.AgenteConferirApi => ConferenciaDaApi.Atender(pedido, opcoes.ApiPermitidas),

                TiposDaPonte.PerifericosListar => Envelope.Sucesso(
                    pedido.Id,
                    ListarPerifericos()),

                TiposDaPonte.ImpressoraTestarLocal => await TestarLocalAsync(pedido, ct).ConfigureAwait(false),

                TiposDaPonte.BalancaLer => await LerBalancaAsync(pedido, ct).ConfigureAwait(false),

                _ => Envelope.Falha(pedido.Id, CodigosDeErro.TipoDesconhecido,
                    $"Este ElveLia Terminal não conhece o pedido \"{pedido.Tipo}\". Atualize o ElveLia Terminal."),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The when filter limits this to cancellation of the caller's token. An
            // OperationCanceledException from any other source falls to the generic catch and is
            // logged as ErroInterno.
            return Envelope.Falha(pedido.Id, CodigosDeErro.TempoEsgotado, "O agente não terminou a tempo.");
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Falha ao atender {Tipo}.", pedido.Tipo);

            return Envelope.Falha(pedido.Id, CodigosDeErro.ErroInterno,
                "O agente falhou ao atender o pedido. Veja o log do serviço ElveLiaTerminalAgente.");
        }
    }

    private async Task<RespostaDaPonte> VincularAsync(PedidoDaPonte pedido, CancellationToken ct)
    {
        // A false result here means the vínculo data is missing or could not be read.
        if (!Envelope.TentarLerDados<PedidoDeVinculo>(pedido, out var dados))
        {
            return DadosInvalidos(pedido, "O pedido de vínculo veio sem token, api ou identificador.");
        }

        // The announcer does the binding. On failure its code and message are passed through
        // unchanged.
        var resultado = await anunciante.VincularAsync(dados, ct).ConfigureAwait(false);

        return resultado.Vinculado
            ? Envelope.Sucesso(pedido.Id, new RespostaDeVinculo(true))
            : Envelope.Falha(pedido.Id, resultado.Codigo, resultado.Mensagem);
    }

    private async Task<RespostaDaPonte> RecarregarAsync(PedidoDaPonte pedido, CancellationToken ct)
    {
        // The reload is attempted first, and its result reports whether the agent is bound. Not
        // being bound is answered as DadosInvalidos, not as a server error.
        var resultado = await processador.RecarregarAgoraAsync(ct).ConfigureAwait(false);

        if (!resultado.Vinculado)
        {
            return DadosInvalidos(pedido, "O agente ainda não foi vinculado a este terminal.");
        }

        // Revoked terminal and refused credential both become ServidorRecusou, with different
        // advice, and only the credential message includes the HTTP status. Any other outcome is
        // reported as ServidorFora.
        return resultado.Desfecho switch
        {
            DesfechoDoServidor.Sucesso =>
                Envelope.Sucesso(pedido.Id, new RespostaDeRecarga(resultado.Impressoras, resultado.Balancas)),

            DesfechoDoServidor.TerminalRevogado =>
                Envelope.Falha(pedido.Id, CodigosDeErro.ServidorRecusou,
                    "O servidor diz que este terminal foi revogado. Ative o terminal e vincule o agente de novo."),

            DesfechoDoServidor.CredencialRecusada =>
                Envelope.Falha(pedido.Id, CodigosDeErro.ServidorRecusou,
                    $"O servidor recusou a credencial do agente (HTTP {resultado.Status}). Vincule o agente de novo."),

            _ =>
                Envelope.Falha(pedido.Id, CodigosDeErro.ServidorFora,
                    "O agente não conseguiu falar com o servidor. Confira a internet e tente de novo."),
        };
    }

    /// <summary>
    /// Pede o reinício do agente. A resposta sai antes: o processo só termina
    /// depois de 500 milissegundos, tempo para o envelope chegar a quem pediu.
    /// </summary>
    private RespostaDaPonte Reiniciar(PedidoDaPonte pedido)
    {
        log.LogWarning("Reinicio do agente pedido pelo Terminal: o processo sai com erro, e o Windows o religa.");

        // The task is discarded, and the success envelope below is returned at once.
        // Environment.Exit ends the whole process with CodigoDeSaidaDoReinicio, whatever other
        // requests are still running.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
            Environment.Exit(CodigoDeSaidaDoReinicio);
        });

        return Envelope.Sucesso(pedido.Id, new RespostaDeReinicio(true));
    }

    private async Task<RespostaDaPonte> TestarLocalAsync(PedidoDaPonte pedido, CancellationToken ct)
    {
        // Because of short-circuit order, the destination type and blank-destination checks only
        // run once the data has been read.
        if (!Envelope.TentarLerDados<PedidoDeTesteLocal>(pedido, out var teste)
            || !TiposDeDestino.EhConhecido(teste.DestinoTipo)
            || string.IsNullOrWhiteSpace(teste.Destino))
        {
            return DadosInvalidos(pedido, "Informe o tipo (WINDOWS, SERIAL ou REDE) e o destino da impressora.");
        }

        // The profile must be either a known receipt profile (Obter non-null) or a page profile
        // (EhPagina). If it is neither, it is rejected. The page path is chosen below whenever
        // EhPagina is true.
        var perfil = PerfisDeImpressora.Obter(teste.Perfil);
        var ePagina = PerfisDeImpressora.EhPagina(teste.Perfil);

        if (perfil is null && !ePagina)
        {
            return DadosInvalidos(pedido, $"Perfil de impressora desconhecido: \"{teste.Perfil}\".");
        }

        // A missing width defaults to 80. The bounds are inclusive: 40, 58 and 120 pass, while 39
        // and 121 are rejected.
        var largura = teste.LarguraMm ?? 80;
        if (largura < LarguraMinimaMm || largura > LarguraMaximaMm)
        {
            return DadosInvalidos(pedido, $"Largura da bobina fora de {LarguraMinimaMm} a {LarguraMaximaMm} mm.");
        }

        // Trimming comes after the blank check, so the trimmed destination is not empty.
        var destino = teste.Destino.Trim();

        ResultadoDoEnvio resultado;
        if (ePagina)
        {
            // A page profile builds one diagnostic page and prints it through ImprimirPaginaAsync.
            // Other profiles render pages with the profile and send them through EnviarAsync.
            var pagina = PaginaDeDiagnostico.MontarParaPagina(
                teste.DestinoTipo,
                destino,
                largura,
                DateTimeOffset.Now);

            resultado = await destinos
                .ImprimirPaginaAsync(teste.DestinoTipo, destino, pagina, ct)
                .ConfigureAwait(false);
        }
        else
        {
            // perfil is non-null here, because the earlier check rejected a null profile whenever
            // the profile is not a page.
            var paginas = PaginaDeDiagnostico.Renderizar(
                teste.DestinoTipo,
                destino,
                perfil!,
                largura,
                DateTimeOffset.Now);

            resultado = await destinos
                .EnviarAsync(teste.DestinoTipo, destino, paginas, ct)
                .ConfigureAwait(false);
        }

        // The tracking handle, when present, is disposed right away whether or not printing
        // succeeded. The test does not follow the job any further.
        resultado.Acompanhamento?.Dispose();

        // A failure maps its reason through CodigoDoEnvio, and a null message falls back to a
        // generic text.
        return resultado.Impresso
            ? Envelope.Sucesso(pedido.Id, new RespostaDeTesteLocal(true))
            : Envelope.Falha(
                pedido.Id,
                CodigoDoEnvio(resultado.Motivo),
                resultado.Mensagem ?? "A impressora não confirmou a impressão.");
    }

    private async Task<RespostaDaPonte> LerBalancaAsync(PedidoDaPonte pedido, CancellationToken ct)
    {
        // A port is required. The protocol is checked separately below.
        if (!Envelope.TentarLerDados<PedidoDeLeituraDaBalanca>(pedido, out var dados)
            || string.IsNullOrWhiteSpace(dados.Porta))
        {
            return DadosInvalidos(pedido, "Informe a porta da balança.");
        }

        // An unknown protocol gets its own code, ProtocoloDesconhecido, instead of DadosInvalidos.
        var protocolo = ProtocolosDeBalanca.Obter(dados.Protocolo);
        if (protocolo is null)
        {
            return Envelope.Falha(
                pedido.Id,
                CodigosDeErro.ProtocoloDesconhecido,
                $"Este ElveLia Terminal não conhece o protocolo \"{dados.Protocolo}\". Atualize o ElveLia Terminal.");
        }

        // Without a given speed, the protocol's default is used. Zero, negative values and
        // anything above 1,000,000 are rejected, while 9600 passes.
        var velocidade = dados.Velocidade ?? protocolo.VelocidadePadrao;
        if (velocidade <= 0 || velocidade > 1_000_000)
        {
            return DadosInvalidos(pedido, $"Velocidade da porta inválida: {velocidade}.");
        }

        var resultado = await balanca.LerAsync(dados.Porta, protocolo, velocidade, ct)
            .ConfigureAwait(false);

        // A reading is always reported with SituacaoEstavel and its Kg. Without a reading, the
        // reader's code and message are passed through.
        return resultado.Leitura is { } leitura
            ? Envelope.Sucesso(pedido.Id, new RespostaDeLeituraDaBalanca(LeituraDaBalanca.SituacaoEstavel, leitura.Kg))
            : Envelope.Falha(pedido.Id, resultado.Codigo, resultado.Mensagem);
    }

    /// <summary>
    /// Shared by the handlers for every DadosInvalidos answer, so the code stays the same and only
    /// the message varies.
    /// </summary>
    private static RespostaDaPonte DadosInvalidos(PedidoDaPonte pedido, string mensagem)
    {
        return Envelope.Falha(pedido.Id, CodigosDeErro.DadosInvalidos, mensagem);
    }
}
