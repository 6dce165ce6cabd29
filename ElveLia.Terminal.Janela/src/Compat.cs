using System.Diagnostics;

namespace System.Windows.Forms
{
    /// <summary>Os modos de DPI do WinForms do .NET moderno, que o .NET Framework não tem.</summary>
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }
}

/// <summary>
/// O que o .NET Framework ainda não tem e a janela chama como no .NET moderno. Fica no espaço de nomes global
/// para valer em todos os arquivos da janela.
/// </summary>
internal static class Compat
{
    extension(Environment)
    {
        /// <summary>Milissegundos num contador que não volta a zero.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    extension(Application)
    {
        /// <summary>
        /// No .NET Framework o modo de DPI vem da configuração do aplicativo, não de uma chamada: nada muda
        /// aqui, e a resposta é false, como a do .NET quando o modo já está decidido.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode modo) => false;
    }

    extension(string texto)
    {
        public string Replace(string antigo, string novo, StringComparison comparacao)
        {
            var resultado = new System.Text.StringBuilder();
            var inicio = 0;
            for (int achado; (achado = texto.IndexOf(antigo, inicio, comparacao)) >= 0; inicio = achado + antigo.Length)
                resultado.Append(texto, inicio, achado - inicio).Append(novo);
            return resultado.Append(texto, inicio, texto.Length - inicio).ToString();
        }
    }
}
