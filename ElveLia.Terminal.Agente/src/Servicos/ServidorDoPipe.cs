using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;

namespace ElveLia.Terminal.Agente.Servicos;

/// <summary>
/// O pipe que a janela usa: vários clientes ao mesmo tempo, uma linha de pedido e uma de resposta
/// por conexão, cada pedido com o seu tempo. No Windows o usuário comum lê e escreve, e o dono do
/// pipe continua sendo a conta do serviço (a janela confere o dono).
/// </summary>
public sealed class ServidorDoPipe
{
    /// <summary>Quanto um pedido pode levar; o teste local de impressora é o mais longo da janela (38 s).</summary>
    public static readonly TimeSpan TempoPorPedido = TimeSpan.FromSeconds(45);

    private readonly string _nome;
    private readonly AtendenteDaPonte _atendente;
    private readonly ILogger<ServidorDoPipe> _log;

    public ServidorDoPipe(string nome, AtendenteDaPonte atendente, ILogger<ServidorDoPipe> log)
    {
        _nome = nome;
        _atendente = atendente;
        _log = log;
    }

    public async Task ServirAsync(CancellationToken ct)
    {
        _log.LogInformation("Atendendo a janela no pipe {Pipe}.", _nome);
        while (!ct.IsCancellationRequested)
        {
            var pipe = Criar();
            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                break;
            }
            // Cada conexão segue sozinha, e o laço já espera o próximo cliente.
            _ = AtenderAsync(pipe, ct);
        }
    }

    private async Task AtenderAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe.ConfigureAwait(false))
        {
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limite.CancelAfter(TempoPorPedido);
            try
            {
                var linha = await LinhaDoEnvelope.LerAsync(pipe, limite.Token).ConfigureAwait(false);
                if (linha is null)
                    return;
                var resposta = await _atendente.AtenderAsync(linha, limite.Token).ConfigureAwait(false);
                await LinhaDoEnvelope.EscreverAsync(pipe, Envelope.Serializar(resposta), ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or InvalidDataException or OperationCanceledException)
            {
                _log.LogDebug("Conexão do pipe encerrada sem resposta: {Erro}", e.Message);
            }
        }
    }

    private NamedPipeServerStream Criar()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(_nome, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        var seguranca = new PipeSecurity();
        seguranca.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        seguranca.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        seguranca.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(_nome, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, seguranca);
    }
}
