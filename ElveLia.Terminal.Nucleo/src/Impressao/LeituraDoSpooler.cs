namespace ElveLia.Terminal.Nucleo.Impressao;

/// <summary>
/// Uma leitura do spooler: a situação do trabalho e o texto que veio com ela. Fica num registro para o
/// <see cref="AcompanhamentoDoSpooler"/> poder comparar leituras por igualdade.
/// </summary>
public readonly record struct LeituraDoSpooler(SituacaoNoSpooler Situacao, string Texto);
