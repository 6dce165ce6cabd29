/*
 * Starts the Terminal window: loads the configuration, or shows an error box and exits with 1 if
 * loading fails. A session-local named mutex lets only one instance run. A later launch signals
 * the named event so the first window shows itself, unless it is set to start in the tray, and
 * exits with 0. The first instance runs the main window with one pipe client, shared with the
 * router.
 */
using ElveLia.Terminal.Janela.Ponte;
using ElveLia.Terminal.Nucleo.Comum;

namespace ElveLia.Terminal.Janela;

internal static class Program
{
	private const string NomeDaInstancia = @"Local\ElveLia.Terminal.Janela";
	private const string NomeDoPedidoParaMostrar = @"Local\ElveLia.Terminal.Janela.Mostrar";

	[STAThread]
	private static int Main(string[] args)
	{
		ApplicationConfiguration.Initialize();

		ConfiguracaoDaJanela configuracao;
		try
		{
			var arquivoLocal = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"ElveLia",
				"Terminal",
				"janela.json");
			configuracao = ConfiguracaoDaJanela.Carregar(AppContext.BaseDirectory, args, arquivoLocal);
		}
		catch (Exception ex) when (ex is IOException
			or System.Text.Json.JsonException
			or InvalidDataException
			or ArgumentException
			or UnauthorizedAccessException)
		{
			MessageBox.Show($"Configuração inválida do ElveLia Terminal:\n\n{ex.Message}",
				"ElveLia Terminal",
				MessageBoxButtons.OK,
				MessageBoxIcon.Error);
			return 1;
		}

		// primeira is true only for the process that created the mutex, which then owns it.
		using var instancia = new Mutex(true, NomeDaInstancia, out var primeira);
		using var pedidoParaMostrar = new EventWaitHandle(false, EventResetMode.AutoReset, NomeDoPedidoParaMostrar);

		if (!primeira)
		{
			if (!configuracao.IniciarNaBandeja)
				pedidoParaMostrar.Set();
			return 0;
		}

		var cliente = new ClienteDoPipe(ClienteDoPipe.NomePadrao);
		var janelaDoProduto = VersaoDoProduto.De(typeof(Program).Assembly);
		// The router is built from the window itself, which answers its window requests.
		Application.Run(new JanelaPrincipal(
			configuracao,
			new ConferenciaDeOrigem(configuracao.OrigensPermitidas),
			janela => new RoteadorDeMensagens(cliente, janelaDoProduto, janela),
			cliente,
			pedidoParaMostrar));
		GC.KeepAlive(instancia);
		return 0;
	}
}
