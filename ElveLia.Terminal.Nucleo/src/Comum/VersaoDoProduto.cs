using System.Reflection;

namespace ElveLia.Terminal.Nucleo.Comum;

public static class VersaoDoProduto
{
    /// <summary>A versão do produto gravada no assembly, sem o sufixo "+commit" do build.</summary>
    public static string De(Assembly assembly)
    {
        var versao = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        var mais = versao.IndexOf('+');
        return mais >= 0 ? versao.Substring(0, mais) : versao;
    }
}
