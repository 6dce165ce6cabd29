namespace ElveLia.Terminal.Nucleo.Contratos.Ponte;

/// <summary>
/// Leitura e escrita de uma linha do pedido/da resposta (um json por linha).
/// </summary>
public static class LinhaDoEnvelope
{
    /// <summary>Tamanho máximo da linha; uma linha que passa disso é recusada com exceção.</summary>
    public const int TamanhoMaximo = 256 * 1024;

    /// <summary>
    /// Lê uma linha do fluxo (até o \n, aceitando o fim de fluxo sem barra). Devolve null para uma linha vazia ou no fim do fluxo.
    /// </summary>
    public static async Task<string?> LerAsync(Stream fluxo, CancellationToken ct)
    {
        // Reads happen in 4096-byte chunks, and the line builds up in acumulado until a newline
        // arrives or the stream ends.
        byte[] buffer = new byte[4096];
        using var acumulado = new MemoryStream();
        while (true)
        {
            int lidos = await fluxo.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (lidos == 0)
                break;

            // The newline itself is never stored, so the returned text excludes it.
            // Each connection carries one line each way (ServidorDoPipe, ClienteDoPipe), so what
            // follows the newline in the chunk is never a request of its own.
            int fim = Array.IndexOf(buffer, (byte)'\n', 0, lidos);
            acumulado.Write(buffer, 0, fim >= 0 ? fim : lidos);
            // The limit is checked after each chunk, so up to 262144 bytes (256 * 1024) are
            // accepted; one byte more throws InvalidDataException instead of returning null.
            if (acumulado.Length > TamanhoMaximo)
                throw new InvalidDataException("A linha passou do tamanho maximo do envelope.");
            if (fim >= 0)
                break;
        }
        // A trailing CR is removed so CRLF endings give the same text; an empty line and end of
        // stream both give null.
        return acumulado.Length == 0 ? null : System.Text.Encoding.UTF8.GetString(acumulado.GetBuffer(), 0, (int)acumulado.Length).TrimEnd('\r');
    }

    /// <summary>Escreve a linha (o json mais o \n separador) e descarrega.</summary>
    public static async Task EscreverAsync(Stream fluxo, string json, CancellationToken ct)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json + "\n");
        await fluxo.WriteAsync(bytes, ct).ConfigureAwait(false);
        await fluxo.FlushAsync(ct).ConfigureAwait(false);
    }
}
