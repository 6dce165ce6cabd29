/*
 * Parses the agent's command-line arguments into an immutable ArgumentosDoAgente: at most one data
 * folder (the last --dados given wins) and any number of extra allowed API addresses. Any token
 * that is not one of the two flags throws, as does a flag without a value. Uso holds the matching
 * help text.
 */
namespace ElveLia.Terminal.Agente.Configuracao;

/// <summary>
/// Os argumentos da linha de comando: --dados e --api-permitida. Argumento desconhecido
/// falha na leitura.
/// </summary>
public sealed class ArgumentosDoAgente
{
    public string? PastaDeDados { get; private init; }
    public IReadOnlyList<string> ApiPermitidasAdicionais { get; private init; } = [];

    public static ArgumentosDoAgente Ler(string[] args)
    {
        string? pasta = null;
        var apis = new List<string>();
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--dados": pasta = Valor(args, ref i); break;
                case "--api-permitida": apis.Add(Valor(args, ref i)); break;
                // Desconhecido: falhar cedo.
                default: throw new ArgumentException("Argumento desconhecido: " + args[i]);
            }
        return new ArgumentosDoAgente { PastaDeDados = pasta, ApiPermitidasAdicionais = apis };
    }

    private static string Valor(string[] args, ref int i)
    {
        // A value may not be missing or start with "--". Both ["--dados"] and ["--dados",
        // "--api-permitida"] throw here instead of taking the next flag as the folder.
        if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
            throw new ArgumentException("Faltou o valor de " + args[i] + ".");
        // Advancing i through the ref makes the loop in Ler skip the value. For ["--dados",
        // "C:\x"], i goes from 0 to 1 here, then the loop's i++ ends it at 2.
        return args[++i];
    }

    public const string Uso = """
        Uso:
          ElveLia.Terminal.Agente.exe [--dados <pasta>] [--api-permitida <url>]...
          ElveLia.Terminal.Agente.exe diagnostico <perifericos|impressora|balanca> [opcoes]

          --dados <pasta>          pasta do agente.json (desenvolvimento; sem a permissao restrita)
          --api-permitida <url>    soma um endereco a ApiPermitidas (pode repetir)
        """;
}
