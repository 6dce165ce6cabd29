namespace ElveLia.Terminal.Nucleo.Comum;

/// <summary>
/// Relogio injetado para que a espera possa ser testada sem
/// esperar tempo de verdade.
/// </summary>
public interface IRelogio
{
    /// <summary>
    /// Current time taken from the clock rather than the system.
    /// </summary>
    DateTimeOffset Agora { get; }

    Task EsperarAsync(TimeSpan tempo, CancellationToken ct);
}
