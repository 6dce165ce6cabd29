/*
 * Builds the agent's object graph once in the constructor and exposes the parts the host uses:
 * Program takes Atendente for the diagnostic, and ServicoDoAgente takes Pipe, Processador and
 * LeiturasRemotas. A single HttpClient, ArmazemDaCredencial, ServidorHttpDoAgente,
 * DestinosDeImpressao and balance reader are shared by the components that need them. Because of
 * this sharing, a credential saved by the link flow is seen by the queue and by the remote
 * readings without rebuilding anything.
 */
using ElveLia.Terminal.Agente.Adaptadores;
using ElveLia.Terminal.Agente.Adaptadores.Balanca;
using ElveLia.Terminal.Agente.Adaptadores.Destinos;
using ElveLia.Terminal.Agente.Adaptadores.Servidor;
using ElveLia.Terminal.Agente.Configuracao;
using ElveLia.Terminal.Nucleo.Balanca;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Fila;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Agente.Servicos;

/// <summary>
/// Cria e liga as peças do agente: a credencial guardada, o servidor por HTTP, os destinos de
/// impressão, a fila, a balança, o atendente da ponte e o pipe.
/// </summary>
public sealed class MontagemDoAgente
{
    public MontagemDoAgente(OpcoesDoAgente opcoes, ILoggerFactory logs)
    {
        // Cada chamada leva o próprio limite (ServidorHttpDoAgente); o do HttpClient não corta o long-poll.
        var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        Credencial = new ArmazemDaCredencial(opcoes, logs.CreateLogger<ArmazemDaCredencial>());
        // Passes the CredencialAtual method as a delegate rather than its current value, so every
        // server call reads whatever credential is stored at that moment.
        var servidor = new ServidorHttpDoAgente(http, Credencial.CredencialAtual);
        var registro = new RegistroDoLogger(logs.CreateLogger("ElveLia.Terminal.Agente"));
        // The three raw destinations (Windows, serial, network) and the page printer are grouped
        // under one DestinosDeImpressao. The queue and the bridge attendant both use this same
        // instance.
        var destinos = new DestinosDeImpressao(
            [new DestinoWindows(logs.CreateLogger<DestinoWindows>()), new DestinoSerial(), new DestinoDeRede()],
            new ImpressoraDePagina(new ImpressoraDePaginaWindows(), opcoes.PastaDeDados, logs.CreateLogger<ImpressoraDePagina>()));
        Processador = new ProcessadorDaFila(servidor, destinos, Credencial, RelogioDoSistema.Instancia, registro,
            new OpcoesDoProcessador { Versao = opcoes.Versao },
            new ArquivoDeConfirmacoesPendentes(opcoes, logs.CreateLogger<ArquivoDeConfirmacoesPendentes>()),
            new ArquivoDaMaquina(opcoes, logs.CreateLogger<ArquivoDaMaquina>()));
        // The same reader instance serves the remote readings and the bridge attendant.
        var balanca = new LeitorSerialDeBalanca(RelogioDoSistema.Instancia, logs.CreateLogger<LeitorSerialDeBalanca>());
        LeiturasRemotas = new AtendenteDeLeiturasRemotas(servidor, balanca, Credencial, registro, new OpcoesDasLeiturasRemotas());
        // The linker receives the same HttpClient and credential store, so saving a credential
        // there updates what the shared server reads.
        Atendente = new AtendenteDaPonte(Processador, new AnuncianteDoAgente(http, Credencial, opcoes), destinos, balanca,
            opcoes, logs.CreateLogger<AtendenteDaPonte>());
        Pipe = new ServidorDoPipe(OpcoesDoAgente.NomeDoPipe, Atendente, logs.CreateLogger<ServidorDoPipe>());
    }

    public ArmazemDaCredencial Credencial { get; }

    public ProcessadorDaFila Processador { get; }

    public AtendenteDeLeiturasRemotas LeiturasRemotas { get; }

    public AtendenteDaPonte Atendente { get; }

    public ServidorDoPipe Pipe { get; }
}
