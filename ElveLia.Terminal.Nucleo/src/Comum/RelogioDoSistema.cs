namespace ElveLia.Terminal.Nucleo.Comum;

/// <summary>O relógio de verdade: a hora do sistema e uma espera de verdade.</summary>
public sealed class RelogioDoSistema : IRelogio
{
    public static RelogioDoSistema Instancia { get; } = new();

    private RelogioDoSistema()
    {
    }

    public DateTimeOffset Agora => DateTimeOffset.Now;

    public Task EsperarAsync(TimeSpan tempo, CancellationToken ct) => Task.Delay(tempo, ct);
}
