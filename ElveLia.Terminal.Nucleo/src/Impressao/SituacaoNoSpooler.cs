namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// Estado reportado pelo Windows no campo Status do JOB_INFO_1 (JOB_STATUS_*).
/// </summary>
[Flags]
public enum SituacaoNoSpooler : uint
{
    /// <summary>
    /// Flags: the values combine, so a single status can carry several of them together.
    /// </summary>
    Nenhuma = 0,
    Pausado = 0x00000001,
    Erro = 0x00000002,
    Apagando = 0x00000004,
    Enfileirando = 0x00000008,
    Imprimindo = 0x00000010,
    Offline = 0x00000020,
    SemPapel = 0x00000040,
    /// <summary>
    /// Test Impresso and Completo with HasFlag, since other bits may also be set.
    /// </summary>
    Impresso = 0x00000080,
    Apagado = 0x00000100,
    FilaBloqueada = 0x00000200,
    IntervencaoDoUsuario = 0x00000400,
    Reiniciando = 0x00000800,
    Completo = 0x00001000,
    Retido = 0x00002000,
}
