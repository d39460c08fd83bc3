using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ApiServer;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EBD_Ixvito.Tests;

/// <summary>
/// Set up once, before any test touches the program's singletons: the files SessionService
/// writes go to a temporary folder, and ApiService talks to stubs/ApiServer hosted here on
/// 127.0.0.1 with a free port.
/// </summary>
public static class Ambiente
{
    public static string Pasta { get; private set; } = "";
    public static string Endereco { get; private set; } = "";

    [ModuleInitializer]
    public static void Iniciar()
    {
        Pasta = Directory.CreateTempSubdirectory("ebd-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Pasta);
        Directory.SetCurrentDirectory(Pasta);

        var app = Servidor.Criar("http://127.0.0.1:0");
        app.StartAsync().GetAwaiter().GetResult();
        Endereco = app.Urls.First() + "/";
        Environment.SetEnvironmentVariable("EBD_API_URL", Endereco);
    }

    /// <summary>A church of its own, with its ADMIN, so that a test changes nobody else's data.</summary>
    public static (string Email, string Senha) NovaIgreja()
    {
        var email = $"admin-{Guid.NewGuid():N}@teste.local";
        lock (Loja.Trava) Loja.CriarIgreja("Igreja de Teste", "Admin de Teste", email, "segredo1");
        return (email, "segredo1");
    }

    /// <summary>Logs in through ApiService and keeps the session, as LoginViewModel does.</summary>
    public static async Task<Models.UsuarioDto> Entrar(string email, string senha)
    {
        var r = await Services.ApiService.Instance.Login(new Models.LoginRequest { Email = email, Senha = senha });
        Services.SessionService.Instance.Salvar(r!.Token!, r.Usuario!);
        return r.Usuario!;
    }

    /// <summary>Creates a user as ProfessoresPage does and answers his id and e-mail.</summary>
    public static async Task<(string Id, string Email)> CriarUsuario(string nome)
    {
        var email = $"{nome.ToLowerInvariant()}-{Guid.NewGuid():N}@teste.local";
        var r = await Services.ApiService.Instance.CriarUsuario(new Models.UsuarioCreateRequest { Nome = nome, Email = email, Senha = "senha-u", Perfil = "PROFESSOR" });
        return (r!.Id!, email);
    }

    /// <summary>Runs the call and answers the code that the server printed meanwhile instead of
    /// e-mailing it.</summary>
    public static async Task<string> CodigoImpresso(Func<Task> chamada)
    {
        var antes = Console.Out;
        var saida = new StringWriter();
        Console.SetOut(saida);
        try { await chamada(); }
        finally { Console.SetOut(antes); }
        return Regex.Match(saida.ToString(), @"código (\w+)").Groups[1].Value;
    }
}
