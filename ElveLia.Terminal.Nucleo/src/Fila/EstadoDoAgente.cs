using System.Text.Json.Serialization;

namespace ElveLia.Terminal.Nucleo.Fila;

/// <summary>
/// Tudo que o operador pode querer conferir de um relance: a versão em uso, se o PDV já foi
/// vinculado, a loja/identificador, a situação do servidor e a de cada impressora.
/// </summary>
public sealed record EstadoDoAgente(
    string Versao,
    bool Vinculado,
    string Identificador,
    string Loja,
    ServidorNoEstado Servidor,
    IReadOnlyList<ImpressoraNoEstado> Impressoras,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MotivoSemVinculo? Motivo = null);

/// <summary>Situação do servidor e último contato em texto legível.</summary>
public sealed record ServidorNoEstado(string Situacao, string UltimoContato);

/// <summary>Uma impressora vinculada ao PDV, com o destino, a situação e o último erro.</summary>
public sealed record ImpressoraNoEstado(
    string ImpressoraId,
    string Nome,
    string DestinoTipo,
    string Destino,
    string Situacao,
    string UltimoErro);
