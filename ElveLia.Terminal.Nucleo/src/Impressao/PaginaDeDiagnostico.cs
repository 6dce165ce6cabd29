using System.Globalization;
using ElveLia.Terminal.Nucleo.Contratos.Servidor;

namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// A página do teste local: o que está sendo testado, quando, a régua das colunas e as letras
/// acentuadas. A mesma página sai em ESC/POS ou em página do Windows.
/// </summary>
public static class PaginaDeDiagnostico
{
    /// <summary>Colunas da fonte padrão na bobina: 58 mm → 32, 80 mm → 48.</summary>
    public static int ColunasPara(int larguraMm) =>
        Math.Max(1, larguraMm >= 80 ? larguraMm * 48 / 80 : larguraMm * 32 / 58);

    public static DocumentoDePagina MontarParaPagina(string tipo, string destino, int larguraMm, DateTimeOffset agora) =>
        RenderizadorDePagina.Montar(Documento(tipo, destino, larguraMm, agora), ColunasPara(larguraMm))!;

    public static byte[] Renderizar(string tipo, string destino, IPerfilDeImpressora perfil, int larguraMm, DateTimeOffset agora) =>
        RenderizadorEscPos.Renderizar(Documento(tipo, destino, larguraMm, agora), perfil);

    private static DocumentoParaImprimir Documento(string tipo, string destino, int larguraMm, DateTimeOffset agora)
    {
        var colunas = ColunasPara(larguraMm);
        LinhaDoPapel[] linhas =
        [
            new("ElveLia Terminal", true, true),
            new("Teste de impressão", true, false),
            new($"Destino: {tipo} {destino}", false, false),
            new($"Largura: {larguraMm} mm ({colunas} colunas)", false, false),
            new("Em: " + agora.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture), false, false),
            new(string.Concat(Enumerable.Range(1, colunas).Select(i => (char)('0' + i % 10))), false, false),
            new("Acentos: áéíóú âêô ãõ à ç ÁÉÍÓÚ ÂÊÔ ÃÕ À Ç", false, false),
            new("Se esta página saiu inteira, a impressora está pronta.", false, false),
        ];
        return new DocumentoParaImprimir(string.Empty, 1, false, false, linhas);
    }
}
