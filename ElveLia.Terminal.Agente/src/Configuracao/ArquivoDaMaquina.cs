/*
 * Answers IFonteDaMaquina by combining, on every Ler call, the PDV name read from maquina.json in
 * the data folder with the printer list queried from the Windows spooler at that moment. A missing
 * file gives a null name. An I/O or access error is logged and also gives null, so the printers
 * are still reported. Other exceptions from parsing or the spooler are not caught here.
 */
using System.Text;
using ElveLia.Terminal.Agente.Adaptadores.Windows;
using ElveLia.Terminal.Nucleo.Fila;

namespace ElveLia.Terminal.Agente.Configuracao;

/// <summary>
/// O nome desta maquina, lido do maquina.json, e a lista de impressoras, descoberta agora no spooler.
/// </summary>
public sealed class ArquivoDaMaquina : IFonteDaMaquina
{
    private readonly OpcoesDoAgente _opcoes;
    private readonly ILogger<ArquivoDaMaquina> _log;

    public ArquivoDaMaquina(OpcoesDoAgente opcoes, ILogger<ArquivoDaMaquina> log)
    {
        _opcoes = opcoes;
        _log = log;
    }

    public string Caminho => Path.Combine(_opcoes.PastaDeDados, FormatoDoArquivoDaMaquina.NomeDoArquivo);

    public LeituraDaMaquina Ler() =>
        new(LerNome(), SpoolerDoWindows.ListarImpressoras());

    private string? LerNome()
    {
        try
        {
            return File.Exists(Caminho) ? FormatoDoArquivoDaMaquina.LerNome(File.ReadAllText(Caminho, Encoding.UTF8)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(e, "Nao foi possivel ler {Arquivo}: o nome deste PDV nao vai ao servidor.", FormatoDoArquivoDaMaquina.NomeDoArquivo);
            return null;
        }
    }
}
