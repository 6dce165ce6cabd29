// Substituto da DPAPI do Windows (System.Security.Cryptography.ProtectedData) fora do Windows: não é a DPAPI.
// Cifra com AES-GCM sob uma chave aleatória guardada num arquivo feito no primeiro uso (uma da máquina, para
// LocalMachine, e uma por usuário, para CurrentUser); a entropia entra como dado associado.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int TamanhoDoNonce = 12;
    private const int TamanhoDaEtiqueta = 16;

    /// <summary>nonce | etiqueta | cifrado.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var saida = new byte[TamanhoDoNonce + TamanhoDaEtiqueta + userData.Length];
        var nonce = saida.AsSpan(0, TamanhoDoNonce);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Chave(scope), TamanhoDaEtiqueta);
        aes.Encrypt(nonce, userData, saida.AsSpan(TamanhoDoNonce + TamanhoDaEtiqueta), saida.AsSpan(TamanhoDoNonce, TamanhoDaEtiqueta), optionalEntropy);
        return saida;
    }

    /// <summary>Lança <see cref="CryptographicException"/> quando o dado, a entropia ou a chave não conferem.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < TamanhoDoNonce + TamanhoDaEtiqueta)
            throw new CryptographicException("O dado protegido está incompleto.");
        var claro = new byte[encryptedData.Length - TamanhoDoNonce - TamanhoDaEtiqueta];
        using var aes = new AesGcm(Chave(scope), TamanhoDaEtiqueta);
        aes.Decrypt(encryptedData.AsSpan(0, TamanhoDoNonce), encryptedData.AsSpan(TamanhoDoNonce + TamanhoDaEtiqueta),
            encryptedData.AsSpan(TamanhoDoNonce, TamanhoDaEtiqueta), claro, optionalEntropy);
        return claro;
    }

    private static byte[] Chave(DataProtectionScope scope)
    {
        var pasta = Path.Combine(Environment.GetFolderPath(scope == DataProtectionScope.LocalMachine
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.LocalApplicationData), "ElveLia", "DPAPI");
        var arquivo = Path.Combine(pasta, scope == DataProtectionScope.LocalMachine ? "maquina.chave" : "usuario.chave");
        if (File.Exists(arquivo))
            return File.ReadAllBytes(arquivo);

        Directory.CreateDirectory(pasta);
        var chave = RandomNumberGenerator.GetBytes(32);
        var temporario = arquivo + "." + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temporario, chave);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporario, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        try
        {
            // Dois processos no primeiro uso: fica a chave de quem gravou primeiro.
            File.Move(temporario, arquivo, overwrite: false);
        }
        catch (IOException) when (File.Exists(arquivo))
        {
            File.Delete(temporario);
        }
        return File.ReadAllBytes(arquivo);
    }
}
