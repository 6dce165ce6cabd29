/*
 * Runs the agent's print loop against the server: it tracks the link state, keeps the terminal's
 * printers in service, reads each printer's queue, prints the jobs and confirms them.
 * CuidarDoServidorAsync announces the agent, reads the configuration, resends confirmations of
 * removed printers and sends the Windows printer list, one caller at a time through
 * _travaDoServidor. IniciarConsultasDevidas then starts one background ProcessarImpressoraAsync
 * per due printer. Situation, schedules and the printer list sit under _trava, while pending
 * confirmations have their own lock and are written to IArmazemDeConfirmacoes on each change.
 * Server replies all pass through MarcarContato, MarcarFora, RecusarCredencial and Revogar, which
 * decide whether printing goes on.
 */
using System.Globalization;

using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Servidor;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
///   O coração do agente: guarda o estado do vínculo com o servidor, lê a fila de cada impressora do
///   terminal e imprime trabalho por trabalho, na ordem que o servidor entregou.
///
///   Trabalha em ciclos, feitos por <see cref="CuidarDoServidorAsync"/> e
///   <see cref="IniciarConsultasDevidas"/>:
///   anúncio → configuração → fila de cada impressora com consulta vencida → imprime → confirma o que saiu.
///
///   Confirmação que o servidor não ouviu fica guardada e é reenviada antes de ler a fila de novo.
///   Credencial recusada, terminal revogado ou agente sem vínculo param a impressão até a situação mudar.
/// </summary>
public sealed class ProcessadorDaFila
{
    private readonly IServidorDoAgente _servidor;
    private readonly DestinosDeImpressao _destinos;
    private readonly IVinculoAtual _vinculo;
    private readonly IRelogio _relogio;
    private readonly IRegistro _registro;
    private readonly OpcoesDoProcessador _opcoes;
    private readonly IArmazemDeConfirmacoes _armazemDeConfirmacoes;
    /// <summary>
    /// Stays null when no Windows printer source is given, which makes CuidarDaMaquinaAsync return
    /// at once.
    /// </summary>
    private readonly IFonteDaMaquina? _maquina;
    /// <summary>
    /// Guards the situation, the schedules, the printer list and most changes to each
    /// ImpressoraEmServico; in this class it is only held in short synchronous sections, never
    /// across an await.
    /// </summary>
    private readonly Lock _trava = new();
    /// <summary>
    /// Async gate so that only one of CuidarDoServidorAsync and RecarregarAgoraAsync talks to the
    /// server about announce and configuration at a time.
    /// </summary>
    private readonly SemaphoreSlim _travaDoServidor = new(1, 1);
    /// <summary>
    /// Printers in service, in the order of the last applied configuration; rebuilt by
    /// AplicarConfiguracao and emptied when the link is lost or changes.
    /// </summary>
    private readonly List<ImpressoraEmServico> _impressoras = [];
    /// <summary>
    /// Separate lock for _confirmacoes, so the per-printer tasks can check and update pending
    /// confirmations without waiting on _trava.
    /// </summary>
    private readonly Lock _travaDasConfirmacoes = new();
    /// <summary>
    /// Pending /impresso confirmations the server did not acknowledge: job id mapped to printer id,
    /// ids compared case-insensitively; every change is written whole to the store.
    /// </summary>
    private readonly Dictionary<string, string> _confirmacoes = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset? _ultimoContato;
    /// <summary>
    /// Link generation last seen; starting at long.MinValue together with the NaoVinculado
    /// situation makes the first bound sync reset state and schedule everything for now.
    /// </summary>
    private long _geracao = long.MinValue;
    private string _situacao = SituacoesDoServidor.NaoVinculado;
    private string? _loja;
    /// <summary>
    /// Number of scales in the last configuration, reported only in RecarregarAgoraAsync results.
    /// </summary>
    private int _balancas;
    private DateTimeOffset _proximoAnuncio;
    private DateTimeOffset _proximaConfiguracao;
    /// <summary>
    /// While the credential is refused, this replaces _proximoAnuncio as the time of the next
    /// announce attempt.
    /// </summary>
    private DateTimeOffset _proximaTentativaDeCredencial;
    /// <summary>
    /// Fingerprint of the last Windows printer snapshot the server accepted or refused; an equal
    /// fingerprint is not sent again.
    /// </summary>
    private string? _maquinaEnviada;
    private DateTimeOffset _proximaMaquina;
    /// <summary>
    /// Last unsuccessful outcome of the machine registration, so each different failure is logged
    /// once; back to null on success.
    /// </summary>
    private DesfechoDoServidor? _ultimaFalhaDaMaquina;

    /// <summary>
    ///   <paramref name="confirmacoes"/> guarda as confirmações do /impresso que o servidor não
    ///   ouviu; padrão é guardá-las só em memória. <paramref name="maquina"/> lê as impressoras que
    ///   o Windows conhece; padrão é não ler nada.
    /// </summary>
    public ProcessadorDaFila(
        IServidorDoAgente servidor,
        DestinosDeImpressao destinos,
        IVinculoAtual vinculo,
        IRelogio relogio,
        IRegistro registro,
        OpcoesDoProcessador opcoes,
        IArmazemDeConfirmacoes? confirmacoes = null,
        IFonteDaMaquina? maquina = null)
    {
        _servidor = servidor;
        _destinos = destinos;
        _vinculo = vinculo;
        _relogio = relogio;
        _registro = registro;
        _opcoes = opcoes;
        // Without a store, pending confirmations live only in memory and are lost when the process
        // ends.
        _armazemDeConfirmacoes = confirmacoes ?? new ConfirmacoesEmMemoria();
        _maquina = maquina;
        // Loads confirmations left from a previous run, capped at MaximoDeConfirmacoesPendentes;
        // TryAdd keeps the first printer for a repeated job id in the case-insensitive map, so
        // duplicates in the store do not throw.
        foreach (ConfirmacaoPendente pendente in _armazemDeConfirmacoes.Carregar().Take(opcoes.MaximoDeConfirmacoesPendentes))
        {
            _confirmacoes.TryAdd(pendente.TrabalhoId, pendente.ImpressoraId);
        }
        if (_confirmacoes.Count > 0)
        {
            // These are resent by ProcessarImpressoraAsync or, for printers no longer configured,
            // by ReenviarConfirmacoesOrfasAsync.
            _registro.Avisar($"{_confirmacoes.Count} confirmacao(oes) de impressao que o servidor nao ouviu antes do reinicio: reenviadas antes de ler a fila.");
        }
    }

