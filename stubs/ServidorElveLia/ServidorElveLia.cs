// Substituto do servidor do ElveLia nesta máquina: não é o servidor. Guarda em memória os terminais, os
// tokens, as impressoras e as balanças lidos do dados.json ao lado dele, atende as rotas /agente do agente
// e tem rotas /teste para quem experimenta (pôr trabalho na fila, pedir leitura de balança, revogar) e uma
// página simples de PDV em /.
using System.Text.Json;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Servidor;

namespace ElveLia.Terminal.ServidorElveLia;

public static class ServidorElveLia
{
    /// <summary>Quantas falhas um trabalho aguenta antes de ficar em ERRO.</summary>
    public const int TetoDeTentativas = 3;

    /// <summary>Quanto um pedido de leitura de balança espera a resposta do agente.</summary>
    public static readonly TimeSpan PrazoDaLeitura = TimeSpan.FromSeconds(60);

    public static void Main(string[] args) => Criar(args).Run();

    public static WebApplication Criar(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = OpcoesJson.Padrao.PropertyNamingPolicy;
            o.SerializerOptions.PropertyNameCaseInsensitive = true;
        });
        var app = builder.Build();
        var arquivo = Path.Combine(AppContext.BaseDirectory, app.Configuration["Dados"] ?? "dados.json");
        var estado = new Estado(JsonSerializer.Deserialize<Arquivo>(File.ReadAllText(arquivo), OpcoesJson.Padrao)!.Terminais);

        var agente = app.MapGroup("/agente");
        agente.MapPost("/anuncio", (HttpRequest r, PedidoDeAnuncio pedido) => estado.Autenticado(r, t =>
            pedido.Identificador is { } id && id != t.Identificador
                ? Erro(403, "IDENTIFICADOR_ERRADO", "O token é de outro terminal.")
                : Results.Ok(new { t.Identificador })));
        agente.MapGet("/configuracao", (HttpRequest r) => estado.Autenticado(r, t =>
            Results.Ok(new ConfiguracaoDoAgente(t.AparelhoId, t.Identificador, t.Loja, t.Impressoras, t.Balancas))));
        agente.MapGet("/impressoras/{id}/fila", (HttpRequest r, string id, int? limite) => estado.Autenticado(r, t =>
            estado.DaImpressora(t, id, () => Results.Ok(new FilaDeImpressao(estado.Trabalhos
                .Where(j => j.ImpressoraId == id && j.Situacao == SituacoesDoTrabalho.Pendente)
                .Take(limite ?? 10).Select(j => j.NaFila()).ToList())))));
        agente.MapPost("/trabalhos/{id}/impresso", (HttpRequest r, string id) => estado.Autenticado(r, t =>
            estado.DoTrabalho(t, id, j =>
            {
                if (j.Situacao != SituacoesDoTrabalho.Pendente)
                    return Erro(409, "JA_RESOLVIDO", $"O trabalho {id} já está {j.Situacao}.");
                j.Situacao = "IMPRESSO";
                return Results.Ok(new { j.Situacao });
            })));
        agente.MapPost("/trabalhos/{id}/erro", (HttpRequest r, string id, PedidoDeErro pedido) => estado.Autenticado(r, t =>
            estado.DoTrabalho(t, id, j =>
            {
                if (j.Situacao != SituacoesDoTrabalho.Pendente)
                    return Erro(409, "JA_RESOLVIDO", $"O trabalho {id} já está {j.Situacao}.");
                j.Tentativas++;
                j.UltimoErro = pedido.Mensagem;
                if (j.Tentativas >= TetoDeTentativas) j.Situacao = SituacoesDoTrabalho.Erro;
                return Results.Ok(new ResultadoDoErro(j.Situacao, j.Tentativas));
            })));
        agente.MapGet("/balancas/pedidos", async (HttpRequest r, int? espera, CancellationToken ct) =>
        {
            var ate = DateTimeOffset.Now + TimeSpan.FromSeconds(Math.Clamp(espera ?? 0, 0, 60));
            while (true)
            {
                var resposta = estado.Autenticado(r, t =>
                {
                    var entregues = estado.EntregarLeituras(t);
                    // null: ainda não há pedido e a espera não acabou; a volta seguinte olha de novo.
                    return entregues.Count > 0 || DateTimeOffset.Now >= ate ? Results.Ok(new PedidosDeLeituraDaBalanca(entregues)) : null!;
                });
                if (resposta is not null) return resposta;
                await Task.Delay(200, ct);
            }
        });
        agente.MapPost("/balancas/pedidos/{id}/resultado", (HttpRequest r, string id, ResultadoDaLeituraRemota resultado) => estado.Autenticado(r, t =>
            estado.DaLeitura(t, id, l =>
            {
                if (l.Resultado is not null || DateTimeOffset.Now - l.CriadoEm > PrazoDaLeitura)
                    return Erro(409, "JA_RESPONDIDO", $"O pedido {id} já foi respondido ou passou do prazo.");
                l.Resultado = resultado;
                return Results.Ok(new { l.Id });
            })));
        agente.MapPut("/maquina", (HttpRequest r, PedidoDaMaquina pedido) => estado.Autenticado(r, t =>
        {
            t.Maquina = pedido;
            return Results.Ok(new { t.Identificador });
        }));

        var teste = app.MapGroup("/teste");
        teste.MapPost("/impressoras/{id}/trabalhos", (string id, NovoTrabalho novo) =>
            estado.NovoTrabalho(id, novo) is { } j ? Results.Ok(j) : Erro(404, "NAO_ENCONTRADO", $"Não há impressora {id}."));
        teste.MapGet("/trabalhos", () => Results.Ok(estado.Com(() => estado.Trabalhos.ToList())));
        teste.MapPost("/balancas/{id}/leituras", (string id) =>
            estado.NovaLeitura(id) is { } l ? Results.Ok(l) : Erro(404, "NAO_ENCONTRADO", $"Não há balança {id}."));
        teste.MapGet("/leituras/{id}", (string id) =>
            estado.Com(() => estado.Leituras.FirstOrDefault(l => l.Id == id)) is { } l ? Results.Ok(l) : Erro(404, "NAO_ENCONTRADO", $"Não há leitura {id}."));
        teste.MapGet("/terminais/{identificador}", (string identificador) =>
            estado.Terminal(identificador) is { } t ? Results.Ok(new { t.Identificador, t.Loja, t.Revogado, t.Maquina }) : Erro(404, "NAO_ENCONTRADO", "Terminal desconhecido."));
        teste.MapPost("/terminais/{identificador}/revogar", (string identificador) =>
            estado.Terminal(identificador) is { } t ? Results.Ok(new { t.Identificador, Revogado = t.Revogado = true }) : Erro(404, "NAO_ENCONTRADO", "Terminal desconhecido."));

        app.MapGet("/", () => Results.Content(Pdv, "text/html; charset=utf-8"));
        return app;
    }

    private static IResult Erro(int status, string codigo, string mensagem) =>
        Results.Json(new { Erro = new { Codigo = codigo, Mensagem = mensagem } }, OpcoesJson.Padrao, statusCode: status);

    private const string Pdv = """
        <!doctype html>
        <html lang="pt-BR"><head><meta charset="utf-8"><title>PDV ElveLia</title></head>
        <body style="font-family: sans-serif; margin: 2em">
        <h1>PDV ElveLia</h1>
        <p>Página de PDV do servidor substituto desta máquina.</p>
        </body></html>
        """;

    private sealed record Arquivo(List<Terminal> Terminais);

    public sealed class Terminal
    {
        public string AparelhoId { get; set; } = "";
        public string Identificador { get; set; } = "";
        public string Token { get; set; } = "";
        public string Loja { get; set; } = "";
        public bool Revogado { get; set; }
        public List<ImpressoraDoTerminal> Impressoras { get; set; } = [];
        public List<BalancaDoTerminal> Balancas { get; set; } = [];
        public PedidoDaMaquina? Maquina { get; set; }
    }

    public sealed record NovoTrabalho(string? Tipo, string? Conteudo, int? Vias, string? ReimpressaoDe, bool? AbrirGaveta, List<LinhaDoPapel>? Linhas);

    public sealed class Trabalho
    {
        public required string Id { get; init; }
        public required string ImpressoraId { get; init; }
        public required NovoTrabalho Pedido { get; init; }
        public DateTimeOffset CriadoEm { get; } = DateTimeOffset.Now;
        public string Situacao { get; set; } = SituacoesDoTrabalho.Pendente;
        public int Tentativas { get; set; }
        public string? UltimoErro { get; set; }

        public TrabalhoNaFila NaFila() => new(Id, ImpressoraId, Pedido.Tipo ?? "PEDIDO", Pedido.Conteudo ?? "", Pedido.Vias, Tentativas,
            JsonSerializer.SerializeToElement(CriadoEm), Pedido.ReimpressaoDe, Pedido.AbrirGaveta, Pedido.Linhas);
    }

    public sealed class Leitura
    {
        public required string Id { get; init; }
        public required BalancaDoTerminal Balanca { get; init; }
        public DateTimeOffset CriadoEm { get; } = DateTimeOffset.Now;
        public bool Entregue { get; set; }
        public ResultadoDaLeituraRemota? Resultado { get; set; }
    }

    /// <summary>O estado em memória; tudo passa pela mesma trava.</summary>
    private sealed class Estado(List<Terminal> terminais)
    {
        private readonly Lock _trava = new();
        private int _ultimoId;
        public List<Trabalho> Trabalhos { get; } = [];
        public List<Leitura> Leituras { get; } = [];

        public T Com<T>(Func<T> acao) { lock (_trava) return acao(); }

        public Terminal? Terminal(string identificador) => Com(() => terminais.FirstOrDefault(t => t.Identificador == identificador));

        /// <summary>O token do cabeçalho escolhe o terminal: desconhecido 401, revogado 403.</summary>
        public IResult Autenticado(HttpRequest pedido, Func<Terminal, IResult> acao) => Com(() =>
        {
            var cabecalho = pedido.Headers.Authorization.ToString();
            var token = cabecalho.StartsWith("Bearer ", StringComparison.Ordinal) ? cabecalho[7..] : null;
            var terminal = terminais.FirstOrDefault(t => t.Token == token);
            if (terminal is null) return Erro(401, "TOKEN_DESCONHECIDO", "Token desconhecido.");
            if (terminal.Revogado) return Erro(403, "TERMINAL_REVOGADO", "Este terminal foi revogado.");
            return acao(terminal);
        });

        public IResult DaImpressora(Terminal terminal, string id, Func<IResult> acao)
        {
            if (terminal.Impressoras.Any(i => i.ImpressoraId == id)) return acao();
            return terminais.Any(t => t.Impressoras.Any(i => i.ImpressoraId == id))
                ? Erro(403, "IMPRESSORA_DE_OUTRO_TERMINAL", $"A impressora {id} é de outro terminal.")
                : Erro(404, "NAO_ENCONTRADO", $"Não há impressora {id}.");
        }

        public IResult DoTrabalho(Terminal terminal, string id, Func<Trabalho, IResult> acao) =>
            Trabalhos.FirstOrDefault(j => j.Id == id) is { } trabalho
                ? DaImpressora(terminal, trabalho.ImpressoraId, () => acao(trabalho))
                : Erro(404, "NAO_ENCONTRADO", $"Não há trabalho {id}.");

        public IResult DaLeitura(Terminal terminal, string id, Func<Leitura, IResult> acao) =>
            Leituras.FirstOrDefault(l => l.Id == id) is not { } leitura ? Erro(404, "NAO_ENCONTRADO", $"Não há pedido de leitura {id}.")
            : terminal.Balancas.Contains(leitura.Balanca) ? acao(leitura)
            : Erro(403, "BALANCA_DE_OUTRO_TERMINAL", $"O pedido {id} é de outro terminal.");

        public List<PedidoDeLeituraDaBalanca> EntregarLeituras(Terminal terminal)
        {
            var novas = Leituras.Where(l => !l.Entregue && terminal.Balancas.Contains(l.Balanca)).ToList();
            novas.ForEach(l => l.Entregue = true);
            return novas.Select(l => new PedidoDeLeituraDaBalanca(l.Id, l.Balanca.Id, l.Balanca.Porta, l.Balanca.Protocolo, l.Balanca.Velocidade)).ToList();
        }

        public Trabalho? NovoTrabalho(string impressoraId, NovoTrabalho novo) => Com(() =>
        {
            if (!terminais.Any(t => t.Impressoras.Any(i => i.ImpressoraId == impressoraId))) return null;
            var trabalho = new Trabalho { Id = "T" + ++_ultimoId, ImpressoraId = impressoraId, Pedido = novo };
            Trabalhos.Add(trabalho);
            return trabalho;
        });

        public Leitura? NovaLeitura(string balancaId) => Com(() =>
        {
            var balanca = terminais.SelectMany(t => t.Balancas).FirstOrDefault(b => b.Id == balancaId);
            if (balanca is null) return null;
            var leitura = new Leitura { Id = "L" + ++_ultimoId, Balanca = balanca };
            Leituras.Add(leitura);
            return leitura;
        });
    }
}
