using ElveLia.Terminal.Nucleo.Comum;

namespace ElveLia.Terminal.Janela.Ponte;

/// <summary>
/// A conferência de origem do que a página pede ao Terminal: só as origens da lista
/// configurada entram na conversa.
/// </summary>
internal sealed class ConferenciaDeOrigem
{
	/// <summary>
	/// The list is kept as given; checking each URL is left entirely to Enderecos.OrigemPermitida.
	/// </summary>
	private readonly IReadOnlyList<string> _origens;

	public ConferenciaDeOrigem(IReadOnlyList<string> origensPermitidas)
	{
		_origens = origensPermitidas;
	}

	/// <summary>
	/// Takes a full URL; the origin comparison rule lives in Enderecos.
	/// </summary>
	public bool Permitida(string url) => Enderecos.OrigemPermitida(url, _origens);
}
