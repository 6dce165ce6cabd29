using System.Text;
using ElveLia.Terminal.Nucleo.Fila;

namespace ElveLia.Terminal.Agente.Configuracao;

/// <summary>
/// As confirmacoes pendentes, lidas do arquivo e regravadas a cada mudanca na lista.
///
/// <para>Escrita de arquivo temporario e move, com flush forcado: a lista nao pode
/// nascer pela metade. Se a pasta nao pode ser escrita, o agente registra o erro e
/// segue sem o arquivo.</para>
/// </summary>
public sealed class ArquivoDeConfirmacoesPendentes : IArmazemDeConfirmacoes
{
    public const string NomeDoArquivo = "confirmacoes-pendentes.json";
    /// <summary>
    /// Cap passed to the reader; writing does not cap the list.
    /// </summary>
    public const int Maximo = 100;

    /// <summary>
    /// Written without a BOM; reading goes through Encoding.UTF8, which also accepts one.
    /// </summary>
    private static readonly UTF8Encoding Utf8SemBom = new(false);

    private readonly OpcoesDoAgente _opcoes;
    private readonly ILogger<ArquivoDeConfirmacoesPendentes> _log;

    // Carregar e Gravar podem correr em threads distintas: um de cada vez sobre o arquivo e o .tmp.
    private readonly Lock _trava = new();

    public ArquivoDeConfirmacoesPendentes(OpcoesDoAgente opcoes, ILogger<ArquivoDeConfirmacoesPendentes> log)
    {
        _opcoes = opcoes;
        _log = log;
    }

    public string Caminho => Path.Combine(_opcoes.PastaDeDados, NomeDoArquivo);

    public IReadOnlyList<ConfirmacaoPendente> Carregar()
    {
        lock (_trava)
        {
            try
            {
                // A missing file means no pending confirmations, not an error.
                return File.Exists(Caminho) ? FormatoDasConfirmacoes.Ler(File.ReadAllText(Caminho, Encoding.UTF8), Maximo) : [];
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.LogError(e, "Nao foi possivel ler {Arquivo}: trabalho impresso antes do reinicio pode sair em dobro.",
                    NomeDoArquivo);
                return [];
            }
        }
    }

    /// <summary>
    /// Replaces the whole file with the given list; errors are logged and swallowed, so the caller
    /// is never told of a failed write.
    /// </summary>
    public void Gravar(IReadOnlyCollection<ConfirmacaoPendente> pendentes)
    {
        lock (_trava)
        {
            try
            {
                // An empty list deletes the file; File.Delete does not throw when it is already
                // gone.
                if (pendentes.Count == 0)
                {
                    File.Delete(Caminho);
                    return;
                }

                var temporario = Caminho + ".tmp";
                using (var saida = new FileStream(temporario, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    saida.Write(Utf8SemBom.GetBytes(FormatoDasConfirmacoes.Escrever(pendentes)));
                    // Antes do rename: sem isto, uma queda de energia logo apos deixava o
                    // arquivo renomeado mas VAZIO no disco.
                    saida.Flush(flushToDisk: true);
                }
                // Overwrite replaces the old list in one step, so a reader sees either the old
                // list or the new one, never a mix.
                File.Move(temporario, Caminho, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.LogError(e, "Nao foi possivel gravar {Arquivo}: um reinicio agora pode imprimir em dobro.", NomeDoArquivo);
            }
        }
    }
}
