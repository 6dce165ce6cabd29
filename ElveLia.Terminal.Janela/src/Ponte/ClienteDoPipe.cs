using System.IO.Pipes;
using System.Security.Principal;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;

namespace ElveLia.Terminal.Janela.Ponte;

/// <summary>
/// O lado da janela do pipe do agente: um pedido por conexão, um tempo por pedido. Um
/// agente que não atende, que sumiu ou que respondeu outro id não trava a tela: sai uma
/// falha no envelope. O pipe só é usado se o dono for SYSTEM, Administradores ou este
/// usuário.
/// </summary>
internal sealed class ClienteDoPipe
{
	public const string NomePadrao = "ElveLia.Terminal.Agente.v1";

	private const int MilissegundosParaConectar = 1000;

	private readonly string _nomeDoPipe;

	public ClienteDoPipe(string nomeDoPipe)
	{
		_nomeDoPipe = nomeDoPipe;
	}

	public async Task<RespostaDaPonte> PerguntarAsync(PedidoDaPonte pedido, TimeSpan tempo, CancellationToken ct)
	{
		using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
		limite.CancelAfter(tempo);
		using var pipe = new NamedPipeClientStream(".", _nomeDoPipe, PipeDirection.InOut,
			PipeOptions.Asynchronous);
		// A cancellation from the linked timeout becomes AGENTE_FORA; one from the caller's own
		// token is rethrown.
		try
		{
			// The connect wait is capped at one second even when the request allows more, so the
			// rest of the time is left for the reply.
			await pipe.ConnectAsync(Math.Min(MilissegundosParaConectar, (int)tempo.TotalMilliseconds),
				limite.Token).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException
			|| (ex is OperationCanceledException && !ct.IsCancellationRequested))
		{
			// Timeout de conexão, pipe ausente (ERROR_FILE_NOT_FOUND → IOException) ou ACL
			// negada (UnauthorizedAccessException): o agente não está atendendo aqui.
			return AgenteFora(pedido.Id);
		}
		// Só falamos com um pipe cujo dono seja SYSTEM, Administradores ou o SID deste
		// usuário; qualquer outro é estranho.
		if (!DonoConfiavel(pipe))
			return Envelope.Falha(pedido.Id, CodigosDeErro.AgenteFora,
				"O pipe do agente não pertence ao serviço do ElveLia Terminal.");

		// Write and read share the same linked token, so the whole exchange, not each step, fits
		// within tempo.
		RespostaDaPonte resposta;
		try
		{
			await LinhaDoEnvelope.EscreverAsync(pipe, Envelope.Serializar(pedido), limite.Token)
				.ConfigureAwait(false);
			var linhaDaResposta = await LinhaDoEnvelope.LerAsync(pipe, limite.Token).ConfigureAwait(false);
			var lida = Envelope.LerResposta(linhaDaResposta);

			// Um id diferente do pedido é falha de infraestrutura, nunca resultado de negócio.
			resposta = lida is not null && string.Equals(lida.Id, pedido.Id, StringComparison.Ordinal)
				? lida
				: Envelope.Falha(pedido.Id, CodigosDeErro.ErroInterno, "O agente respondeu algo que a janela não entendeu.");
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			// Only the internal timeout turns into TEMPO_ESGOTADO; cancellation by the caller
			// still propagates.
			resposta = Envelope.Falha(pedido.Id, CodigosDeErro.TempoEsgotado, "O agente não respondeu a tempo.");
		}
		catch (Exception ex) when (ex is IOException or InvalidDataException)
		{
			resposta = AgenteFora(pedido.Id);
		}
		return resposta;
	}

	/// <summary>
	/// Any failure to read the ACL or its owner counts as untrusted, never as allowed.
	/// </summary>
	private static bool DonoConfiavel(NamedPipeClientStream pipe)
	{
		try
		{
			var acl = pipe.GetAccessControl();
			if (acl.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier dono)
				return false;
			if (dono.IsWellKnown(WellKnownSidType.LocalSystemSid)
				|| dono.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
				return true;
			using var atual = WindowsIdentity.GetCurrent();
			return dono == atual.User;
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException or IOException
			or PlatformNotSupportedException)
		{
			return false;
		}
	}

	private static RespostaDaPonte AgenteFora(string id) =>
		Envelope.Falha(id, CodigosDeErro.AgenteFora, "O serviço do ElveLia Terminal não está respondendo neste computador.");
}
