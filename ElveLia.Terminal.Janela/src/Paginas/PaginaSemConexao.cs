using System;
using System.IO;
using System.Net;
using System.Text.Json;

namespace ElveLia.Terminal.Janela.Paginas;

/// <summary>
/// Monta a página de "não foi possível conectar" com o endereço e o motivo do
/// erro no lugar — a pessoa lê o que houve sem abrir o olho perito do
/// navegador.
///
/// Os dois valores saem escapados: o motivo para não virar HTML, e o
/// endereço para não quebrar a string do script. A codificação de HTML não
/// protege um valor colocado DENTRO de uma string de JavaScript, por isso o
/// endereço vai por JSON.
/// </summary>
internal static class PaginaSemConexao
{
    /// <summary>Recurso embutido com a tela, os estilos e a conversa com a ponte.</summary>
    private const string Recurso = "ElveLia.Terminal.Janela.Paginas.sem-conexao.html";

    /// <summary>
    /// Fills the embedded template; each placeholder is replaced at every occurrence, and a
    /// template without one of them keeps the other value unchanged.
    /// </summary>
    public static string Montar(string pdvUrl, string detalhe)
    {
        // Serializing yields a quoted JavaScript string literal, so the template must place
        // {{DESTINO}} without surrounding quotes.
        string json = JsonSerializer.Serialize(pdvUrl);
        // WebUtility.HtmlEncode cobre & < > " ' — o suficiente para o valor
        // cair no texto da página sem virar marcação nem quebrar o atributo.
        return Modelo.Value
            .Replace("{{DESTINO}}", json, StringComparison.Ordinal)
            .Replace("{{DETALHE}}", WebUtility.HtmlEncode(detalhe), StringComparison.Ordinal);
    }

    // Lida uma vez e guardada: cada montagem da página reaproveita o texto
    // do recurso em vez de lê-lo de novo.
    private static readonly Lazy<string> Modelo = new(() =>
    {
        using Stream fonte = typeof(PaginaSemConexao).Assembly.GetManifestResourceStream(Recurso)
            ?? throw new InvalidOperationException($"Recurso embutido ausente: {Recurso}");
        // StreamReader detects the encoding from a byte order mark and otherwise reads UTF-8.
        using var leitor = new StreamReader(fonte);
        return leitor.ReadToEnd();
    });
}
