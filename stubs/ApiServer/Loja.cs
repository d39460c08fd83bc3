// Part of the stand-in for the EBD Ixvito REST server: the in-memory store. Records are JSON
// objects with the client's field names, kept in named tables; passwords, tokens and uploaded
// files are kept apart so that no route sends them back.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ApiServer;

public static class Loja
{
    public const string EmailAdmin = "admin@ebd.local";
    public const string SenhaAdmin = "admin123";

    public static readonly object Trava = new();
    private static readonly Dictionary<string, List<JsonObject>> Tabelas = new();
    public static readonly Dictionary<string, string> Senhas = new();
    public static readonly Dictionary<string, string> Tokens = new();
    public static readonly Dictionary<string, (string Tipo, byte[] Bytes)> Arquivos = new();

    static Loja()
    {
        CriarIgreja("Igreja Exemplo", "Administrador", EmailAdmin, SenhaAdmin);
        Tabela("configuracoes").Add(new JsonObject
        {
            ["chave"] = "versao_minima_android", ["valor"] = "1.0.0",
            ["descricao"] = "Versão mínima do aplicativo Android", ["atualizado_em"] = Agora()
        });
    }

    public static List<JsonObject> Tabela(string nome)
    {
        if (!Tabelas.TryGetValue(nome, out var lista)) Tabelas[nome] = lista = new List<JsonObject>();
        return lista;
    }

    public static JsonObject? Achar(string tabela, string id) =>
        Tabela(tabela).FirstOrDefault(r => (string?)r["id"] == id);

    /// <summary>A record of the caller's church, or null.</summary>
    public static JsonObject? DaIgreja(string tabela, string id, string igrejaId) =>
        Achar(tabela, id) is { } r && (string?)r["igreja_id"] == igrejaId ? r : null;

    public static string NovoId() => Guid.NewGuid().ToString();
    public static string NovoToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    public static string Agora() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    /// <summary>Creates a church with its ADMIN user; answers the user.</summary>
    public static JsonObject CriarIgreja(string nome, string adminNome, string email, string senha)
    {
        var igreja = new JsonObject { ["id"] = NovoId(), ["nome"] = nome, ["assinatura_ativa"] = false, ["criado_em"] = Agora() };
        Tabela("igrejas").Add(igreja);
        var admin = new JsonObject
        {
            ["id"] = NovoId(), ["nome"] = adminNome, ["email"] = email, ["perfil"] = "ADMIN",
            ["igreja_id"] = (string)igreja["id"]!, ["criado_em"] = Agora()
        };
        Tabela("usuarios").Add(admin);
        Senhas[(string)admin["id"]!] = senha;
        return admin;
    }

    /// <summary>Only a test's own in-process call marks a church as paid; no route does.</summary>
    public static void MarcarPaga(string igrejaId)
    {
        lock (Trava) Achar("igrejas", igrejaId)!["assinatura_ativa"] = true;
    }

    /// <summary>Keeps an uploaded file and answers the path it is served at.</summary>
    public static string Guardar(Arquivo arquivo)
    {
        var nome = NovoId() + Path.GetExtension(arquivo.Nome).ToLowerInvariant();
        Arquivos[nome] = (arquivo.Tipo, arquivo.Bytes);
        return "/uploads/" + nome;
    }
}
