namespace ElveLia.Terminal.Nucleo.Comum;

/// <summary>
/// As regras de endereço do Terminal, num lugar só: <c>https://</c> para qualquer host e <c>http://</c>
/// só para esta máquina (localhost, 127.x, [::1]). A origem é <c>esquema://host[:porta]</c> em
/// minúsculas, sem a porta padrão.
/// </summary>
public static class Enderecos
{
    /// <summary>A origem do endereço, ou null quando ele não é um endereço aceito.</summary>
    public static string? OrigemDe(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return null;
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            return null;
        return $"{uri.Scheme}://{uri.Host}{(uri.IsDefaultPort ? "" : ":" + uri.Port)}".ToLowerInvariant();
    }

    /// <summary>True quando a origem do endereço é uma das origens dadas.</summary>
    public static bool OrigemPermitida(string? url, IEnumerable<string>? origens)
    {
        var origem = OrigemDe(url);
        return origem is not null && origens is not null && origens.Any(o => OrigemDe(o) == origem);
    }

    /// <summary>O endereço da API normalizado (só a origem), ou null com caminho, query ou fragmento.</summary>
    public static string? NormalizarApi(string? api)
    {
        var origem = OrigemDe(api);
        if (origem is null || !Uri.TryCreate(api!.Trim(), UriKind.Absolute, out var uri))
            return null;
        return uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0 ? origem : null;
    }

    /// <summary>True quando a API, normalizada, é uma das permitidas.</summary>
    public static bool ApiPermitida(string? api, IEnumerable<string>? permitidas)
    {
        var normalizada = NormalizarApi(api);
        return normalizada is not null && permitidas is not null && permitidas.Any(p => NormalizarApi(p) == normalizada);
    }
}
