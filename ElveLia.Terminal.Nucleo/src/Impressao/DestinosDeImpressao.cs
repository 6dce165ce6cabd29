namespace ElveLia.Terminal.Nucleo.Impressao;

/**
 * A escolha do jeito de imprimir, em um lugar so: olha o tipo, confere o destino com a regra dele
 * (EnderecoDeDestino.Conferir) e so ai chama a impressora.
 */
public sealed class DestinosDeImpressao
{
    private readonly Dictionary<string, IDestinoDeImpressao> _porTipo;
    private readonly IImpressoraDePagina? _pagina;

    public DestinosDeImpressao(IEnumerable<IDestinoDeImpressao> destinos, IImpressoraDePagina? pagina = null)
    {
        // Types are matched case-sensitively, and two destinations with the same Tipo make
        // ToDictionary throw at construction.
        _porTipo = destinos.ToDictionary(d => d.Tipo, StringComparer.Ordinal);
        _pagina = pagina;
    }

    /// <summary>
    /// Imprime em PÁGINA pelo driver do Windows. So serve para o destino Windows: serial e rede falam ESC/POS.
    /// </summary>
    public Task<ResultadoDoEnvio> ImprimirPaginaAsync(string tipo, string? destino, DocumentoDePagina documento,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(documento);

        // The type is checked before the page printer, so a serial or network request gets the
        // ESC/POS message even when page printing is missing.
        if (!string.Equals(tipo, TiposDeDestino.Windows, StringComparison.Ordinal))
        {
            return Task.FromResult(ResultadoDoEnvio.Falha(MotivoDoEnvio.DadosInvalidos,
                "A impressora comum (página) só sai por uma impressora do Windows. Para porta serial ou " +
                "rede, use ESC/POS."));
        }

        if (_pagina is null)
        {
            return Task.FromResult(ResultadoDoEnvio.Falha(MotivoDoEnvio.DadosInvalidos,
                "Este ElveLia Terminal não imprime em impressora comum (página). Atualize o ElveLia Terminal."));
        }

        // O mesmo default-deny do envio: nada vai para uma impressora cujo destino nao confere.
        if (string.IsNullOrWhiteSpace(destino))
        {
            // This test also guarantees destino is not null for the Trim below.
            return Task.FromResult(ResultadoDoEnvio.Falha(MotivoDoEnvio.DadosInvalidos, "O destino da impressora esta vazio."));
        }
        var motivoDoDestino = EnderecoDeDestino.Conferir(tipo, destino);
        if (motivoDoDestino is not null)
        {
            return Task.FromResult(ResultadoDoEnvio.Falha(MotivoDoEnvio.DadosInvalidos, motivoDoDestino));
        }

        // The trimmed value is passed on because Conferir validated the trimmed form.
        return _pagina.ImprimirAsync(destino.Trim(), documento, ct);
    }

    public Task<ResultadoDoEnvio> EnviarAsync(string? tipo, string? destino, byte[] dados, CancellationToken ct)
    {
        if (tipo is null || !_porTipo.TryGetValue(tipo, out var impressora))
        {
            return Task.FromResult(ResultadoDoEnvio.Falha(
                MotivoDoEnvio.DadosInvalidos,
                $"Tipo de destino desconhecido: \"{tipo}\". Atualize o ElveLia Terminal ou corrija o destino."));
        }

        // REGRA DE OURO NO PONTO DE USO: o destino do site so vira chamada a impressora
        // depois de conferir com a regra. Se alguma camada de cima falhar, esta
        // aqui ainda segura.
        if (string.IsNullOrWhiteSpace(destino))
        {
            return Task.FromResult(ResultadoDoEnvio.Falha(MotivoDoEnvio.DadosInvalidos, "O destino da impressora esta vazio."));
        }
        var motivo = EnderecoDeDestino.Conferir(tipo, destino);
        if (motivo is not null)
        {
            return Task.FromResult(ResultadoDoEnvio.Falha(MotivoDoEnvio.DadosInvalidos, motivo));
        }

        // The printer receives the same trimmed text that passed the rule, never the raw value.
        return impressora.EnviarAsync(destino.Trim(), dados, ct);
    }
}
