namespace ElveLia.Terminal.Nucleo.Comum;

/// <summary>
/// As regras de endereço do Terminal, num lugar só: <c>https://</c> para qualquer host e <c>http://</c>
/// só para esta máquina (localhost, 127.x, [::1]). A origem é <c>esquema://host[:porta]</c> em
/// minúsculas, sem a porta padrão.
/// </summary>
public static class Enderecos
{
    /// <summary>A origem do endereço, ou null quando ele não é um endereço aceito.</summary>
    public static string? OrigemDe(string? url) => Aceito(url) is { } uri ? Origem(uri) : null;

    /// <summary>True quando a origem do endereço é uma das origens dadas.</summary>
    public static bool OrigemPermitida(string? url, IEnumerable<string>? origens)
    {
        var origem = OrigemDe(url);
        return origem is not null && origens is not null && origens.Any(o => OrigemDe(o) == origem);
    }

    /// <summary>O endereço da API normalizado (só a origem), ou null com caminho, query ou fragmento.</summary>
    public static string? NormalizarApi(string? api) =>
        Aceito(api) is { AbsolutePath: "/", Query.Length: 0, Fragment.Length: 0 } uri ? Origem(uri) : null;

    /// <summary>True quando a API, normalizada, é uma das permitidas.</summary>
    public static bool ApiPermitida(string? api, IEnumerable<string>? permitidas)
    {
        var normalizada = NormalizarApi(api);
        return normalizada is not null && permitidas is not null && permitidas.Any(p => NormalizarApi(p) == normalizada);
    }

    /// <summary>O endereço lido, quando é https, ou http desta máquina.</summary>
    private static Uri? Aceito(string? url) =>
        !string.IsNullOrWhiteSpace(url)
        && Uri.TryCreate(url!.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            ? uri
            : null;

    private static string Origem(Uri uri) =>
        $"{uri.Scheme}://{uri.Host}{(uri.IsDefaultPort ? "" : ":" + uri.Port)}".ToLowerInvariant();
}
