using System.Diagnostics;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ElveLia.Terminal.Janela.Bandeja;
using ElveLia.Terminal.Janela.Paginas;
using ElveLia.Terminal.Janela.Ponte;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;
using static ElveLia.Terminal.Janela.NativoDaJanela;

namespace ElveLia.Terminal.Janela;

internal sealed class JanelaPrincipal : Form, IAtendenteDaJanela
{
    private const string MensagemSemRuntime =
        "Este computador não tem o Microsoft Edge WebView2 Runtime, que o ElveLia Terminal usa para mostrar o PDV.\n\n" +
        "Instale o \"Microsoft Edge WebView2 Runtime\" (versão Evergreen, x64), disponível na página oficial da " +
        "Microsoft (developer.microsoft.com/microsoft-edge/webview2), e abra o ElveLia Terminal de novo.";

    private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };
    private readonly ConfiguracaoDaJanela _configuracao;
    private readonly ConferenciaDeOrigem _origens;
    private readonly RoteadorDeMensagens _roteador;
    private ulong _ultimaNavegacao;

    private bool _telaCheia;
    private FormWindowState _estadoAntesDaTelaCheia;
    private bool _semBorda;
    private FormBorderStyle BordaNormal => _semBorda ? FormBorderStyle.None : FormBorderStyle.Sizable;
    private const int LarguraDaMoldura = 4;

    // ---- molde: caixa nomeada do layout --------------------------------
    private const string MoldeNormal = "normal";
    private string _molde = MoldeNormal;
    private Rectangle _limitesAntesDoMolde;
    private FormWindowState _estadoAntesDoMolde;
    private bool _telaCheiaAntesDoMolde;
    private Size _tamanhoMinimoAntesDoMolde;

    private bool _fecharAoResponder;    // a página pediu para fechar depois da resposta
    private readonly IconeDaBandeja _bandeja;
    private bool _sairDeVerdade;        // X esconde na bandeja
    private bool _comecarNaBandeja;
    private bool _iniciada;             // voltar da bandeja não navega duas vezes

    private RegisteredWaitHandle? _esperaDoPedidoParaMostrar;

    private long _ultimoAtalhoDaTelaCheia;

    public JanelaPrincipal(ConfiguracaoDaJanela configuracao, ConferenciaDeOrigem origens, Func<IAtendenteDaJanela, RoteadorDeMensagens> criarRoteador, ClienteDoPipe pipe, EventWaitHandle pedidoParaMostrar)
    {
        _configuracao = configuracao;
        _origens = origens;
        _roteador = criarRoteador(this);

        Text = "PDV";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        MinimumSize = new Size(800, 600);
        // Shown around the page while the resize frame Padding is visible and before the browser
        // paints.
        BackColor = Color.FromArgb(138, 145, 156);   // mesma cor do aro do PDV
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        Controls.Add(_webView);

        _webView.KeyDown += AoTeclarNoNavegador;
        Load += AoCarregar;
        FormClosing += AoFechar;

        _comecarNaBandeja = configuracao.IniciarNaBandeja;
        _bandeja = new IconeDaBandeja(pipe, Icon, Text, () => MostrarDaBandeja(), () => Sair());
        // Unregistering the wait stops the thread-pool callback from calling into a disposed form.
        FormClosed += (_, _) =>
        {
            _esperaDoPedidoParaMostrar?.Unregister(null);
            _bandeja.Dispose();
        };
        // The callback runs on a thread-pool thread, so it only queues MostrarDaBandeja onto the
        // UI thread; without a handle BeginInvoke would throw, so the request is dropped.
        _esperaDoPedidoParaMostrar = ThreadPool.RegisterWaitForSingleObject(
            pedidoParaMostrar,
            (_, _) => { if (!IsDisposed && IsHandleCreated) { BeginInvoke(new Action(MostrarDaBandeja)); } },
            null, Timeout.Infinite, false);
    }

    protected override void SetVisibleCore(bool value)
    {
        // WinForms calls this when Application.Run first shows the form; intercepting it once is
        // the only way to start hidden without a visible flash.
        if (value && _comecarNaBandeja)
        {
            // Começar na bandeja: cria o identificador sem mostrar a janela, inicia o navegador escondido e só mostra quando pedirem.
            _comecarNaBandeja = false;
            if (!IsHandleCreated) { CreateHandle(); }
            // Reading Handle forces the WebView2 control's window to exist so the browser can
            // initialise while the form stays hidden.
            _ = _webView.Handle;
            base.SetVisibleCore(false);
            // Load does not fire while the form is hidden, so initialisation is queued here
            // instead; _iniciada keeps the later Load from starting it again.
            BeginInvoke(new Action(async () => await IniciarUmaVezAsync()));
            return;
        }

        base.SetVisibleCore(value);
    }

    // ---- janela <-> bandeja --------------------------------------------
    private void AoFechar(object? sender, FormClosingEventArgs e)
    {
        // Only the user's close (the X, Alt+F4) is turned into hide; Sair, shutdown and
        // Application.Exit close for real.
        if (e.CloseReason == CloseReason.UserClosing && !_sairDeVerdade)
        {
            e.Cancel = true;
            Hide();
        }
    }

    private void MostrarDaBandeja()
    {
        if (IsDisposed) { return; }
        if (!Visible) { Show(); }                                // escondida na bandeja
        if (WindowState == FormWindowState.Minimized)            // volta maximizada na tela cheia, normal fora dela
        { WindowState = _telaCheia ? FormWindowState.Maximized : FormWindowState.Normal; }
        Activate();
        BringToFront();
    }

    /// <summary>Fecha de verdade, sem esconder na bandeja.</summary>
    private void Sair() { _sairDeVerdade = true; Close(); }

    // ---- Alt+Enter: tela cheia ---------------------------------------------
    /// <summary>
    /// ProcessCmdKey pega o atalho Alt+Enter antes de a tecla seguir para o controle com foco.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Alt | Keys.Enter))
        {
            AlternarTelaCheiaPeloAtalho();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    // Com o foco no WebView2 o atalho chega pelo KeyDown do controle; a troca roda depois, fora do evento.
    private void AoTeclarNoNavegador(object? sender, KeyEventArgs e)
    {
        if (e.KeyData != (Keys.Alt | Keys.Enter)) { return; }
        e.Handled = true;
        BeginInvoke(new Action(AlternarTelaCheiaPeloAtalho));
    }

    private void AlternarTelaCheiaPeloAtalho()
    {
        var agora = Environment.TickCount64;
        // Example: ProcessCmdKey at tick 1000 and the queued KeyDown copy at 1010 differ by 10 ms,
        // below 400, so the second toggle is ignored.
        if (agora - _ultimoAtalhoDaTelaCheia < 400) { return; }   // debounce: ProcessCmdKey e o KeyDown do navegador podem chegar juntos
        _ultimoAtalhoDaTelaCheia = agora;
        AlternarTelaCheia();
        // Only user-driven toggles are saved; the startup toggle from configuration is not written
        // back.
        GuardarEscolha();
    }

    // ---- navegação ------------------------------------------
    private async void AoCarregar(object? sender, EventArgs e) => await IniciarUmaVezAsync();

    private async Task IniciarUmaVezAsync()
    {
        if (_iniciada) { return; }
        _iniciada = true;
        // Applied before the browser starts so the first page already appears fullscreen.
        if (_configuracao.TelaCheia) { AlternarTelaCheia(); }

        try { await IniciarNavegadorAsync(); }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(this, MensagemSemRuntime, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // sem o runtime não há o que mostrar: fecha
            Sair();
        }
        catch (Exception erro)
        {
            MessageBox.Show(this, $"O ElveLia Terminal não conseguiu abrir o navegador interno:\n\n{erro.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Sair();
        }
    }

    private async Task IniciarNavegadorAsync()
    {
        var dadosDoUsuario = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElveLia", "Terminal", "WebView2");
        Directory.CreateDirectory(dadosDoUsuario);

        // Keeps timers and rendering running while the window is hidden in the tray or covered,
        // and lets the page play sound without a click.
        var opcoes = new CoreWebView2EnvironmentOptions("--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --autoplay-policy=no-user-gesture-required");
        var ambiente = await CoreWebView2Environment.CreateAsync(null, dadosDoUsuario, opcoes);

        await _webView.EnsureCoreWebView2Async(ambiente);
        var navegador = _webView.CoreWebView2;

        navegador.Settings.AreDevToolsEnabled = false;
        navegador.Settings.AreDefaultContextMenusEnabled = false;
        navegador.Settings.IsStatusBarEnabled = false;

        navegador.WebMessageReceived += AoReceberMensagem;
        // Nova navegação = página nova; não herda a janela sem borda da página anterior.
        navegador.NavigationStarting += (_, inicio) => { _ultimaNavegacao = inicio.NavigationId; DefinirSemBorda(false); };
        navegador.NavigationCompleted += AoTerminarNavegacao;
        navegador.NewWindowRequested += AoPedirNovaJanela;   // target="_blank"

        navegador.Navigate(_configuracao.PdvUrl);
    }

    private async void AoReceberMensagem(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Messages from any page outside the approved origins get no answer at all.
            if (!_origens.Permitida(e.Source)) { return; }     // origem sempre conferida

            var resposta = await _roteador.AtenderAsync(e.WebMessageAsJson, CancellationToken.None);
            // Pedido de fechar: primeiro a resposta chega à página, depois a janela fecha.
            var fecharDepois = _fecharAoResponder;
            _fecharAoResponder = false;

            var conteudo = _webView.CoreWebView2;
            // A checagem cobre o que mudou durante o atendimento; depois desta linha o método é síncrono até PostWebMessageAsJson.
            if (IsDisposed || conteudo is null || !_origens.Permitida(conteudo.Source)) { return; }   // saiu da origem enquanto o pedido rodava
            conteudo.PostWebMessageAsJson(Envelope.Serializar(resposta));
            if (fecharDepois)
            {
                // Dá tempo de a mensagem chegar à página antes de fechar
                await Task.Delay(TimeSpan.FromMilliseconds(300));
                if (!IsDisposed) { Sair(); }
            }
        }
        catch (Exception erro)
        {
            Trace.TraceError($"Falha ao responder a pagina: {erro}");
        }
    }

    // ---- falha de carregamento > a página de "sem conexão" do terminal
    private void AoTerminarNavegacao(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!FalhaDeNavegacao.DeveMostrarSemConexao(e.NavigationId, _ultimaNavegacao, e.IsSuccess, e.WebErrorStatus.ToString(), e.HttpStatusCode))
        { return; }

        // A nonzero HTTP status is more specific than the web error status, so it is shown first.
        var motivo = e.HttpStatusCode > 0 ? $"HTTP {e.HttpStatusCode}" : e.WebErrorStatus.ToString();
        // NavigateToString fires NavigationStarting too, so this offline page also resets the
        // borderless state.
        _webView.CoreWebView2.NavigateToString(PaginaSemConexao.Montar(_configuracao.PdvUrl, motivo));
    }

    // ---- target="_blank" ------------------------------------------
    // Origem permitida abre aqui mesmo; http/https de fora vai para o navegador do sistema.
    private void AoPedirNovaJanela(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Always handled, so the browser never opens its own popup window; non-http(s) links are
        // silently dropped.
        e.Handled = true;
        if (_origens.Permitida(e.Uri))
        {
            _webView.CoreWebView2.Navigate(e.Uri);
            return;
        }
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var destino) && destino.Scheme is "https" or "http")
        {
            try { Process.Start(new ProcessStartInfo(destino.AbsoluteUri) { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception erro)
            { Trace.TraceWarning($"Nao foi possivel abrir {destino} no navegador do sistema: {erro.Message}"); }
        }
    }

    // ---- IAtendenteDaJanela ------------------------------------------
    bool IAtendenteDaJanela.EmTelaCheia => _telaCheia;

    bool IAtendenteDaJanela.DefinirTelaCheia(bool? ligada)
    {
        // null means toggle; a value equal to the current state changes nothing but is still
        // saved.
        if (ligada is null || ligada != _telaCheia) { AlternarTelaCheia(); }
        GuardarEscolha();
        return _telaCheia;
    }

    void IAtendenteDaJanela.FecharDepoisDeResponder() { _fecharAoResponder = true; }

    void IAtendenteDaJanela.Minimizar() => WindowState = FormWindowState.Minimized;

    string IAtendenteDaJanela.Molde => _molde;

    string IAtendenteDaJanela.DefinirMolde(string molde)
    {
        if (molde == MoldeNormal)
        {
            SairDoMolde(restaurarTelaCheia: true);
            return _molde;
        }

        // The pre-dock state is captured only when leaving normal, so switching from one dock
        // layout to another keeps the original state to return to.
        if (_molde == MoldeNormal)   // 1ª vez: lembrar como estava, antes da tela cheia
        {
            _telaCheiaAntesDoMolde = _telaCheia;
            if (_telaCheia) { AlternarTelaCheia(); }
            _estadoAntesDoMolde = WindowState;
            // When maximized, Bounds is the maximized rectangle; RestoreBounds holds the size to
            // go back to.
            _limitesAntesDoMolde = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            _tamanhoMinimoAntesDoMolde = MinimumSize;
        }

        var area = Screen.FromControl(this).WorkingArea;
        var alvo = MoldeDaJanela.Calcular(new Retangulo(area.X, area.Y, area.Width, area.Height), molde);

        MinimumSize = Size.Empty;                       // o mínimo da janela não cabe nos moldes
        FormBorderStyle = FormBorderStyle.None;         // sem borda, como na tela cheia
        WindowState = FormWindowState.Normal;           // maximizada não aceita os limites novos
        Bounds = new Rectangle(alvo.X, alvo.Y, alvo.Largura, alvo.Altura);
        _molde = molde;
        return _molde;
    }

    private void SairDoMolde(bool restaurarTelaCheia)
    {
        if (_molde == MoldeNormal) { return; }

        _molde = MoldeNormal;
        // moldes ficam sem borda; ao sair volta a borda normal.
        FormBorderStyle = BordaNormal;
        MinimumSize = _tamanhoMinimoAntesDoMolde;
        WindowState = FormWindowState.Normal;
        // Bounds is set while Normal, then the saved state is reapplied, so a window that was
        // maximized keeps its normal size underneath.
        Bounds = _limitesAntesDoMolde;
        WindowState = _estadoAntesDoMolde;

        // Only a deliberate return to normal restores fullscreen; AlternarTelaCheia calls this
        // with false to avoid toggling recursively.
        if (restaurarTelaCheia && _telaCheiaAntesDoMolde && !_telaCheia) { AlternarTelaCheia(); }
    }

    private void GuardarEscolha()
    {
        // Falhar ao guardar não derruba o terminal, mas não pode passar em branco.
        if (!PreferenciaDaJanela.GravarTelaCheia(_configuracao.CaminhoDaPreferencia, _telaCheia))
        { Trace.TraceWarning($"Nao foi possivel guardar a tela cheia em {_configuracao.CaminhoDaPreferencia}."); }
    }

    /// <summary>
    /// Tela cheia: FormBorderStyle = None e maximizada. Passar por Normal antes de maximizar
    /// faz o Windows refazer o tamanho já sem a borda.
    /// </summary>
    private void AlternarTelaCheia()
    {
        // Leaving the dock first makes _estadoAntesDaTelaCheia record the pre-dock state, not the
        // dock's Normal.
        SairDoMolde(restaurarTelaCheia: false);   // tela cheia vence o molde
        if (!_telaCheia)
        {
            _estadoAntesDaTelaCheia = WindowState;
            _telaCheia = true;
            FormBorderStyle = FormBorderStyle.None;   // antes de maximizar
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            _telaCheia = false;
            FormBorderStyle = BordaNormal;
            WindowState = FormWindowState.Normal;     // passa por Normal antes de repor o estado
            // When the saved state was Maximized, the Normal step makes Windows recompute the
            // maximized area with the border back.
            WindowState = _estadoAntesDaTelaCheia;
        }
        AtualizarMoldura();
    }

    bool IAtendenteDaJanela.DefinirSemBorda(bool ligada) => DefinirSemBorda(ligada);

    // Na tela cheia e nos moldes a borda já está escondida; a escolha vale quando sair deles.
    private bool DefinirSemBorda(bool ligada)
    {
        // Returning early also skips the window-state bounce, so repeated identical calls cause no
        // flicker.
        if (ligada == _semBorda) { return _semBorda; }

        _semBorda = ligada;
        // Na tela cheia a borda fica escondida de qualquer jeito e a borda correta volta no proprio AlternarTelaCheia.
        if (!_telaCheia && _molde == MoldeNormal)
        {
            var estado = WindowState;        // maximizada: passar por Normal para o Windows refazer a área com a borda nova
            FormBorderStyle = BordaNormal;
            if (estado == FormWindowState.Maximized)
            {
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
            }
        }
        AtualizarMoldura();
        return _semBorda;
    }

    /// <summary>Arrasta a janela sem borda, como se a página fosse a barra de título.</summary>
    void IAtendenteDaJanela.Arrastar()
    {
        // Dragging only makes sense for a borderless, normal-state window; elsewhere the system
        // would move a maximized or docked window out of place.
        if (!_semBorda || _telaCheia || _molde != MoldeNormal || WindowState != FormWindowState.Normal) { return; }

        // Depois do evento: se o botão já foi solto, era só um clique
        BeginInvoke(() =>
        {
            if (IsDisposed || (MouseButtons & MouseButtons.Left) == 0) { return; }  // soltou antes: clique simples
            ReleaseCapture();
            // Posing as a title-bar press hands the drag loop to Windows, including snapping and
            // multi-monitor moves.
            SendMessage(Handle, WmNcLButtonDown, HtCaption, IntPtr.Zero);
        });
    }

    bool IAtendenteDaJanela.Maximizada => !_telaCheia && WindowState == FormWindowState.Maximized;

    bool IAtendenteDaJanela.AlternarMaximizar()
    {
        if (_telaCheia)   // tela cheia vence o botao: soltar a tela cheia, nao maximizar em cima
        {
            AlternarTelaCheia();              // molde já tratado dentro dela (ver o cabeçalho)
            GuardarEscolha();
            // Leaving fullscreen returns to the pre-fullscreen state, which may be Normal; the
            // button's intent here is maximized without fullscreen.
            WindowState = FormWindowState.Maximized;
            AtualizarMoldura();
            return true;
        }
        SairDoMolde(restaurarTelaCheia: false);   // maximizar é outra escolha; o molde nasce do normal
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        AtualizarMoldura();
        return WindowState == FormWindowState.Maximized;
    }

    // Sem borda e em estado normal, uma moldura fina de Padding dá onde pegar para redimensionar; fora disso, nenhuma.
    private void AtualizarMoldura()
    {
        var comMoldura = _semBorda && !_telaCheia && _molde == MoldeNormal && WindowState == FormWindowState.Normal;
        Padding = comMoldura ? new Padding(LarguraDaMoldura) : Padding.Empty;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        AtualizarMoldura();
    }

    /// <summary>Mantém os estilos de minimizar e de menu de sistema também na janela sem borda.</summary>
    protected override CreateParams CreateParams
    {
        // WinForms drops these styles with FormBorderStyle.None; keeping them lets the taskbar
        // minimise and the system menu work.
        get { var p = base.CreateParams; p.Style |= WsMinimizeBox | WsSysMenu; return p; }
    }

    protected override void WndProc(ref Message m)
    {
        // The base result is needed first: only points WinForms reports as client area are
        // remapped below.
        base.WndProc(ref m);
        if (!_semBorda) { return; }

        // Na moldura fina, devolve ao Windows a alça de redimensionar da borda.
        if (m.Msg == WmNcHitTest && Padding != Padding.Empty && (int)m.Result == HtClient)
        {
            // LParam packs signed 16-bit screen coordinates; the short casts keep negative values
            // on monitors left of or above the primary.
            var ponto = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
            m.Result = (nint)AlcaDaBorda(ponto, ClientSize, LarguraDaMoldura);
            return;
        }

        // Maximizada sem borda fora da tela cheia: limita à área de trabalho do monitor.
        if (m.Msg == WmGetMinMaxInfo && !_telaCheia)
        { LimitarMaximizadoAAreaDeTrabalho(m.LParam, Screen.FromHandle(Handle)); }
    }
}
