/*
 * Holds the agent's effective settings, built once by Montar from configuration, the command-line
 * arguments and whether the process runs as a service. Montar validates every allowed API address
 * and throws on the first bad list, so the agent does not start with an unusable allowlist. The
 * data folder defaults to the common application data folder.
 */
using ElveLia.Terminal.Nucleo.Comum;

namespace ElveLia.Terminal.Agente.Configuracao;

public sealed class OpcoesDoAgente
{
    public const string NomeDoServico = "ElveLiaTerminalAgente";

    public const string NomeDoPipe = "ElveLia.Terminal.Agente.v1";

    public required IReadOnlyList<string> ApiPermitidas { get; init; }
    public required string PastaDeDados { get; init; }

    /// <summary>Pasta de dados com a ACL so de administradores e SYSTEM (PastaDeDadosProtegida).</summary>
    public required bool PastaRestrita { get; init; }

    public required string Versao { get; init; }

    public static string PastaDeDadosPadrao => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "ElveLia", "Terminal");

    public static OpcoesDoAgente Montar(IConfiguration configuracao, ArgumentosDoAgente argumentos,
        bool comoServico, string versao)
    {
        // Entries from the ApiPermitidas section come first, then each --api-permitida value.
        // Blank or null entries are dropped before validation, so an empty section with no
        // arguments gives an empty list, not an error.
        var permitidas = configuracao.GetSection("ApiPermitidas").GetChildren()
            .Select(c => c.Value)
            .Concat(argumentos.ApiPermitidasAdicionais)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .ToList();
        // Endereco com caminho ou query nao normaliza e e recusado.
        var invalidas = permitidas.Where(p => Enderecos.NormalizarApi(p) is null).ToList();
        if (invalidas.Count > 0)
            throw new InvalidOperationException(
                $"ApiPermitidas tem endereco invalido: {string.Join(", ", invalidas)}. " +
                "Use https://host (sem caminho de query).");

        return new OpcoesDoAgente
        {
            ApiPermitidas = permitidas.Select(p => Enderecos.NormalizarApi(p)!).Distinct(StringComparer.Ordinal).ToList(),
            PastaDeDados = Path.GetFullPath(argumentos.PastaDeDados ?? PastaDeDadosPadrao),

            // Servico: sempre restrita. Console: restrita so na pasta padrao.
            PastaRestrita = comoServico || argumentos.PastaDeDados is null,
            Versao = versao
        };
    }
}
