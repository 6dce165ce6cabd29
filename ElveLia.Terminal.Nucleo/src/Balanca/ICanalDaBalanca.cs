namespace ElveLia.Terminal.Nucleo.Balanca;

/// <summary>
/// Fronteira de baixo nivel usada pelo leitor de balanca.
/// </summary>
public interface ICanalDaBalanca
{
    void Escrever(ReadOnlySpan<byte> bytes);

    /// <summary>
    /// Returns how many bytes arrived within the given wait.
    /// </summary>
    int Ler(Span<byte> destino, TimeSpan espera);

    void DescartarEntrada();
}
