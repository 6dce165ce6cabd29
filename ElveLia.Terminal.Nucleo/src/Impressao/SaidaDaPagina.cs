namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>Os arquivos de página que um driver que grava em arquivo (PDF, XPS) deixa na pasta.</summary>
public static class SaidaDaPagina
{
    public static IReadOnlyList<string> Extensoes { get; } = [".pdf", ".xps", ".oxps"];
}
