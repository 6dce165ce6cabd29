using Microsoft.Extensions.Hosting.WindowsServices;
using ElveLia.Terminal.Agente.Configuracao;
using ElveLia.Terminal.Agente.Servicos;
using ElveLia.Terminal.Nucleo.Comum;
using ElveLia.Terminal.Nucleo.Contratos.Ponte;

namespace ElveLia.Terminal.Agente;

/// <summary>
/// O início do agente: como serviço do Windows quando o Windows o inicia assim, como console nos
/// outros casos, ou um <c>diagnostico</c> que responde e sai.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var diagnostico = args.Length > 0 && args[0] == "diagnostico";
        var comoServico = WindowsServiceHelpers.IsWindowsService();
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });

        OpcoesDoAgente opcoes;
        PedidoDaPonte? pedido = null;
        try
        {
            if (diagnostico) pedido = Diagnostico.Pedido(args[1..]);
            opcoes = OpcoesDoAgente.Montar(builder.Configuration, ArgumentosDoAgente.Ler(diagnostico ? [] : args),
                comoServico, VersaoDoProduto.De(typeof(Program).Assembly));
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine(ArgumentosDoAgente.Uso);
            return 2;
        }
        catch (InvalidOperationException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        if (diagnostico)
        {
            // O JSON da resposta sai limpo na saída; o registro vai para a saída de erro.
            builder.Logging.AddFilter(null, LogLevel.Warning);
            builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        }
        builder.Services.AddWindowsService(o => o.ServiceName = OpcoesDoAgente.NomeDoServico);
        builder.Services.AddSingleton(opcoes);
        builder.Services.AddSingleton<MontagemDoAgente>();
        builder.Services.AddHostedService<ServicoDoAgente>();
        using var host = builder.Build();

        if (pedido is not null)
            return await Diagnostico.ExecutarAsync(pedido, host.Services.GetRequiredService<MontagemDoAgente>().Atendente,
                Console.Out, Console.Error, CancellationToken.None);

        await host.RunAsync();
        return 0;
    }
}
