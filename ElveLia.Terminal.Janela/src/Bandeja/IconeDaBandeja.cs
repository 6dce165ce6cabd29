using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElveLia.Terminal.Janela.Ponte;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;
using ElveLia.Terminal.Nucleo.Fila;

namespace ElveLia.Terminal.Janela.Bandeja;

/// <summary>
/// O ícone do agente na bandeja, com o estado do servidor e das impressoras
/// no menu.
///
/// Esta máquina é de fundo: costuma não ter janela nenhuma aberta, e sem o
/// ícone o balcão não sabe se o agente ainda está ali. Tem que dar para ver
/// se está tudo em ordem sem abrir nada.
/// </summary>
internal sealed class IconeDaBandeja : IDisposable
{
    /// <summary>
    /// Timer.Interval takes whole milliseconds as int, so 30 seconds becomes 30000.
    /// </summary>
    public static readonly TimeSpan IntervaloDaDica = TimeSpan.FromSeconds(30);

    // Dois segundos: a dica do ícone não pode ficar presa esperando o Agente.
    private static readonly TimeSpan TempoDoPipe = TimeSpan.FromSeconds(2);

    private readonly ClienteDoPipe _pipe;
    private readonly string _titulo;
    private readonly NotifyIcon _icone;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _servidor;
    private readonly ToolStripMenuItem _impressoras;
    private readonly System.Windows.Forms.Timer _relogio;
    /// <summary>
    /// Only touched on the UI thread, since every await here resumes there, so a plain bool is
    /// enough as a guard.
    /// </summary>
    private bool _lendo;

    public IconeDaBandeja(
        ClienteDoPipe pipe,
        System.Drawing.Icon icone,
        string titulo,
        Action abrir,
        Action sair)
    {
        _pipe = pipe;
        _titulo = titulo;

        _icone = new NotifyIcon
        {
            Icon = icone,
            Text = titulo,
            Visible = true,
        };

        // O duplo clique chama o PDV, que é o que o balconista quer ver no
        // balcão; o menu é de quem precisa olhar por dentro.
        _icone.DoubleClick += (_, _) => abrir();

        _menu = new ContextMenuStrip();
        _servidor = new ToolStripMenuItem { Enabled = false };
        _impressoras = new ToolStripMenuItem { Enabled = false };

        _menu.Items.Add(new ToolStripMenuItem("Abrir o PDV", null, (_, _) => abrir())
        {
            Font = new System.Drawing.Font(_menu.Font, System.Drawing.FontStyle.Bold),
        });
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(_servidor);
        _menu.Items.Add(_impressoras);
        _menu.Items.Add(new ToolStripMenuItem("Reiniciar o agente", null, async (_, _) => await ReiniciarAgenteAsync()));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("Sair", null, (_, _) => sair()));

        // Lê o estado a cada vez que o menu abre, além do relógio — assim um
        // clique do plantonista mostra o número de agora, não o de meio
        // minuto atrás.
        _menu.Opening += async (_, _) => await AtualizarAsync();

        _icone.ContextMenuStrip = _menu;

        // The timer ticks on the UI thread, which lets the handlers below update menu items
        // directly.
        _relogio = new System.Windows.Forms.Timer { Interval = (int)IntervaloDaDica.TotalMilliseconds };
        _relogio.Tick += async (_, _) => await AtualizarAsync();
        _relogio.Start();

        // A dica também lê ao abrir: o ícone já nasce contando.
        _ = AtualizarAsync();
    }

    /// <summary>
    /// Hiding the icon before disposing removes it from the tray right away instead of leaving a
    /// ghost until the mouse passes over it.
    /// </summary>
    public void Dispose()
    {
        _relogio.Stop();
        _relogio.Dispose();
        _icone.Visible = false;
        _icone.Dispose();
        _menu.Dispose();
    }

    private async Task AtualizarAsync()
    {
        // O relógio pode disparar de novo antes de a leitura anterior acabar —
        // sem isso duas leituras disputariam a mesma conexão com o pipe.
        if (_lendo)
        {
            return;
        }

        _lendo = true;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the menu items
            // and NotifyIcon require.
            RespostaDaPonte resposta = await _pipe
                .PerguntarAsync(NovoPedido(TiposDaPonte.AgenteEstado), TempoDoPipe, CancellationToken.None)
                .ConfigureAwait(true);

            (string servidor, string impressoras) =
                ResumoDoAgente.Compor(LerEstado(resposta));

            _servidor.Text = servidor;
            _impressoras.Text = impressoras;

            // 63 caracteres é o teto do NotifyIcon no .NET Framework (e no Mono): o texto é
            // cortado ali, e o título vem inteiro ANTES dos números.
            string dica = $"{_titulo}\n{servidor}\n{impressoras}";
            // A 100-character text keeps only its first 63, so a long title pushes the printer
            // line out first.
            _icone.Text = dica.Length <= 63 ? dica : dica[..63];
        }
        catch (Exception e)
        {
            // O Agente não responde (ainda subindo, ou caiu): o ícone segue o
            // último texto bom.
            System.Diagnostics.Trace.TraceWarning(
                "Nao foi possivel ler o estado do agente para a bandeja: " + e.Message);
        }
        finally
        {
            // Reset in finally so a timeout or error never leaves later reads blocked for good.
            _lendo = false;
        }
    }

    /// <summary>
    /// O que o plantonista faz na máquina parada: pedir o reinício sem abrir
    /// Serviços nem reiniciar o servidor inteiro.
    /// </summary>
    private async Task ReiniciarAgenteAsync()
    {
        try
        {
            RespostaDaPonte resposta = await _pipe
                .PerguntarAsync(NovoPedido(TiposDaPonte.AgenteReiniciar), TempoDoPipe, CancellationToken.None)
                .ConfigureAwait(true);

            // A response with Ok false but no Erro falls back to the generic message.
            if (!resposta.Ok)
            {
                _icone.ShowBalloonTip(5000, _titulo, resposta.Erro?.Mensagem ?? "O agente não respondeu.", ToolTipIcon.Warning);
                return;
            }

            _icone.ShowBalloonTip(5000, _titulo, "O agente está reiniciando. A impressão volta em alguns segundos.", ToolTipIcon.Info);
        }
        catch (Exception e)
        {
            // A timeout or a pipe failure comes back as a failed envelope and shows the balloon
            // above; only the unexpected reaches this trace.
            System.Diagnostics.Trace.TraceWarning(
                "Nao foi possivel pedir o reinicio do agente: " + e.Message);
        }
    }

    /// <summary>
    /// "N" format gives 32 hex digits with no hyphens, used as the request id.
    /// </summary>
    private static PedidoDaPonte NovoPedido(string tipo) =>
        new(Guid.NewGuid().ToString("N"), tipo, null);

    /// <summary>
    /// O estado vem num pedido NOSSO ao Agente, pelo contrato compartilhado —
    /// desserializar é leitura de resposta nossa, não de payload de terceiro.
    /// </summary>
    private static EstadoDoAgente? LerEstado(RespostaDaPonte resposta)
    {
        // Anything other than a JSON object, such as null or an array, counts as unknown state,
        // and Compor receives null.
        if (!resposta.Ok || resposta.Dados is not { ValueKind: JsonValueKind.Object } dados)
        {
            return null;
        }

        try
        {
            // Only a malformed shape is swallowed; other exceptions reach AtualizarAsync's catch
            // and keep the last text.
            return dados.Deserialize<EstadoDoAgente>(OpcoesJson.Padrao);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
