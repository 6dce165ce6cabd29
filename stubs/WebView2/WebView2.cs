// Substituto do runtime do Edge WebView2 (um navegador) fora do Windows: não é um navegador. O controle busca a
// página por HTTP e mostra o texto dela; NavigateToString mostra a página dada. Cada linha da entrada padrão é
// uma mensagem que a página mostrada manda (WebMessageReceived), menos a linha `_blank <endereço>`, que é um link
// com target="_blank" clicado na página (NewWindowRequested com o endereço). PostWebMessageAsJson escreve a
// mensagem na saída padrão e a mostra. As navegações disparam NavigationStarting e NavigationCompleted com o
// resultado de verdade: o status HTTP, ou o erro de uma conexão recusada.
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class WebView2RuntimeNotFoundException(string mensagem) : Exception(mensagem);

    public sealed class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
    {
        public string? AdditionalBrowserArguments { get; } = additionalBrowserArguments;
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null,
            CoreWebView2EnvironmentOptions? options = null) => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        Timeout,
        ConnectionAborted,
        CannotConnect,
        HostNameNotResolved,
        OperationCanceled,
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(ulong navigationId, string uri) : EventArgs
    {
        public ulong NavigationId { get; } = navigationId;
        public string Uri { get; } = uri;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, int httpStatusCode,
        CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
    {
        public ulong NavigationId { get; } = navigationId;
        public bool IsSuccess { get; } = isSuccess;
        public int HttpStatusCode { get; } = httpStatusCode;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = webMessageAsJson;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        private readonly TextBox _tela;
        private ulong _ultimaNavegacao;

        internal CoreWebView2(TextBox tela)
        {
            _tela = tela;
        }

        public CoreWebView2Settings Settings { get; } = new();

        /// <summary>O endereço da página mostrada; about:blank para a de NavigateToString.</summary>
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        public async void Navigate(string uri)
        {
            var id = Comecar(uri);
            int status = 0;
            var erro = CoreWebView2WebErrorStatus.Unknown;
            string texto;
            try
            {
                using var resposta = await Http.GetAsync(uri);
                status = (int)resposta.StatusCode;
                texto = await resposta.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException e)
            {
                erro = e.InnerException is WebException { Status: WebExceptionStatus.NameResolutionFailure }
                    ? CoreWebView2WebErrorStatus.HostNameNotResolved
                    : CoreWebView2WebErrorStatus.CannotConnect;
                texto = e.InnerException?.Message ?? e.Message;
            }
            catch (TaskCanceledException e)
            {
                erro = CoreWebView2WebErrorStatus.Timeout;
                texto = e.Message;
            }
            if (id != _ultimaNavegacao)
                return;
            Source = uri;
            Mostrar($"{uri}\n\n{Texto(texto)}");
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, status is >= 200 and < 300, status, erro));
        }

        public void NavigateToString(string htmlContent)
        {
            var id = Comecar("about:blank");
            Source = "about:blank";
            Mostrar(Texto(htmlContent));
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, true, 0, CoreWebView2WebErrorStatus.Unknown));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
            _tela.AppendText("\r\n← " + webMessageAsJson);
        }

        private void Mostrar(string texto) => _tela.Text = texto.Replace("\n", "\r\n");

        /// <summary>Uma mensagem que a página mostrada mandou.</summary>
        internal void Receber(string json) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));

        /// <summary>Um link com target="_blank" clicado na página mostrada; sem Handled, nada se abre aqui.</summary>
        internal void PedirNovaJanela(string uri) =>
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));

        private ulong Comecar(string uri)
        {
            var id = ++_ultimaNavegacao;
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(id, uri));
            return id;
        }

        /// <summary>O texto da página: sem estilos e sem marcas (o texto dos scripts fica à vista).</summary>
        private static string Texto(string html)
        {
            var semCodigo = Regex.Replace(html, @"<style\b.*?</style>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var semMarcas = Regex.Replace(semCodigo, @"<[^>]*>", "");
            return WebUtility.HtmlDecode(Regex.Replace(semMarcas, @"\n\s*\n+", "\n\n")).Trim();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>O controle: uma caixa de texto com o que a página mostra.</summary>
    public class WebView2 : Control
    {
        private const string LinkEmNovaJanela = "_blank ";

        private readonly TextBox _tela = new()
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 11),
        };

        public WebView2()
        {
            Controls.Add(_tela);
            // O TextBox do Mono volta à altura de uma linha quando cria o identificador, depois do evento HandleCreated:
            // o Dock é refeito em seguida, para a página encher o controle desde a primeira vez que aparece.
            _tela.HandleCreated += (_, _) => BeginInvoke(new Action(PerformLayout));
            _tela.KeyDown += (_, e) => OnKeyDown(e);
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is null)
            {
                var nucleo = new CoreWebView2(_tela);
                CoreWebView2 = nucleo;
                var entrada = new Thread(() =>
                {
                    for (string? linha; (linha = Console.In.ReadLine()) is not null;)
                    {
                        var mensagem = linha;
                        if (mensagem.Trim().Length == 0 || !IsHandleCreated)
                            continue;
                        if (mensagem.StartsWith(LinkEmNovaJanela, StringComparison.Ordinal))
                            BeginInvoke(new Action(() => nucleo.PedirNovaJanela(mensagem.Substring(LinkEmNovaJanela.Length).Trim())));
                        else
                            BeginInvoke(new Action(() => nucleo.Receber(mensagem)));
                    }
                }) { IsBackground = true };
                entrada.Start();
            }
            return Task.CompletedTask;
        }
    }
}
