/*
 * Builds the window settings from appsettings.json, an optional
 * appsettings.{DOTNET_ENVIRONMENT}.json beside it, a saved full-screen preference and the command
 * line. For each value the first non-null source wins: the environment file over the base file,
 * and the saved preference over both for full screen. Flags are read last and override everything.
 * A PdvUrl with no origin, or whose origin is not allowed, throws instead of being returned.
 */
using System.Text.Json;
using ElveLia.Terminal.Nucleo.Comum;

namespace ElveLia.Terminal.Janela;

internal sealed class ConfiguracaoDaJanela
{
    /// <summary>
    /// Every field is nullable, so a key absent from the JSON reads as null and falls through to
    /// the next source.
    /// </summary>
    private sealed record Arquivo(string? PdvUrl, string[]? OrigensPermitidas, bool? TelaCheia);

    public required string PdvUrl { get; init; }
    public required IReadOnlyList<string> OrigensPermitidas { get; init; }
    public bool TelaCheia { get; init; } = true;
    public bool IniciarNaBandeja { get; init; }

    /// <summary>Onde guardar a
    /// tela cheia que o atendente escolhe pela bandeja/pelo Alt+Enter, para a próxima
    /// abertura voltar como ele deixou, em vez do default da configuração.</summary>
    public required string CaminhoDaPreferencia { get; init; }

    /// <summary>Padrões em appsettings.json, para a loja. <c>args</c> sobrepõe só a máquina onde é digitado: <c>--pdv-url</c>, <c>--sem-tela-cheia</c> e <c>--bandeja</c>.</summary>
    public static ConfiguracaoDaJanela Carregar(string pasta, string[] args, string caminhoDaPreferencia)
    {
        var arquivo = Ler(Path.Combine(pasta, "appsettings.json"))
            ?? throw new FileNotFoundException("Faltou o appsettings.json ao lado do ElveLia.Terminal.exe.");

        var ambiente = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
        var porAmbiente = string.IsNullOrWhiteSpace(ambiente) ? null : Ler(Path.Combine(pasta, $"appsettings.{ambiente}.json"));

        var pdvUrl = porAmbiente?.PdvUrl ?? arquivo.PdvUrl;
        // The environment file's list replaces the base list rather than merging: base [a, b] with
        // environment [c] gives [c], and no list anywhere gives an empty one.
        var origens = (porAmbiente?.OrigensPermitidas ?? arquivo.OrigensPermitidas ?? []).ToList();

        var telaCheia = PreferenciaDaJanela.LerTelaCheia(caminhoDaPreferencia) ?? porAmbiente?.TelaCheia ?? arquivo.TelaCheia ?? true;
        var iniciarNaBandeja = false;

        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--bandeja": iniciarNaBandeja = true; break;
                case "--sem-tela-cheia": telaCheia = false; break;
                // --pdv-url also adds the new URL's origin to the allowed list so the check below
                // passes; with no value after it the guard fails, the flag falls to the default
                // case and throws.
                case "--pdv-url" when i + 1 < args.Length: pdvUrl = args[++i]; if (Enderecos.OrigemDe(pdvUrl) is { } cmd) origens.Add(cmd); break;
                default: throw new ArgumentException($"Argumento desconhecido: {args[i]}. Uso: ElveLia.Terminal.exe [--pdv-url <url>] [--sem-tela-cheia] [--bandeja]");
            }
        }

        // Runs after the arguments, so a URL given on the command line is checked too.
        if (Enderecos.OrigemDe(pdvUrl) is null)
        { throw new InvalidDataException($"PdvUrl inválida: \"{pdvUrl}\". Use https://... ."); }
        if (!Enderecos.OrigemPermitida(pdvUrl, origens))
        { throw new InvalidDataException($"A origem de PdvUrl ({Enderecos.OrigemDe(pdvUrl)}) não está em OrigensPermitidas."); }

        return new ConfiguracaoDaJanela { PdvUrl = pdvUrl, OrigensPermitidas = origens, TelaCheia = telaCheia, IniciarNaBandeja = iniciarNaBandeja, CaminhoDaPreferencia = caminhoDaPreferencia };
    }

    /// <summary>
    /// A missing file yields null; comments and trailing commas are accepted, and property names
    /// match regardless of case.
    /// </summary>
    private static Arquivo? Ler(string caminho) => File.Exists(caminho)
        ? JsonSerializer.Deserialize<Arquivo>(File.ReadAllText(caminho), new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
        : null;
}
