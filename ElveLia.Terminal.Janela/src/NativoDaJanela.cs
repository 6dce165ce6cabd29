using System.Runtime.InteropServices;

namespace ElveLia.Terminal.Janela;

/// <summary>
/// O mínimo de Win32 para a janela do Terminal: a alça de redimensionamento pela borda e o
/// limite do maximizado à área de trabalho do monitor.
/// </summary>
internal static class NativoDaJanela
{
    public const int WmNcHitTest = 0x0084;
    public const int WmNcLButtonDown = 0x00A1;
    public const int WmGetMinMaxInfo = 0x0024;

    public const int HtClient = 1;
    public const int HtCaption = 2;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;

    public const int WsMinimizeBox = 0x00020000;
    public const int WsSysMenu = 0x00080000;

    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, IntPtr lParam);

    /// <summary>
    /// Returns the hit-test code for a point in client coordinates; anything not within the border
    /// band is client area.
    /// </summary>
    public static int AlcaDaBorda(Point p, Size tamanho, int largura)
    {
        // Corners reach three times the border width along each edge, so a 6 px border gives 18 px
        // diagonal grips; corners are checked before plain edges so they win where both match.
        int canto = largura * 3;
        bool esq = p.X < largura, dir = p.X >= tamanho.Width - largura;
        bool cima = p.Y < largura, baixo = p.Y >= tamanho.Height - largura;
        bool cxEsq = p.X < canto, cxDir = p.X >= tamanho.Width - canto;
        bool cxCima = p.Y < canto, cxBaixo = p.Y >= tamanho.Height - canto;

        if (cima && cxEsq || esq && cxCima) return HtTopLeft;
        if (cima && cxDir || dir && cxCima) return HtTopRight;
        if (baixo && cxEsq || esq && cxBaixo) return HtBottomLeft;
        if (baixo && cxDir || dir && cxBaixo) return HtBottomRight;
        if (esq) return HtLeft;
        if (dir) return HtRight;
        if (cima) return HtTop;
        if (baixo) return HtBottom;
        return HtClient;
    }

    /// <summary>
    /// WM_GETMINMAXINFO: o tamanho máximo é a área de trabalho do monitor (sem a barra de
    /// tarefas), e a posição máxima é a da área de trabalho relativa ao monitor.
    /// </summary>
    public static void LimitarMaximizadoAAreaDeTrabalho(IntPtr lParam, Screen tela)
    {
        // The structure is read, edited and written back in place because Windows reads the result
        // from the same pointer.
        var info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
        var area = tela.WorkingArea;
        var monitor = tela.Bounds;

        // The maximized position is relative to the monitor, not the virtual desktop, so a taskbar
        // on the top or left shifts it by the work area's offset.
        info.PosicaoMaxima = new Ponto { X = area.X - monitor.X, Y = area.Y - monitor.Y };
        info.TamanhoMaximo = new Ponto { X = area.Width, Y = area.Height };
        Marshal.StructureToPtr(info, lParam, false);
    }

    /// <summary>
    /// Field order must match MINMAXINFO exactly, since marshalling is sequential and by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo
    {
        public Ponto Reservado;
        public Ponto TamanhoMaximo;
        public Ponto PosicaoMaxima;
        public Ponto RastroMinimo;
        public Ponto RastroMaximo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Ponto
    {
        public int X;
        public int Y;
    }
}
