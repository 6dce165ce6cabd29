namespace ElveLia.Terminal.Agente.Configuracao;

/// <summary>
/// Record equality and the default ToString would include Token, so ToString is overridden to leave
/// it out of logs.
/// </summary>
public sealed record Credencial(string Api, string Identificador, string Token)
{
    // O token nunca aparece no texto da credencial.
    public override string ToString() => $"Credencial {{ Api = {Api}, Identificador = {Identificador} }}";
}
