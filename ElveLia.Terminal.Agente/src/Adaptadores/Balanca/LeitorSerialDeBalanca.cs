/*
 * Reads a scale's weight over a serial port. LerAsync normalizes the port name and rejects names
 * that are not COM ports or do not exist. It then queues callers on a per-port semaphore and runs
 * the read on the thread pool. LerNaPortaAsync opens the port at 8N1 with the given speed and
 * turns open failures into result codes. It then hands a CanalSerial wrapper to ConsultaDaBalanca,
 * which drives the exchange. I/O, invalid-operation and access-denied errors raised mid-read
 * become a port-failed result instead of escaping.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using Microsoft.Extensions.Logging;
using ElveLia.Terminal.Agente.Adaptadores.Windows;
using ElveLia.Terminal.Nucleo.Balanca;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Agente.Adaptadores.Balanca;

/// <summary>
/// Abre a porta COM e lê o peso. A conversa com a balança está em
/// <see cref="ConsultaDaBalanca"/>, no núcleo; aqui fica só a porta serial.
/// </summary>
public sealed class LeitorSerialDeBalanca : ILeitorDeBalanca
{
    /// <summary>
    /// Duas leituras ao mesmo tempo na mesma porta andam na fila.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> TravasPorPorta =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly IRelogio _relogio;
    private readonly ILogger<LeitorSerialDeBalanca> _log;

    public LeitorSerialDeBalanca(IRelogio relogio, ILogger<LeitorSerialDeBalanca> log)
    {
        _relogio = relogio;
        _log = log;
    }

    public async Task<ResultadoDaConsulta> LerAsync(
        string porta,
        IProtocoloDeBalanca protocolo,
        int velocidade,
        CancellationToken ct)
    {
        // Normalizing first makes " com3" and "COM3" pass the same checks and share one entry in
        // TravasPorPorta.
        var nome = porta.Trim().ToUpperInvariant();
        if (!EnderecoDeDestino.EhNomeDePortaCom(nome) ||
            !PortasSeriais.Existe(nome))
        {
            return ResultadoDaConsulta.Falha(
                CodigosDeErro.PortaInexistente,
                $"A porta {nome} não existe neste computador.");
        }

        // Each port name gets one semaphore with a count of 1, created on first use and kept in
        // the static dictionary. The wait honors ct, so a cancelled caller leaves without taking
        // the lock.
        var trava = TravasPorPorta.GetOrAdd(nome, _ => new SemaphoreSlim(1, 1));
        await trava.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await Task.Run(
                () => LerNaPortaAsync(nome, protocolo, velocidade, ct), ct)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs whether the read returns, throws or is cancelled, so the next caller on this
            // port is not blocked forever.
            trava.Release();
        }
    }

    private async Task<ResultadoDaConsulta> LerNaPortaAsync(
        string porta, IProtocoloDeBalanca protocolo, int velocidade, CancellationToken ct)
    {
        // The port is disposed when this method returns, so the CanalSerial given to
        // ConsultaDaBalanca is only valid during that call.
        using var serial = new SerialPort(porta, velocidade, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            WriteTimeout = 1000,
            ReadTimeout = 1000
        };

        try
        {
            serial.Open();
        }
        catch (UnauthorizedAccessException)
        {
            // A porta aberta por outro programa responde com acesso negado.
            return ResultadoDaConsulta.Falha(
                CodigosDeErro.PortaEmUso,
                $"Outro programa está usando a porta {porta}. Não é defeito da balança.");
        }
        catch (IOException ex)
        {
            _log.LogWarning("O Windows recusou abrir {Porta}: {Erro}", porta, ex.Message);
            return ResultadoDaConsulta.Falha(
                CodigosDeErro.PortaFalhou,
                $"O Windows recusou abrir a porta {porta}: {ex.Message}");
        }
        catch (ArgumentException)
        {
            // Open throwing ArgumentException is reported the same way as a port that failed the
            // existence check.
            return ResultadoDaConsulta.Falha(
                CodigosDeErro.PortaInexistente,
                $"A porta {porta} não existe neste computador.");
        }

        try
        {
            return await new ConsultaDaBalanca(_relogio)
                .ConsultarAsync(protocolo, new CanalSerial(serial), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // A porta que some no meio da leitura volta como falha da porta.
            return ResultadoDaConsulta.Falha(
                CodigosDeErro.PortaFalhou,
                $"A porta {porta} falhou durante a leitura: {ex.Message}");
        }
    }

    private sealed class CanalSerial : ICanalDaBalanca
    {
        private readonly SerialPort _serial;

        public CanalSerial(SerialPort serial)
        {
            _serial = serial;
        }

        public void DescartarEntrada()
        {
            _serial.DiscardInBuffer();
        }

        public void Escrever(ReadOnlySpan<byte> bytes)
        {
            // SerialPort.Write takes an array, so the span is copied first.
            _serial.Write(bytes.ToArray(), 0, bytes.Length);
        }

        // O SerialPort não aceita Span: lê num vetor e copia.
        public int Ler(Span<byte> destino, TimeSpan espera)
        {
            // The wait is rounded up to whole milliseconds with a floor of 1, so the timeout is
            // never zero. For example, 0.4 ms becomes 1 and 250.2 ms becomes 251.
            _serial.ReadTimeout = Math.Max(1, (int)Math.Ceiling(espera.TotalMilliseconds));

            var buffer = new byte[destino.Length];
            try
            {
                var lidos = _serial.Read(buffer, 0, buffer.Length);
                buffer.AsSpan(0, lidos).CopyTo(destino);
                return lidos;
            }
            catch (TimeoutException)
            {
                // No bytes within the wait is reported as 0 read, not as an error, so
                // ConsultaDaBalanca can decide what silence means.
                return 0;
            }
        }
    }
}
