using System.Text.Json;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;

namespace ElveLia.Terminal.Janela.Ponte;

/// <summary>
/// Decide o destino de cada pedido que chegou da página: os que dizem respeito à
/// própria janela são atendidos aqui mesmo; os pedidos do próprio agente são recusados,
/// porque não vêm da página; o resto é repassado ao agente pelo `ClienteDoPipe`.
///
/// O tempo de espera de cada pedido repassado também mora aqui (`TempoPara`).
/// </summary>
internal sealed class RoteadorDeMensagens
{
	public static readonly TimeSpan TempoDoEstado = TimeSpan.FromSeconds(2);

	private readonly ClienteDoPipe _pipe;
	private readonly string _versaoDaJanela;
	private readonly IAtendenteDaJanela _janela;

	public RoteadorDeMensagens(ClienteDoPipe pipe, string versaoDaJanela, IAtendenteDaJanela janela)
	{
		_pipe = pipe;
		_versaoDaJanela = versaoDaJanela;
		_janela = janela;
	}

	/// <summary>
	/// Scale reads get a shorter wait and the local printer test a much longer one; every other
	/// forwarded type waits 4.5 s.
	/// </summary>
	public static TimeSpan TempoPara(string tipo) => tipo switch
	{
		TiposDaPonte.BalancaLer => TimeSpan.FromSeconds(3.5),
		TiposDaPonte.ImpressoraTestarLocal => TimeSpan.FromSeconds(38),
		_ => TimeSpan.FromSeconds(4.5),
	};

	public async Task<RespostaDaPonte> AtenderAsync(string json, CancellationToken ct)
	{
		var leitura = Envelope.Ler(json);
		// A message that does not parse as a request is answered with the refusal built by
		// Envelope.Ler.
		if (leitura.Pedido is not { } pedido)
			return leitura.Recusa!;

		switch (pedido.Tipo)
		{
			case TiposDaPonte.TerminalEstado:
				// The status asks the agent under a fresh id, not the page's, because
				// ClienteDoPipe rejects replies whose id differs from the one sent.
				var resposta = await _pipe.PerguntarAsync(
					new PedidoDaPonte(Guid.NewGuid().ToString("N"), TiposDaPonte.AgenteEstado, null),
					TempoDoEstado,
					ct).ConfigureAwait(true);
				// Window status is always returned; an agent failure only leaves Agente null
				// instead of failing the request.
				return Envelope.Sucesso(pedido.Id, new EstadoDoTerminal(
					Janela: new JanelaNoEstado(_versaoDaJanela, _janela.EmTelaCheia, _janela.Molde,
						_janela.Maximizada),
					Agente: resposta.Ok ? resposta.Dados : null));

			// These types are reserved for the agent side, so they are refused here even though
			// the default branch would forward them.
			case TiposDaPonte.AgenteEstado:
			case TiposDaPonte.AgenteReiniciar:
				return Envelope.Falha(pedido.Id, CodigosDeErro.TipoDesconhecido,
					$"O pedido \"{pedido.Tipo}\" não é da página.");

			case TiposDaPonte.JanelaTelaCheia:
				if (!Envelope.TentarLerDados<PedidoDeTelaCheia>(pedido, out var telaCheia))
					return Envelope.Falha(pedido.Id, CodigosDeErro.DadosInvalidos,
						"O pedido de tela cheia veio num formato que o Terminal não entende.");
				return Envelope.Sucesso(pedido.Id, new RespostaDeTelaCheia(
					_janela.DefinirTelaCheia(telaCheia.Ligada)));

			// The success reply is returned before the window closes, so the page still receives
			// it.
			case TiposDaPonte.JanelaFechar:
				_janela.FecharDepoisDeResponder();
				return Envelope.Sucesso(pedido.Id, new RespostaDeFechamento(true));

			case TiposDaPonte.JanelaMinimizar:
				_janela.Minimizar();
				return Envelope.Sucesso(pedido.Id, new RespostaDeMinimizar(true));

			case TiposDaPonte.JanelaMolde:
				// Molde irreconhecível é `DADOS_INVALIDOS` antes de a janela mudar de forma.
				if (!Envelope.TentarLerDados<PedidoDeMolde>(pedido, out var molde)
					|| MoldeDaJanela.Ler(molde.Molde) is not { } nomeMolde)
					return Envelope.Falha(pedido.Id, CodigosDeErro.DadosInvalidos,
						"O molde da janela tem de ser \"cima\", \"baixo\" ou \"normal\".");
				return Envelope.Sucesso(pedido.Id, new RespostaDeMolde(
					_janela.DefinirMolde(nomeMolde)));

			case TiposDaPonte.JanelaSemBorda:
				if (!Envelope.TentarLerDados<PedidoDeSemBorda>(pedido, out var semBorda)
					|| semBorda.Ligada is not { } ligada)
					return Envelope.Falha(pedido.Id, CodigosDeErro.DadosInvalidos,
						"O pedido da borda da janela tem de dizer \"ligada\": true ou false.");
				return Envelope.Sucesso(pedido.Id, new RespostaDeSemBorda(
					_janela.DefinirSemBorda(ligada)));

			case TiposDaPonte.JanelaArrastar:
				_janela.Arrastar();
				return Envelope.Sucesso(pedido.Id, new RespostaDeArrasto(true));

			case TiposDaPonte.JanelaMaximizar:
				return Envelope.Sucesso(pedido.Id, new RespostaDeMaximizar(_janela.AlternarMaximizar()));

			// ConfigureAwait(true) resumes on the caller's context, which matters when the caller
			// touches the window after the reply.
			default:
				return await _pipe.PerguntarAsync(pedido, TempoPara(pedido.Tipo), ct)
					.ConfigureAwait(true);
		}
	}
}
