using System.Net;
using System.Net.Sockets;
using ElveLia.Terminal.Nucleo.Impressao;

namespace ElveLia.Terminal.Agente.Adaptadores.Destinos;

/// <summary>
/// Manda os bytes por TCP à impressora de rede (porta raw), no formato host ou host:porta. O endereço
/// resolvido é conferido antes de conectar: só a rede da loja.
/// </summary>
public sealed class DestinoDeRede : IDestinoDeImpressao
{
    /// <summary>Quanto a impressora tem para atender e aceitar os dados.</summary>
    public static readonly TimeSpan LimiteDoEnvio = TimeSpan.FromSeconds(10);

    public string Tipo => TiposDeDestino.Rede;

    public async Task<ResultadoDoEnvio> EnviarAsync(string destino, byte[] dados, CancellationToken ct)
    {
        if (!EnderecoDeDestino.TentarLerRede(destino, out var endereco))
            return ResultadoDoEnvio.Falha(MotivoDoEnvio.DadosInvalidos,
                $"Destino de rede inválido: \"{destino}\". Use 192.168.0.50 ou 192.168.0.50:9100.");

        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(LimiteDoEnvio);
        try
        {
            IPAddress[] enderecos;
            try
            {
                enderecos = await Dns.GetHostAddressesAsync(endereco.Host, limite.Token).ConfigureAwait(false);
            }
            catch (SocketException)
            {
                return ResultadoDoEnvio.Falha(MotivoDoEnvio.DestinoInexistente,
                    $"O endereço \"{endereco.Host}\" não foi encontrado na rede.");
            }

            // O nome pode resolver para fora da loja: só um endereço da rede interna recebe os dados.
            var permitido = enderecos.FirstOrDefault(EnderecoDeDestino.EhEnderecoPermitido);
            if (permitido is null)
                return ResultadoDoEnvio.Falha(MotivoDoEnvio.DadosInvalidos,
                    $"O endereço \"{endereco.Host}\" não é da rede da loja.");

            using var cliente = new TcpClient(permitido.AddressFamily);
            await cliente.ConnectAsync(permitido, endereco.Porta, limite.Token).ConfigureAwait(false);
            var fluxo = cliente.GetStream();
            await fluxo.WriteAsync(dados, limite.Token).ConfigureAwait(false);
            await fluxo.FlushAsync(limite.Token).ConfigureAwait(false);
            cliente.Client.Shutdown(SocketShutdown.Send);
            return ResultadoDoEnvio.Sucesso;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return ResultadoDoEnvio.Falha(MotivoDoEnvio.TempoEsgotado,
                $"A impressora em {endereco.Host}:{endereco.Porta} não atendeu em {LimiteDoEnvio.TotalSeconds:0} s.");
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            return ResultadoDoEnvio.Falha(MotivoDoEnvio.Falhou,
                $"A impressora em {endereco.Host}:{endereco.Porta} não recebeu os dados: {ex.Message}");
        }
    }
}
