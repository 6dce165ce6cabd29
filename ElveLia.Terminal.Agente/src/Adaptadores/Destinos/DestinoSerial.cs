using System.IO.Ports;
using ElveLia.Terminal.Agente.Adaptadores.Windows;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Agente.Adaptadores.Destinos;

/// <summary>
/// Escreve os bytes na porta serial, no formato COM3 ou COM3:9600.
/// </summary>
public sealed class DestinoSerial : IDestinoDeImpressao
{
    /// <summary>
    /// Quanto a impressora tem para aceitar os dados antes de o envio
    /// voltar com erro.
    /// </summary>
    public static readonly TimeSpan LimiteDeEscrita = TimeSpan.FromSeconds(10);

    public string Tipo => TiposDeDestino.Serial;

    public Task<ResultadoDoEnvio> EnviarAsync(string destino, byte[] dados, CancellationToken ct)
    {
        // A malformed address fails before the COM ports are enumerated.
        if (!EnderecoDeDestino.TentarLerSerial(destino, out var endereco))
        {
            return Task.FromResult(ResultadoDoEnvio.Falha(
                MotivoDoEnvio.DadosInvalidos,
                $"Destino serial inválido: \"{destino}\". Use COM3 ou COM3:9600."));
        }

        // Confere a porta antes de abrir: uma COM que não existe volta com
        // motivo próprio em vez de um erro genérico do Windows.
        if (!PortasSeriais.Existe(endereco.Porta))
        {
            return Task.FromResult(ResultadoDoEnvio.Falha(
                MotivoDoEnvio.DestinoInexistente,
                $"A porta {endereco.Porta} não existe neste computador."));
        }

        // The token only keeps the write from starting; once Escrever runs, only WriteTimeout ends
        // a stalled write.
        return Task.Run(() => Escrever(endereco, dados), ct);
    }

    /// <summary>
    /// Every expected port failure becomes a ResultadoDoEnvio; any other exception escapes to the
    /// caller of EnviarAsync.
    /// </summary>
    private static ResultadoDoEnvio Escrever(EnderecoSerial endereco, byte[] dados)
    {
        try
        {
            // The port is opened and closed on every send, so no handle stays held between
            // receipts.
            using var serial = new SerialPort(endereco.Porta, endereco.Velocidade)
            {
                Handshake = Handshake.None,
                // Sem limite, uma impressora que parou de aceitar dados
                // prenderia a escrita para sempre.
                WriteTimeout = (int)LimiteDeEscrita.TotalMilliseconds
            };

            serial.Open();
            serial.Write(dados, 0, dados.Length);
            // Flush before returning Sucesso, so the bytes are handed to the driver before Dispose
            // closes the port.
            serial.BaseStream.Flush();

            return ResultadoDoEnvio.Sucesso;
        }
        catch (UnauthorizedAccessException)
        {
            // A porta aberta por outro programa responde com acesso negado.
            return ResultadoDoEnvio.Falha(
                MotivoDoEnvio.Falhou,
                $"Outro programa está usando a porta {endereco.Porta}.");
        }
        catch (TimeoutException)
        {
            return ResultadoDoEnvio.Falha(
                MotivoDoEnvio.TempoEsgotado,
                $"A impressora na {endereco.Porta} não aceitou os dados em {LimiteDeEscrita.TotalSeconds:0} s.");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            // IOException, InvalidOperationException and ArgumentException all report Falhou,
            // the same reason as access denied.
            return ResultadoDoEnvio.Falha(MotivoDoEnvio.Falhou,
                $"O Windows recusou a porta {endereco.Porta}: {ex.Message}");
        }
    }
}
