namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// Inicializacao, codificacao do texto e sequencias de corte e gaveta de um perfil.
/// </summary>
public interface IPerfilDeImpressora
{
    string Nome { get; }

    /// <summary>
    /// Bytes sent before the text; Corte and PulsoDaGaveta are raw printer commands.
    /// </summary>
    ReadOnlySpan<byte> PreparacaoDoTexto { get; }

    ReadOnlySpan<byte> Corte { get; }

    ReadOnlySpan<byte> PulsoDaGaveta { get; }

    byte[] CodificarTexto(string texto);
}
