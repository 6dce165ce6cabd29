using System.Globalization;

namespace ElveLia.Terminal.Nucleo.Balanca;

// Gramas inteiras, vindas do quadro; o Kg sai com 3 casas invariantes. "Estável" é só a situação:
// quem decide erro, e qual tela o caixa vê, é a consulta.
public readonly record struct LeituraDaBalanca(SituacaoDaBalanca Situacao, int Gramas)
{
    // Contrato da leitura remota: o valor da leitura estável.
    public const string SituacaoEstavel = "ESTAVEL";

    // Número invariante sempre: este é o valor gravado no Servidor. Gramas negativos são recusados.
    public string Kg
    {
        get => FormatarKg(Gramas);
    }

    public static string FormatarKg(int gramas)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(gramas);

        // Example: 1234 g gives "1.234" and 50 g gives "0.050". The D3 format keeps the leading
        // zeros.
        return string.Create(CultureInfo.InvariantCulture, $"{gramas / 1000}.{gramas % 1000:D3}");
    }
}