    /// <summary>
    ///   Uma batida do ciclo com o servidor: anuncia o agente quando o tempo venceu, lê a configuração
    ///   quando o tempo dela venceu, reenvia confirmações de impressoras que não estão mais na tela e
    ///   manda as impressoras do Windows. Não faz nada com o terminal revogado.
    /// </summary>
    public async Task CuidarDoServidorAsync(CancellationToken ct)
    {
        // Link check comes first and outside the gate: a lost or changed link clears all printers
        // before anything is sent.
        if (!SincronizarVinculo(_relogio.Agora))
        {
            return;
        }
        // Only one server upkeep or manual reload runs at a time; a second caller waits here.
        await _travaDoServidor.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            DateTimeOffset agora = _relogio.Agora;
            string situacaoAntes;
            bool deveAnunciar;
            bool deveLerConfiguracao;
            // Reads the situation and decides under the lock, then releases it before any network
            // call.
            using (_trava.EnterScope())
            {
                situacaoAntes = _situacao;
                // While the credential is refused, retries follow _proximaTentativaDeCredencial,
                // set by RecusarCredencial, rather than the normal announce interval.
                deveAnunciar = situacaoAntes == SituacoesDoServidor.CredencialRecusada
                    ? agora >= _proximaTentativaDeCredencial
                    : agora >= _proximoAnuncio;
            }
            // Revoked: no announce, configuration read or machine upload from this method.
            if (situacaoAntes == SituacoesDoServidor.TerminalRevogado)
            {
                return;
            }
            // Credential refused and the retry time not reached yet: everything is skipped,
            // including the configuration read.
            if (situacaoAntes == SituacoesDoServidor.CredencialRecusada && !deveAnunciar)
            {
                return;
            }
            // AnunciarAsync returns false when the server refused the credential, revoked the
            // terminal, or gave no answer while the credential was already refused, and then the
            // configuration is not read; a plain missing answer returns true, so the configuration
            // is still attempted.
            if (deveAnunciar && !await AnunciarAsync(ct).ConfigureAwait(false))
            {
                return;
            }
            // The clock is read again because the announce took time and, after a credential
            // recovery, moved _proximaConfiguracao to now.
            using (_trava.EnterScope())
            {
                deveLerConfiguracao = _relogio.Agora >= _proximaConfiguracao;
            }
            if (deveLerConfiguracao)
            {
                RespostaDoServidor<ConfiguracaoDoAgente> resposta = await LerConfiguracaoAsync(ct).ConfigureAwait(false);
                if (resposta is { Desfecho: DesfechoDoServidor.Sucesso, Corpo: not null })
                {
                    // Orphans are judged against the printer list, so they are resent only right
                    // after a configuration that was actually applied.
                    await ReenviarConfirmacoesOrfasAsync(ct).ConfigureAwait(false);
                }
            }
            // Runs even when no configuration was due or the read failed; CuidarDaMaquinaAsync
            // checks for itself that the situation is Ok.
            await CuidarDaMaquinaAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _travaDoServidor.Release();
        }
    }

    /// <summary>Lê a configuração agora, fora do ciclo (a ação de recarregar pela bandeja).</summary>
    public async Task<ResultadoDaRecarga> RecarregarAgoraAsync(CancellationToken ct)
    {
        // Not bound: reports a reload not done, with Recusado and zero counts, without calling the
        // server.
        if (!SincronizarVinculo(_relogio.Agora))
        {
            return new ResultadoDaRecarga(false, DesfechoDoServidor.Recusado, null, 0, 0);
        }
        await _travaDoServidor.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Reads regardless of the schedule and of the current situation; LerConfiguracaoAsync
            // applies the outcome like any scheduled read.
            RespostaDoServidor<ConfiguracaoDoAgente> resposta = await LerConfiguracaoAsync(ct).ConfigureAwait(false);
            using (_trava.EnterScope())
            {
                // Counts are taken under the lock after the read, so they show the configuration
                // now in memory, which is still the previous one when the read failed.
                return new ResultadoDaRecarga(true, resposta.Desfecho, resposta.Status, _impressoras.Count, _balancas);
            }
        }
        finally
        {
            _travaDoServidor.Release();
        }
    }

    /// <summary>
    ///   Dispara a consulta de cada impressora cujo tempo de espera venceu, sem esperar nenhuma terminar:
    ///   uma impressora demorada não atrasa a leitura de fila das outras.
    ///   Nunca tem mais de uma consulta em andamento para a mesma impressora.
    /// </summary>
    public void IniciarConsultasDevidas(CancellationToken ct)
    {
        // One timestamp for the whole pass, so every printer is compared against the same instant.
        DateTimeOffset agora = _relogio.Agora;
        if (!SincronizarVinculo(agora))
        {
            return;
        }
        using (_trava.EnterScope())
        {
            // Not bound, credential refused or revoked: no queue is read.
            if (EstaBloqueado())
            {
                return;
            }
            foreach (ImpressoraEmServico impressora in _impressoras)
            {
                // A printer whose previous pass is still running is skipped even when due, which
                // keeps at most one pass per printer.
                if (!impressora.EmAndamento.IsCompleted || agora < impressora.ProximaConsulta)
                {
                    continue;
                }
                // Task.Run gets CancellationToken.None so the pass always starts and is stored in
                // EmAndamento; cancellation reaches it through ct inside ProcessarImpressoraAsync.
                // Assigning while holding _trava keeps the check and the start together against a
                // concurrent call.
                impressora.EmAndamento = Task.Run(() => ProcessarImpressoraAsync(impressora, ct), CancellationToken.None);
            }
        }
    }

    /// <summary>Um ciclo completo: cuida do servidor e dispara as consultas, sem esperar que terminem.</summary>
    public async Task ExecutarCicloAsync(CancellationToken ct)
    {
        // The server step is awaited first, so a configuration read in this cycle already decides
        // which printers get started.
        await CuidarDoServidorAsync(ct).ConfigureAwait(false);
        IniciarConsultasDevidas(ct);
    }

    /// <summary>Termina quando nenhuma impressora está imprimindo nem consultando o servidor.</summary>
    public Task AguardarOciosoAsync()
    {
        Task[] trabalhos;
        using (_trava.EnterScope())
        {
            // Snapshot of the tasks at call time; passes started afterwards are not awaited.
            trabalhos = _impressoras.Select(i => i.EmAndamento).ToArray();
        }
        return Task.WhenAll(trabalhos);
    }

    /// <summary>
    ///   O que a tela de status mostra. Sem vínculo, só a versão e o motivo de não haver vínculo.
    /// </summary>
    public EstadoDoAgente ObterEstado()
    {
        // Syncing here means that just showing the status can clear the printers when the link was
        // lost.
        bool vinculado = SincronizarVinculo(_relogio.Agora);
        using (_trava.EnterScope())
        {
            if (!vinculado)
            {
                return new EstadoDoAgente(
                    _opcoes.Versao,
                    Vinculado: false,
                    null,
                    null,
                    new ServidorNoEstado(SituacoesDoServidor.NaoVinculado, null),
                    [],
                    _vinculo.MotivoSemVinculo);
            }
            // UTC with second precision in invariant culture, in the form yyyy-MM-ddTHH:mm:ssZ;
            // null until the first answer since the link was set up.
            string? ultimoContato = _ultimoContato?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            List<ImpressoraNoEstado> impressoras = [.. _impressoras.Select(i => new ImpressoraNoEstado(
                i.Id,
                i.Configuracao.Nome,
                i.Configuracao.DestinoTipo ?? string.Empty,
                i.Configuracao.Destino ?? string.Empty,
                i.FalhasSeguidas > 0 || i.EmEspera is not null ? SituacoesDaImpressora.Falhando : SituacoesDaImpressora.Ok,
                i.UltimoErro))];
            return new EstadoDoAgente(
                _opcoes.Versao,
                Vinculado: true,
                _vinculo.Identificador,
                _loja,
                new ServidorNoEstado(_situacao, ultimoContato),
                impressoras,
                null);
        }
    }

    /// <summary>
    ///   Anuncia o agente e guarda a resposta. Sem resposta, o servidor fica "fora" e o anúncio espera o
    ///   próprio intervalo; credencial recusada e terminal revogado param o agente.
    /// </summary>
    private async Task<bool> AnunciarAsync(CancellationToken ct)
    {
        // The announce carries the agent version and the link identifier.
        RespostaDoServidor resposta = await _servidor.AnunciarAsync(new PedidoDeAnuncio(_opcoes.Versao, _vinculo.Identificador), ct).ConfigureAwait(false);
        DateTimeOffset agora = _relogio.Agora;
        switch (resposta.Desfecho)
        {
            case DesfechoDoServidor.Sucesso:
                using (_trava.EnterScope())
                {
                    // Leaving a refused credential makes the configuration due now, so the same
                    // CuidarDoServidorAsync call reads it right after this announce.
                    if (_situacao == SituacoesDoServidor.CredencialRecusada)
                    {
                        _proximaConfiguracao = agora;
                    }
                    _proximoAnuncio = agora + _opcoes.IntervaloDoAnuncio;
                }
                // MarcarContato also lifts the CredencialRecusada situation by setting Ok.
                MarcarContato(agora);
                return true;
            case DesfechoDoServidor.CredencialRecusada:
                RecusarCredencial(agora, resposta.Status);
                return false;
            case DesfechoDoServidor.TerminalRevogado:
                Revogar();
                return false;
            default:
                // No answer: the next announce waits the normal interval.
                using (_trava.EnterScope())
                {
                    _proximoAnuncio = agora + _opcoes.IntervaloDoAnuncio;
                    // With the credential still refused, the retry is spaced by
                    // EsperaComServidorFora and the cycle stops, keeping the refused state instead
                    // of switching to Fora.
                    if (_situacao == SituacoesDoServidor.CredencialRecusada)
                    {
                        _proximaTentativaDeCredencial = agora + _opcoes.EsperaComServidorFora;
                        return false;
                    }
                }
                MarcarFora($"anuncio sem resposta ({Descrever(resposta.Status, resposta.Detalhe)})");
                // Returning true lets the caller try the configuration anyway; MarcarFora logs
                // only on the first drop from Ok.
                return true;
        }
    }

    /// <summary>Lê a configuração e a aplica. Falha não muda o que o agente já lembra.</summary>
    private async Task<RespostaDoServidor<ConfiguracaoDoAgente>> LerConfiguracaoAsync(CancellationToken ct)
    {
        RespostaDoServidor<ConfiguracaoDoAgente> resposta = await _servidor.LerConfiguracaoAsync(_vinculo.Identificador, ct).ConfigureAwait(false);
        DateTimeOffset agora = _relogio.Agora;
        switch (resposta.Desfecho)
        {
            // A success without a body falls to the default branch and is handled like no answer.
            case DesfechoDoServidor.Sucesso when resposta.Corpo is not null:
                AplicarConfiguracao(resposta.Corpo, agora);
                MarcarContato(agora);
                break;
            case DesfechoDoServidor.CredencialRecusada:
                RecusarCredencial(agora, resposta.Status);
                break;
            case DesfechoDoServidor.TerminalRevogado:
                Revogar();
                break;
            default:
                // Only the next attempt time changes; printers, shop and counts from the last good
                // configuration stay as they are.
                using (_trava.EnterScope())
                {
                    _proximaConfiguracao = agora + _opcoes.EsperaComServidorFora;
                }
                MarcarFora($"configuracao sem resposta ({Descrever(resposta.Status, resposta.Detalhe)})");
                break;
        }
        return resposta;
    }

    /// <summary>
    ///   Impressora já conhecida conserva a espera e o erro se o destino dela não mudou. Impressora
    ///   removida do terminal sai de cena: o trabalho que ela esperava na fila do Windows deixa de ser
    ///   acompanhado e nenhum pedido novo sai por ela.
    /// </summary>
    private void AplicarConfiguracao(ConfiguracaoDoAgente configuracao, DateTimeOffset agora)
    {
        // Entries missing an id, destination type or destination are dropped, and ids differing
        // only in case keep the first one; e.g. "p1" followed by "P1" leaves only "p1".
        List<ImpressoraDoTerminal> novas = (configuracao.Impressoras
            ?? Array.Empty<ImpressoraDoTerminal>())
            .Where(i => !string.IsNullOrWhiteSpace(i.ImpressoraId)
                     && !string.IsNullOrWhiteSpace(i.DestinoTipo)
                     && !string.IsNullOrWhiteSpace(i.Destino))
            .DistinctBy(i => i.ImpressoraId!.ToUpperInvariant())
            .ToList();
        using (_trava.EnterScope())
        {
            // Current printers indexed case-insensitively; whatever remains in this map after the
            // loop is the set of removed printers.
            Dictionary<string, ImpressoraEmServico> atuais = _impressoras.ToDictionary(i => i.Id, StringComparer.OrdinalIgnoreCase);
            _impressoras.Clear();
            foreach (ImpressoraDoTerminal nova in novas)
            {
                // A known id keeps its ImpressoraEmServico, so its running task, schedule,
                // counters and held job carry over.
                if (atuais.Remove(nova.ImpressoraId!, out ImpressoraEmServico? sobrevivente))
                {
                    // New destination type, destination or profile: the failure count resets and
                    // the printer is queried at once, but a job still held in the Windows queue
                    // keeps its message because that wait is still tracked.
                    if (!MesmoDestino(sobrevivente.Configuracao, nova))
                    {
                        sobrevivente.FalhasSeguidas = 0;
                        sobrevivente.UltimoErro = sobrevivente.EmEspera is null ? null : sobrevivente.UltimoErro;
                        sobrevivente.ProximaConsulta = agora;
                    }
                    // The configuration is replaced even with the same destination, so the name
                    // and other settings follow the server.
                    sobrevivente.Configuracao = nova;
                    _impressoras.Add(sobrevivente);
                }
                else
                {
                    // A new printer is due at the next IniciarConsultasDevidas.
                    _impressoras.Add(new ImpressoraEmServico(nova)
                    {
                        ProximaConsulta = agora
                    });
                }
            }
            // Removed printers stop tracking any held job; a pass already running for them is not
            // cancelled.
            foreach (ImpressoraEmServico retirada in atuais.Values)
            {
                Abandonar(retirada);
            }
            _loja = configuracao.Loja;
            _balancas = configuracao.Balancas?.Count ?? 0;
            // The next regular read is scheduled only here, after a successful apply.
            _proximaConfiguracao = agora + _opcoes.IntervaloDaConfiguracao;
        }
    }

    /// <summary>
    ///   Lê as impressoras que o Windows conhece e manda ao servidor só quando o retrato mudou.
    ///   Cada tipo de falha é avisado uma vez só.
    /// </summary>
    private async Task CuidarDaMaquinaAsync(CancellationToken ct)
    {
        if (_maquina is null)
        {
            return;
        }
        long geracao;
        using (_trava.EnterScope())
        {
            // Sent only while the server is answering, and at most once per announce interval.
            if (_situacao != SituacoesDoServidor.Ok || _relogio.Agora < _proximaMaquina)
            {
                return;
            }
            // The next time is set before reading, so a read or send failure waits a full interval
            // instead of retrying every cycle.
            _proximaMaquina = _relogio.Agora + _opcoes.IntervaloDoAnuncio;
            // Keeps the link generation so the answer can be dropped if the link changes during
            // the send.
            geracao = _geracao;
        }
        PedidoDaMaquina pedido;
        try
        {
            pedido = RetratoDaMaquina.Montar(_maquina.Ler());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reading errors are logged and skipped; cancellation still propagates.
            _registro.Avisar("Nao foi possivel ler as impressoras do Windows (" + ex.Message + "); a lista vai na proxima batida.");
            return;
        }
        // Snapshot unchanged since the last accepted or refused send: nothing goes to the server.
        string digital = RetratoDaMaquina.ImpressaoDigital(pedido);
        using (_trava.EnterScope())
        {
            if (digital == _maquinaEnviada)
            {
                return;
            }
        }
        RespostaDoServidor resposta = await _servidor.RegistrarMaquinaAsync(pedido, ct).ConfigureAwait(false);
        bool avisarUmaVez;
        using (_trava.EnterScope())
        {
            // The link changed while sending: the outcome belongs to the old link and is
            // discarded, leaving the reset done by SincronizarVinculo.
            if (geracao != _geracao)
            {
                return;
            }
            // Recusado also records the fingerprint, so a refused snapshot is not resent until it
            // changes; other failures leave it unrecorded and it goes again at the next due time.
            if (resposta.Desfecho == DesfechoDoServidor.Sucesso || resposta.Desfecho == DesfechoDoServidor.Recusado)
            {
                _maquinaEnviada = digital;
            }
            // E.g. two no-answer failures in a row log once; a success in between sets
            // _ultimaFalhaDaMaquina to null and the next failure logs again.
            avisarUmaVez = resposta.Desfecho != DesfechoDoServidor.Sucesso
                && resposta.Desfecho != _ultimaFalhaDaMaquina;
            _ultimaFalhaDaMaquina = resposta.Desfecho == DesfechoDoServidor.Sucesso ? null : resposta.Desfecho;
        }
        if (resposta.Desfecho == DesfechoDoServidor.Sucesso)
        {
            _registro.Informar($"O servidor recebeu o nome deste PDV e {pedido.ImpressorasWindows.Count} impressora(s) do Windows.");
        }
        else if (avisarUmaVez)
        {
            _registro.Avisar("O servidor nao recebeu o nome e as impressoras do Windows (" + Descrever(resposta.Status, resposta.Detalhe) + "). A impressao segue normal.");
        }
    }

    /// <summary>
    ///   Fila de uma impressora: reenvia as confirmações pendentes dela, acompanha o trabalho que ficou na
    ///   fila do Windows, lê a fila e imprime item por item. Sem resposta do servidor, a espera dobra a
    ///   cada falha seguida, com teto de 60 s.
    /// </summary>
    private async Task ProcessarImpressoraAsync(ImpressoraEmServico impressora, CancellationToken ct)
    {
        try
        {
            // Pending confirmations for this printer go first; if one is still unheard, the pass
            // ends without reading the queue and retries after the queue interval.
            if (await ReenviarConfirmacoesAsync(impressora, ct).ConfigureAwait(false) == Passo.Parar)
            {
                Agendar(impressora, _opcoes.IntervaloDaFila);
                return;
            }
            // A job held in the Windows queue blocks the printer: while it is undecided, the queue
            // is not read.
            if (impressora.EmEspera is not null && await AcompanharEmEsperaAsync(impressora, ct).ConfigureAwait(false) == Passo.Parar)
            {
                return;
            }
            // Asks for at most LimiteDaFila jobs for this printer.
            RespostaDoServidor<FilaDeImpressao> resposta = await _servidor.LerFilaAsync(impressora.Id, _opcoes.LimiteDaFila, ct).ConfigureAwait(false);
            DateTimeOffset agora = _relogio.Agora;
            switch (resposta.Desfecho)
            {
                case DesfechoDoServidor.Sucesso:
                    MarcarContato(agora);
                    // A successful read resets the no-answer backoff.
                    impressora.ForaSeguidas = 0;
                    break;
                case DesfechoDoServidor.CredencialRecusada:
                    RecusarCredencial(agora, resposta.Status);
                    return;
                case DesfechoDoServidor.TerminalRevogado:
                    Revogar();
                    return;
                // The printer moved to another terminal: a configuration read is requested now and
                // this printer waits a configuration interval before its next query.
                case DesfechoDoServidor.ImpressoraDeOutroTerminal:
                    _registro.Avisar("O servidor diz que \"" + impressora.Nome + "\" agora e de outro terminal; relendo a configuracao.");
                    PedirConfiguracao(agora);
                    Agendar(impressora, _opcoes.IntervaloDaConfiguracao);
                    return;
                // Unknown printer on the server: handled like a moved printer, without the
                // warning.
                case DesfechoDoServidor.NaoEncontrado:
                    PedirConfiguracao(agora);
                    Agendar(impressora, _opcoes.IntervaloDaConfiguracao);
                    return;
                default:
                    // No answer: the wait grows with each consecutive failed read, through
                    // EsperaComFilaFora.
                    MarcarFora($"fila de \"{impressora.Nome}\" sem resposta ({Descrever(resposta.Status, resposta.Detalhe)})");
                    impressora.ForaSeguidas++;
                    Agendar(impressora, EsperaComFilaFora(impressora.ForaSeguidas));
                    return;
            }
            // Jobs are handled one at a time in server order; a missing list counts as empty.
            foreach (TrabalhoNaFila trabalho in resposta.Corpo?.Itens ?? [])
            {
                // Checked before each job so a refusal or revocation seen by another pass stops
                // printing in the middle of the queue.
                if (EstaBloqueadoComTrava())
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(trabalho.Id))
                {
                    continue;
                }
                // A job naming a different printer is skipped; a job with no printer id is taken
                // as belonging to this one.
                if (trabalho.ImpressoraId is { Length: > 0 } trabalhoImpressora
                    && !string.Equals(trabalhoImpressora, impressora.Id, StringComparison.OrdinalIgnoreCase))
                {
                    _registro.Avisar($"O servidor devolveu o trabalho {trabalho.Id} da impressora {trabalhoImpressora} na fila de {impressora.Id}; ignorado.");
                    continue;
                }
                // A stop (held job, failure, unheard confirmation) leaves the rest of the queue
                // for a later pass.
                if (await ProcessarTrabalhoAsync(impressora, trabalho, ct).ConfigureAwait(false) == Passo.Parar)
                {
                    Agendar(impressora, _opcoes.IntervaloDaFila);
                    return;
                }
            }
            // Agendar never moves the next query earlier, so a longer wait set by
            // RelatarFalhaAsync survives this call.
            Agendar(impressora, _opcoes.IntervaloDaFila);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // O serviço pediu para parar; nada a registrar.
        }
        catch (Exception ex)
        {
            // Any other exception, including a cancellation not requested through ct, is logged
            // and the printer retries after the queue interval.
            _registro.Falhar($"Falha inesperada na fila de \"{impressora.Nome}\".", ex);
            Agendar(impressora, _opcoes.IntervaloDaFila);
        }
    }

    /// <summary>
    ///   Um trabalho da fila: se já saiu e só falta a confirmação, confirma sem imprimir de novo; senão
    ///   imprime e confirma. Trabalho que ficou na fila do Windows passa a ser acompanhado e a fila da
    ///   impressora espera. Falha de impressão vira <c>/erro</c> com mensagem curta.
    /// </summary>
    private async Task<Passo> ProcessarTrabalhoAsync(ImpressoraEmServico impressora, TrabalhoNaFila trabalho, CancellationToken ct)
    {
        // A job whose confirmation is still pending was already printed: it is confirmed again,
        // never reprinted.
        if (ConfirmacaoPendente(trabalho.Id!))
        {
            return await ConfirmarAsync(trabalho.Id!, impressora.Id, ct).ConfigureAwait(false);
        }

        ResultadoDoEnvio envio = await EnviarAsync(impressora, trabalho, ct).ConfigureAwait(false);
        // Windows kept the job: its tracking goes into EmEspera and the queue stops until
        // AcompanharEmEsperaAsync gets a decision.
        if (envio.Acompanhamento is not null)
        {
            string mensagemEspera = Truncar(envio.Mensagem ?? "O trabalho ficou na fila do Windows.");
            using (_trava.EnterScope())
            {
                impressora.EmEspera = new TrabalhoEmEspera(trabalho.Id!, envio.Acompanhamento);
                impressora.UltimoErro = mensagemEspera;
            }
            _registro.Falhar($"\"{impressora.Nome}\", trabalho {trabalho.Id}: {mensagemEspera} Sem /erro e sem /impresso ate o Windows decidir; a fila desta impressora espera.", null);
            return Passo.Parar;
        }
        if (!envio.Impresso)
        {
            // Not printed: the failure path sends /erro and ends this printer's pass.
            return await RelatarFalhaAsync(impressora, trabalho.Id!, envio.Mensagem ?? "A impressora nao confirmou a impressao.", ct).ConfigureAwait(false);
        }

        using (_trava.EnterScope())
        {
            // A printed job clears the failure state before the confirmation is sent.
            impressora.FalhasSeguidas = 0;
            impressora.UltimoErro = null;
        }
        // If the confirmation is not heard, ConfirmarAsync stores it, and the job is then
        // confirmed rather than printed again when it comes back in the queue.
        return await ConfirmarAsync(trabalho.Id!, impressora.Id, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Chooses page or ESC/POS output from the configured profile and hands the rendered document
    /// to the destination.
    /// </summary>
    private Task<ResultadoDoEnvio> EnviarAsync(ImpressoraEmServico impressora, TrabalhoNaFila trabalho, CancellationToken ct)
    {
        ImpressoraDoTerminal config = impressora.Configuracao;

        if (PerfisDeImpressora.EhPagina(config.Perfil))
        {
            // Impressora comum: sem gaveta, largura em milímetros (80 se a configuração não disser).
            int colunas = PaginaDeDiagnostico.ColunasPara(config.LarguraMm ?? 80);
            DocumentoDePagina? pagina = RenderizadorDePagina.Montar(DocumentoParaImprimir.De(trabalho), colunas);
            // When the page document cannot be built, the job fails as invalid data with the
            // drawer message and the destination is not called.
            return pagina is null
                ? Task.FromResult(ResultadoDoEnvio.Falha(MotivoDoEnvio.DadosInvalidos, MensagemDeGavetaNaPagina(impressora.Nome)))
                : _destinos.ImprimirPaginaAsync(config.DestinoTipo, config.Destino, pagina, ct);
        }

        // Any other profile must be a known ESC/POS profile; an unknown one fails as invalid data
        // without sending anything to the device.
        IPerfilDeImpressora? perfil = PerfisDeImpressora.Obter(config.Perfil);
        return perfil is null
            ? Task.FromResult(ResultadoDoEnvio.Falha(MotivoDoEnvio.DadosInvalidos, $"Perfil de impressora desconhecido: \"{config.Perfil}\". Atualize o ElveLia Terminal ou corrija o perfil."))
            : _destinos.EnviarAsync(config.DestinoTipo, config.Destino, RenderizadorEscPos.Renderizar(DocumentoParaImprimir.De(trabalho), perfil), ct);
    }

    /// <summary>
    ///   A impressora comum não tem gaveta: a mensagem diz onde ligar a gaveta numa impressora térmica.
    /// </summary>
    public static string MensagemDeGavetaNaPagina(string impressora) =>
        $"\"{impressora}\" é impressora comum (página) e não tem gaveta: a gaveta não abriu. "
        + "No PDV, em Terminal → Impressoras, ligue a gaveta numa impressora térmica (ESC/POS).";

    /// <summary>
    ///   Uma consulta a um trabalho que o Windows segurou: enquanto ele não decide, nada conta como falha
    ///   e nada vai ao servidor. Quando decide, vira o /impresso ou o /erro de sempre.
    /// </summary>
    private async Task<Passo> AcompanharEmEsperaAsync(ImpressoraEmServico impressora, CancellationToken ct)
    {
        // Called only while EmEspera is set; the tracking answers undecided, printed or not
        // printed.
        TrabalhoEmEspera espera = impressora.EmEspera!;
        ResultadoDoEnvio decisao = await espera.Acompanhamento.AcompanharAsync(ct).ConfigureAwait(false);
        // Still undecided: checked again after IntervaloDoAcompanhamento, keeping the job held and
        // counting no failure.
        if (decisao.EhIndeterminado)
        {
            Agendar(impressora, _opcoes.IntervaloDoAcompanhamento);
            return Passo.Parar;
        }
        // Decided: the tracking is disposed and the printer released before reporting, so a later
        // pass can read the queue.
        espera.Acompanhamento.Dispose();
        using (_trava.EnterScope())
        {
            impressora.EmEspera = null;
        }
        if (decisao.Impresso)
        {
            _registro.Informar($"O trabalho {espera.TrabalhoId} saiu da fila do Windows de \"{impressora.Nome}\" sem ter sido apagado: impresso.");
            using (_trava.EnterScope())
            {
                impressora.FalhasSeguidas = 0;
                impressora.UltimoErro = null;
            }
            // If the server does not hear it, the confirmation is stored and the queue is not read
            // in this pass.
            if (await ConfirmarAsync(espera.TrabalhoId, impressora.Id, ct).ConfigureAwait(false) == Passo.Parar)
            {
                Agendar(impressora, _opcoes.IntervaloDaFila);
                return Passo.Parar;
            }
            // Seguir lets ProcessarImpressoraAsync go on to read the queue in the same pass.
            return Passo.Seguir;
        }
        // Deleted or failed: reported as /erro, and the queue waits out the failure backoff.
        await RelatarFalhaAsync(impressora, espera.TrabalhoId, decisao.Mensagem ?? "O trabalho foi apagado da fila do Windows e não foi impresso.", ct).ConfigureAwait(false);
        return Passo.Parar;
    }

    /// <summary>
    ///   Antes de pedir fila nova, reenvia os /impresso desta impressora que o servidor não ouviu:
    ///   o papel já saiu, e sem a confirmação o trabalho voltaria na fila.
    /// </summary>
    private async Task<Passo> ReenviarConfirmacoesAsync(ImpressoraEmServico impressora, CancellationToken ct)
    {
        // Works on a copy of the ids, so changes to the map by other passes do not disturb the
        // loop.
        foreach (string trabalhoId in ConfirmacoesDa(impressora.Id))
        {
            // Stops at the first confirmation the server does not take; the rest stay pending.
            if (await ConfirmarAsync(trabalhoId, impressora.Id, ct).ConfigureAwait(false) == Passo.Parar)
            {
                return Passo.Parar;
            }
        }
        return Passo.Seguir;
    }

    /// <summary>
    ///   Confirmações pendentes de impressoras que não estão na configuração atual: nenhuma fila as
    ///   reenvia, então vão daqui.
    /// </summary>
    private async Task ReenviarConfirmacoesOrfasAsync(CancellationToken ct)
    {
        HashSet<string> atuais;
        ConfirmacaoPendente[] orfas;
        using (_trava.EnterScope())
        {
            // Printer ids are taken under _trava and then used under the confirmations lock, so
            // here the two locks are not held together.
            atuais = new HashSet<string>(_impressoras.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
        }
        using (_travaDasConfirmacoes.EnterScope())
        {
            orfas = _confirmacoes.Where(p => !atuais.Contains(p.Value))
                .Select(p => new ConfirmacaoPendente(p.Key, p.Value))
                .ToArray();
        }
        foreach (ConfirmacaoPendente orfa in orfas)
        {
            // Stops on a blocked state or at the first confirmation that fails, leaving the rest
            // for the next successful configuration.
            if (EstaBloqueadoComTrava() || await ConfirmarAsync(orfa.TrabalhoId, orfa.ImpressoraId, ct).ConfigureAwait(false) == Passo.Parar)
            {
                return;
            }
        }
    }

    private async Task<Passo> ConfirmarAsync(string trabalhoId, string impressoraId, CancellationToken ct)
    {
        // The outcome decides whether the confirmation is forgotten or kept for resending, and
        // whether the printer's pass continues.
        RespostaDoServidor resposta = await _servidor.MarcarImpressoAsync(trabalhoId, ct).ConfigureAwait(false);
        DateTimeOffset agora = _relogio.Agora;
        switch (resposta.Desfecho)
        {
            case DesfechoDoServidor.Sucesso:
                EsquecerConfirmacao(trabalhoId);
                MarcarContato(agora);
                return Passo.Seguir;
            case DesfechoDoServidor.Conflito:
                // O servidor já tem o trabalho como resolvido: nada mais a confirmar.
                EsquecerConfirmacao(trabalhoId);
                return Passo.Seguir;
            case DesfechoDoServidor.NaoEncontrado:
            case DesfechoDoServidor.Recusado:
                // O trabalho sumiu ou a confirmação foi recusada: insistir não adianta.
                EsquecerConfirmacao(trabalhoId);
                _registro.Avisar($"O servidor recusou a confirmacao do trabalho {trabalhoId} ({Descrever(resposta.Status, resposta.Detalhe)}); descartado.");
                return Passo.Seguir;
            // Forgotten because this terminal can no longer confirm it; the log warns of a
            // possible second print elsewhere and a configuration read is requested.
            case DesfechoDoServidor.ImpressoraDeOutroTerminal:
                EsquecerConfirmacao(trabalhoId);
                _registro.Falhar($"O trabalho {trabalhoId} saiu no papel, mas a impressora {impressoraId} agora e de outro terminal e o servidor recusou a confirmacao: ele pode sair de novo no outro computador.", null);
                PedirConfiguracao(agora);
                return Passo.Parar;
            // Revocation, refused credential or no answer keep the confirmation for resending and
            // stop the pass.
            case DesfechoDoServidor.TerminalRevogado:
                GuardarConfirmacao(trabalhoId, impressoraId);
                Revogar();
                return Passo.Parar;
            case DesfechoDoServidor.CredencialRecusada:
                GuardarConfirmacao(trabalhoId, impressoraId);
                RecusarCredencial(agora, resposta.Status);
                return Passo.Parar;
            default:
                GuardarConfirmacao(trabalhoId, impressoraId);
                MarcarFora($"confirmacao do trabalho {trabalhoId} sem resposta ({Descrever(resposta.Status, resposta.Detalhe)})");
                return Passo.Parar;
        }
    }

    /// <summary>
    ///   Registra a falha, a mensagem curta e a espera da próxima consulta da impressora, e manda o
    ///   <c>/erro</c> ao servidor.
    /// </summary>
    private async Task<Passo> RelatarFalhaAsync(ImpressoraEmServico impressora, string trabalhoId, string mensagem, CancellationToken ct)
    {
        // Truncated once and used for the status, the log and the /erro sent.
        string mensagemCurta = Truncar(mensagem);
        TimeSpan espera;
        using (_trava.EnterScope())
        {
            // The wait comes from EsperaPorImpressora for the new count and is set straight on
            // ProximaConsulta, so later Agendar calls with shorter waits do not shorten it.
            impressora.FalhasSeguidas++;
            impressora.UltimoErro = mensagemCurta;
            espera = EsperaPorImpressora.Para(impressora.FalhasSeguidas);
            impressora.ProximaConsulta = _relogio.Agora + espera;
        }
        // Logged before /erro is sent, so the failure is recorded even when the server does not
        // answer.
        _registro.Avisar($"A impressora \"{impressora.Nome}\" falhou no trabalho {trabalhoId}: {mensagemCurta} Proxima consulta em {espera.TotalSeconds:0} s.");
        RespostaDoServidor<ResultadoDoErro> resposta = await _servidor.MarcarErroAsync(trabalhoId, mensagemCurta, ct).ConfigureAwait(false);
        DateTimeOffset agora = _relogio.Agora;
        switch (resposta.Desfecho)
        {
            case DesfechoDoServidor.Sucesso:
                MarcarContato(agora);
                // A success whose body reports the ERRO situation means the server stopped
                // retrying the job.
                if (string.Equals(resposta.Corpo?.Situacao, SituacoesDoTrabalho.Erro, StringComparison.Ordinal))
                {
                    _registro.Avisar($"O trabalho {trabalhoId} bateu o teto de tentativas e ficou em ERRO: agora e decisao humana.");
                }
                break;
            case DesfechoDoServidor.CredencialRecusada:
                RecusarCredencial(agora, resposta.Status);
                break;
            case DesfechoDoServidor.TerminalRevogado:
                Revogar();
                break;
            case DesfechoDoServidor.ImpressoraDeOutroTerminal:
                PedirConfiguracao(agora);
                break;
            case DesfechoDoServidor.NaoEncontrado:
            // Missing job or conflict: nothing more to do.
            case DesfechoDoServidor.Conflito:
                break;
            default:
                MarcarFora($"/erro do trabalho {trabalhoId} sem resposta ({Descrever(resposta.Status, resposta.Detalhe)})");
                break;
        }
        // Always stops, whatever the server said; the next query follows the failure backoff.
        return Passo.Parar;
    }

    private bool ConfirmacaoPendente(string trabalhoId)
    {
        using (_travaDasConfirmacoes.EnterScope())
        {
            return _confirmacoes.ContainsKey(trabalhoId);
        }
    }

    private string[] ConfirmacoesDa(string impressoraId)
    {
        using (_travaDasConfirmacoes.EnterScope())
        {
            return _confirmacoes.Where(p => string.Equals(p.Value, impressoraId, StringComparison.OrdinalIgnoreCase)).Select(p => p.Key).ToArray();
        }
    }

    /// <summary>
    /// Keeps a confirmation for resending, writing the store only when the map actually changes.
    /// </summary>
    private void GuardarConfirmacao(string trabalhoId, string impressoraId)
    {
        using (_travaDasConfirmacoes.EnterScope())
        {
            // Same job and printer already stored: nothing to write.
            if (_confirmacoes.TryGetValue(trabalhoId, out string? atual)
                && string.Equals(atual, impressoraId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // At the cap a new job id is only logged, not stored; an existing id whose printer
            // changed is still updated, since the count does not grow.
            if (!_confirmacoes.ContainsKey(trabalhoId) && _confirmacoes.Count >= _opcoes.MaximoDeConfirmacoesPendentes)
            {
                _registro.Falhar("Confirmacoes pendentes demais; o trabalho " + trabalhoId + " pode sair em dobro.", null);
                return;
            }
            _confirmacoes[trabalhoId] = impressoraId;
            GravarConfirmacoes();
        }
    }

    /// <summary>
    /// Removing an id that is not stored writes nothing.
    /// </summary>
    private void EsquecerConfirmacao(string trabalhoId)
    {
        using (_travaDasConfirmacoes.EnterScope())
        {
            if (_confirmacoes.Remove(trabalhoId))
            {
                GravarConfirmacoes();
            }
        }
    }

    /// <summary>
    /// Called with the confirmations lock held, so the whole map is written as one consistent
    /// snapshot.
    /// </summary>
    private void GravarConfirmacoes()
    {
        try
        {
            _armazemDeConfirmacoes.Gravar(_confirmacoes
                .Select(p => new ConfirmacaoPendente(p.Key, p.Value))
                .ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught; the map in memory already holds the change.
            _registro.Falhar("Nao foi possivel gravar as confirmacoes pendentes em disco.", ex);
        }
    }

    /// <summary>
    /// Aligns local state with IVinculoAtual and returns whether the agent is bound.
    /// </summary>
    private bool SincronizarVinculo(DateTimeOffset agora)
    {
        // Read before taking the lock.
        bool vinculado = _vinculo.Vinculado;
        long geracao = _vinculo.Geracao;
        using (_trava.EnterScope())
        {
            // Unbound: logs only on the transition, clears printers and shop, and records the
            // generation; binding again later still resets through the NaoVinculado check.
            if (!vinculado)
            {
                if (_situacao != SituacoesDoServidor.NaoVinculado)
                {
                    _registro.Avisar("O agente nao esta vinculado a nenhum terminal.");
                }
                _situacao = SituacoesDoServidor.NaoVinculado;
                LimparEstadoDoVinculo();
                _geracao = geracao;
                return false;
            }
            // New generation, or bound again after being unbound: starts from Fora with everything
            // due now, so the next cycle announces, reads the configuration and resends the
            // machine list.
            if (geracao != _geracao || _situacao == SituacoesDoServidor.NaoVinculado)
            {
                _geracao = geracao;
                _situacao = SituacoesDoServidor.Fora;
                LimparEstadoDoVinculo();
                _proximoAnuncio = agora;
                _proximaConfiguracao = agora;
                _proximaTentativaDeCredencial = agora;
                _maquinaEnviada = null;
                _ultimaFalhaDaMaquina = null;
                _proximaMaquina = agora;
            }
            return true;
        }
    }

    /// <summary>
    /// Caller holds _trava.
    /// </summary>
    private void LimparEstadoDoVinculo()
    {
        _ultimoContato = null;
        _loja = null;
        _balancas = 0;
        foreach (ImpressoraEmServico impressora in _impressoras)
        {
            Abandonar(impressora);
        }
        _impressoras.Clear();
    }

    /// <summary>
    /// Only a printer holding a Windows job needs work: its tracking is disposed after the
    /// printer's current task ends, so a pass still running is not left with a disposed tracking.
    /// </summary>
    private void Abandonar(ImpressoraEmServico impressora)
    {
        TrabalhoEmEspera? espera = impressora.EmEspera;
        if (espera is null)
        {
            return;
        }
        _registro.Falhar($"\"{impressora.Nome}\" saiu deste terminal com o trabalho {espera.TrabalhoId} ainda na fila do Windows; ele deixa de ser acompanhado.", null);
        // No cancellation and TaskContinuationOptions.None make the disposal run however the task
        // ended, on the default scheduler.
        impressora.EmAndamento.ContinueWith(
            _ => espera.Acompanhamento.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Reads _situacao without locking; callers hold _trava or go through EstaBloqueadoComTrava.
    /// </summary>
    private bool EstaBloqueado()
    {
        string situacao = _situacao;
        return situacao == SituacoesDoServidor.NaoVinculado
            || situacao == SituacoesDoServidor.CredencialRecusada
            || situacao == SituacoesDoServidor.TerminalRevogado;
    }

    private bool EstaBloqueadoComTrava()
    {
        using (_trava.EnterScope())
        {
            return EstaBloqueado();
        }
    }

    /// <summary>
    /// Any answer moves the situation to Ok, including from CredencialRecusada or TerminalRevogado,
    /// but not while unbound; the recovery is logged once.
    /// </summary>
    private void MarcarContato(DateTimeOffset agora)
    {
        bool recuperou;
        using (_trava.EnterScope())
        {
            if (_situacao == SituacoesDoServidor.NaoVinculado)
            {
                return;
            }
            recuperou = _situacao != SituacoesDoServidor.Ok;
            _situacao = SituacoesDoServidor.Ok;
            _ultimoContato = agora;
        }
        if (recuperou)
        {
            _registro.Informar("O servidor respondeu.");
        }
    }

    /// <summary>
    /// Only Ok or Fora become Fora; blocked and unbound states are kept, so a missing answer does
    /// not hide a refusal or revocation.
    /// </summary>
    private void MarcarFora(string motivo)
    {
        bool caiu;
        using (_trava.EnterScope())
        {
            if (_situacao != SituacoesDoServidor.Ok && _situacao != SituacoesDoServidor.Fora)
            {
                return;
            }
            caiu = _situacao == SituacoesDoServidor.Ok;
            _situacao = SituacoesDoServidor.Fora;
        }
        if (caiu)
        {
            _registro.Avisar("Sem contato com o servidor: " + motivo + ".");
        }
    }

    /// <summary>
    /// Each refusal pushes the next attempt by EsperaComCredencialRecusada; the log fires only on
    /// entering the state.
    /// </summary>
    private void RecusarCredencial(DateTimeOffset agora, int? status)
    {
        bool mudou;
        using (_trava.EnterScope())
        {
            mudou = _situacao != SituacoesDoServidor.CredencialRecusada;
            _situacao = SituacoesDoServidor.CredencialRecusada;
            _proximaTentativaDeCredencial = agora + _opcoes.EsperaComCredencialRecusada;
        }
        if (mudou)
        {
            _registro.Avisar($"Credencial recusada pelo servidor (HTTP {status}) — vincule o agente de novo. Nova tentativa a cada {_opcoes.EsperaComCredencialRecusada.TotalMinutes:0} min.");
        }
    }

    /// <summary>
    /// Sets the state on every call; only the log is limited to the first time.
    /// </summary>
    private void Revogar()
    {
        bool mudou;
        using (_trava.EnterScope())
        {
            mudou = _situacao != SituacoesDoServidor.TerminalRevogado;
            _situacao = SituacoesDoServidor.TerminalRevogado;
        }
        if (mudou)
        {
            _registro.Avisar("O servidor diz que este terminal foi revogado (403 TERMINAL_REVOGADO). O agente parou de imprimir; ative e vincule o terminal de novo.");
        }
    }

    /// <summary>
    /// Makes the configuration due now; it is read on the next CuidarDoServidorAsync.
    /// </summary>
    private void PedirConfiguracao(DateTimeOffset agora)
    {
        using (_trava.EnterScope())
        {
            _proximaConfiguracao = agora;
        }
    }

    /// <summary>Espera da fila quando o servidor não responde: o intervalo da fila dobra a cada falha seguida, com teto de 60 s.</summary>
    private TimeSpan EsperaComFilaFora(int seguidas)
    {
        // Shift limited to 0 through 6, so the factor runs 1, 2, 4 up to 64; e.g. with a 2 s
        // interval the waits are 2, 4, 8, 16, 32 s, then 64 s capped to 60 s.
        long degraus = 1L << Math.Clamp(seguidas - 1, 0, 6);
        TimeSpan espera = TimeSpan.FromTicks(_opcoes.IntervaloDaFila.Ticks * degraus);
        return espera > TimeSpan.FromSeconds(60) ? TimeSpan.FromSeconds(60) : espera;
    }

    private void Agendar(ImpressoraEmServico impressora, TimeSpan espera)
    {
        using (_trava.EnterScope())
        {
            // Only pushes the next query later: e.g. a 30 s failure wait followed by Agendar with
            // a 2 s interval keeps the 30 s.
            DateTimeOffset candidato = _relogio.Agora + espera;
            if (candidato > impressora.ProximaConsulta)
            {
                impressora.ProximaConsulta = candidato;
            }
        }
    }

    /// <summary>Mesmo tipo de destino, mesmo destino e mesmo perfil.</summary>
    private static bool MesmoDestino(ImpressoraDoTerminal a, ImpressoraDoTerminal b)
    {
        // Ordinal and case-sensitive: a change only in letter case counts as a new destination and
        // resets the printer.
        return string.Equals(a.DestinoTipo, b.DestinoTipo, StringComparison.Ordinal) && string.Equals(a.Destino, b.Destino, StringComparison.Ordinal) && string.Equals(a.Perfil, b.Perfil, StringComparison.Ordinal);
    }

    /// <summary>Corta a mensagem em 300 caracteres, com reticências no fim.</summary>
    private static string Truncar(string mensagem)
    {
        // A longer message keeps the limit minus three characters plus "...", ending exactly at
        // the limit; e.g. with 300, a 450-character text becomes 297 characters and the dots.
        return mensagem.Length <= OpcoesDoProcessador.TamanhoMaximoDaMensagem
            ? mensagem
            : mensagem[..(OpcoesDoProcessador.TamanhoMaximoDaMensagem - 3)] + "...";
    }

    private static string Descrever(int? status, string? detalhe)
    {
        // E.g. status 503 with detail "x" gives "HTTP 503 x"; with no status the detail alone is
        // used, or "sem resposta" when there is none.
        return status is { } codigo
            ? $"HTTP {codigo}{(detalhe is null ? string.Empty : " " + detalhe)}"
            : detalhe ?? "sem resposta";
    }

    /// <summary>
    /// Whether the current printer's pass goes on (Seguir) or ends now (Parar).
    /// </summary>
    private enum Passo
    {
        Seguir,
        Parar,
    }

    /// <summary>Um trabalho já entregue ao Windows que ainda está na fila dele, com o acompanhamento dessa fila.</summary>
    private sealed record TrabalhoEmEspera(string TrabalhoId, IAcompanhamentoDoEnvio Acompanhamento);

    /// <summary>Uma impressora em serviço: a configuração atual, a hora da próxima consulta e a tarefa em andamento.</summary>
    private sealed class ImpressoraEmServico
    {
        /// <summary>
        /// EmAndamento starts completed so the first IniciarConsultasDevidas can start a pass.
        /// </summary>
        public ImpressoraEmServico(ImpressoraDoTerminal configuracao)
        {
            Configuracao = configuracao;
            EmAndamento = Task.CompletedTask;
        }

        public ImpressoraDoTerminal Configuracao { get; set; }

        /// <summary>
        /// Non-null because AplicarConfiguracao drops entries without an id.
        /// </summary>
        public string Id => Configuracao.ImpressoraId!;

        /// <summary>
        /// Falls back to the id when the configuration has no name.
        /// </summary>
        public string Nome => Configuracao.Nome ?? Id;

        /// <summary>
        /// Earliest time a pass may start; pushed later by Agendar and RelatarFalhaAsync, set to
        /// now for new or redirected printers.
        /// </summary>
        public DateTimeOffset ProximaConsulta { get; set; }

        /// <summary>
        /// Consecutive print failures; drives EsperaPorImpressora and the Falhando status.
        /// </summary>
        public int FalhasSeguidas { get; set; }

        /// <summary>
        /// Consecutive queue reads without an answer, reset by a successful read; drives
        /// EsperaComFilaFora.
        /// </summary>
        public int ForaSeguidas { get; set; }

        public string? UltimoErro { get; set; }

        /// <summary>
        /// The running or last finished pass, also awaited by AguardarOciosoAsync.
        /// </summary>
        public Task EmAndamento { get; set; }

        /// <summary>
        /// Job handed to Windows and still in its queue; while set, the printer reads no queue.
        /// </summary>
        public TrabalhoEmEspera? EmEspera { get; set; }
    }
}
