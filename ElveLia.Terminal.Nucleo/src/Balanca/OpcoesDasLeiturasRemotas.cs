using ElveLia.Terminal.Nucleo.Fila;

namespace ElveLia.Terminal.Nucleo.Balanca;

// Ajuste das voltas de leitura remota: quanto dura a espera do long-poll, quanto
// esperar quando não há vínculo/a credencial é recusada, quanto esperar quando o Servidor recusa,
// e a escada de espera quando não há rede. Valores padrão.
public sealed record OpcoesDasLeiturasRemotas
{
    /// <summary>
    /// The wait is passed to the server call, so it sets the longest time a single turn can block.
    /// </summary>
    public TimeSpan EsperaDoLongPoll { get; init; } = TimeSpan.FromSeconds(25);
    public TimeSpan SemVinculo { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan CredencialRecusada { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan ServidorRecusou { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Outage steps, in order of consecutive failures. The last entry is reused without limit. The
    /// list must have at least one entry.
    /// </summary>
    public IReadOnlyList<TimeSpan> ServidorFora { get; init; } =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
    ];
}
