/*
 * Keeps the agent's credential in agente.json under the data folder, with the token encrypted by
 * Windows DPAPI in machine scope, and holds the decrypted copy in memory. The constructor loads
 * the file once. An absent, incomplete, undecryptable or unreadable file leaves the agent unbound,
 * with a log entry, and never throws. Gravar writes a new file and then swaps the in-memory copy,
 * raising Geracao. Readers see the stored credential only while its API is still in ApiPermitidas,
 * so changing the allowed list unbinds the agent without touching the file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Fila;

namespace ElveLia.Terminal.Agente.Configuracao;

public sealed class ArmazemDaCredencial : IVinculoAtual
{
    public const string NomeDoArquivo = "agente.json";
    /// <summary>
    /// Extra entropy for DPAPI. The same bytes must be passed to Protect and to Unprotect, or
    /// reading fails with CryptographicException.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("ElveLia.Terminal.Agente.v1");

    private readonly OpcoesDoAgente _opcoes;
    private readonly ILogger<ArmazemDaCredencial> _log;
    private readonly Lock _trava = new();
    private Credencial? _guardada;
    /// <summary>
    /// Zero when nothing was loaded, 1 after a successful load, then plus one on each Gravar.
    /// Callers can compare it to notice that the credential changed.
    /// </summary>
    private long _geracao;

    public ArmazemDaCredencial(OpcoesDoAgente opcoes, ILogger<ArmazemDaCredencial> log)
    {
        _opcoes = opcoes;
        _log = log;
        Carregar();
    }

    public string CaminhoDoArquivo => Path.Combine(_opcoes.PastaDeDados, NomeDoArquivo);

    public bool Vinculado { get { lock (_trava) return Valendo() is not null; } }

    public string? Identificador { get { lock (_trava) return Valendo()?.Identificador; } }

    /// <summary>
    /// Null when nothing is stored. Otherwise it is the result of the stored-binding check, so it
    /// can report a reason even while the credential is kept in memory.
    /// </summary>
    public MotivoSemVinculo? MotivoSemVinculo
    {
        get
        {
            lock (_trava)
                return _guardada is null ? null
                    : ConferenciaDoVinculoGuardado.Conferir(_guardada.Api, _guardada.Identificador, _opcoes.ApiPermitidas);
        }
    }

    /// <summary>A credencial guardada, se a API dela ainda estiver entre as permitidas.</summary>
    public Credencial? CredencialAtual() { lock (_trava) return Valendo(); }

    // Sobe a cada credencial gravada.
    public long Geracao { get { lock (_trava) return _geracao; } }

    /// <summary>
    /// Must be called under _trava. It filters on the current allowed list each time, so a stored
    /// credential whose API was removed reads as unbound.
    /// </summary>
    private Credencial? Valendo()
    {
        if (_guardada is null || !Enderecos.ApiPermitida(_guardada.Api, _opcoes.ApiPermitidas)) return null;
        return _guardada;
    }

    public void Gravar(Credencial credencial)
    {
        GarantirPasta();
        // LocalMachine scope ties the ciphertext to this machine. A copy of agente.json on another
        // machine fails to decrypt and ends up in the catch in Carregar.
        var cifrado = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(credencial.Token),
            Entropia,
            DataProtectionScope.LocalMachine);
        var arquivo = new ArquivoDaCredencial(
            credencial.Api,
            credencial.Identificador,
            Convert.ToBase64String(cifrado));
        var json = JsonSerializer.Serialize(arquivo, OpcoesJson.Padrao);
        // arquivo.tmp + move: um corte da energia nao deixa o agente.json pela metade
        var temporario = CaminhoDoArquivo + ".tmp";
        File.WriteAllText(temporario, json, Encoding.UTF8);
        File.Move(temporario, CaminhoDoArquivo, overwrite: true);
        // Memory is updated only after the move succeeds. If writing throws, both the previous
        // file and the previous in-memory credential remain.
        lock (_trava) { _guardada = credencial; _geracao++; }
    }

    private void Carregar()
    {
        if (!File.Exists(CaminhoDoArquivo))
        {
            _log.LogInformation("Sem {Arquivo} em {Pasta}: o agente sobe NAO_VINCULADO.",
                NomeDoArquivo, _opcoes.PastaDeDados);
            return;
        }

        try
        {
            var texto = File.ReadAllText(CaminhoDoArquivo, Encoding.UTF8);
            var lido = JsonSerializer.Deserialize<ArquivoDaCredencial>(texto, OpcoesJson.Padrao);
            if (lido is null || Enderecos.NormalizarApi(lido.Api) is null
                || string.IsNullOrWhiteSpace(lido.Identificador) || string.IsNullOrWhiteSpace(lido.TokenCifrado))
            {
                _log.LogWarning("{Arquivo} esta incompleto: o agente sobe NAO_VINCULADO.", NomeDoArquivo);
                return;
            }
            var claro = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(lido.TokenCifrado), Entropia, DataProtectionScope.LocalMachine));
            // The credential is kept even when the check below fails. Valendo then hides it, and
            // the file stays on disk.
            lock (_trava) { _guardada = new Credencial(lido.Api, lido.Identificador, claro); _geracao = 1; }

            // Vinculo guardado que nao passa na conferencia: o agente sobe NAO_VINCULADO
            // e o arquivo NAO e apagado.
            var invalido = ConferenciaDoVinculoGuardado.Conferir(lido.Api, lido.Identificador, _opcoes.ApiPermitidas);
            if (invalido is not null)
                _log.LogWarning("O agente sobe NAO_VINCULADO ({Codigo}): {Mensagem} O {Arquivo} foi mantido; " +
                    "nenhuma chamada sai para {Api}.",
                    invalido.Codigo, invalido.Mensagem, NomeDoArquivo, lido.Api);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or FormatException or CryptographicException)
        {
            // Only I/O, access, JSON, Base64 and DPAPI failures are caught. In each of them, no
            // credential is set and Geracao stays 0.
            _log.LogWarning(e, "{Arquivo} ilegivel (copiado de outra maquina?): o agente sobe NAO_VINCULADO.",
                NomeDoArquivo);
        }
    }

    private void GarantirPasta()
    {
        if (_opcoes.PastaRestrita) PastaDeDadosProtegida.Garantir(_opcoes.PastaDeDados);
        else Directory.CreateDirectory(_opcoes.PastaDeDados);
    }

    private sealed record ArquivoDaCredencial(string Api, string Identificador, string TokenCifrado);
}
