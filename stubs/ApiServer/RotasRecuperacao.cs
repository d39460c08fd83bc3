// Part of the stand-in for the EBD Ixvito REST server: password recovery, and the codes that
// the real server would e-mail (here printed to the console), valid 15 minutes.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasRecuperacao
{
    private static readonly Dictionary<string, (string Codigo, DateTime Expira)> Codigos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Prints a new 6-digit code for <paramref name="chave"/> instead of e-mailing it.</summary>
    public static void EmitirCodigo(string chave, string email, string assunto)
    {
        var codigo = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        Codigos[chave] = (codigo, DateTime.UtcNow.AddMinutes(15));
        Console.WriteLine($"[{assunto}] {email}: código {codigo} (válido por 15 minutos)");
    }

    /// <summary>True, and the code spent, when it is the one issued for the key and still valid.</summary>
    public static bool ConferirCodigo(string chave, string? codigo)
    {
        if (!Codigos.TryGetValue(chave, out var c) || c.Expira < DateTime.UtcNow
            || !string.Equals(c.Codigo, codigo?.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        Codigos.Remove(chave);
        return true;
    }

    private static JsonObject? Usuario(string? email) => Loja.Tabela("usuarios").FirstOrDefault(u =>
        string.Equals((string?)u["email"], email?.Trim(), StringComparison.OrdinalIgnoreCase) && u["deletado_em"] == null);

    [Rota("POST", "recuperacao/solicitar", Publica = true)]
    static Resposta Solicitar(Pedido p)
    {
        if (Usuario(p.Texto("email")) is not { } u) return Erro(404, "Nenhum usuário ativo com este e-mail.");
        EmitirCodigo("recuperacao:" + (string)u["id"]!, (string)u["email"]!, "recuperação de senha");
        return Ok(new { mensagem = "Código enviado para o e-mail informado." });
    }

    [Rota("POST", "recuperacao/redefinir", Publica = true)]
    static Resposta Redefinir(Pedido p)
    {
        if (string.IsNullOrWhiteSpace(p.Texto("nova_senha"))) return Erro(400, "Informe a nova senha.");
        if (Usuario(p.Texto("email")) is not { } u || !ConferirCodigo("recuperacao:" + (string)u["id"]!, p.Texto("codigo")))
            return Erro(400, "Código inválido ou expirado.");
        Loja.Senhas[(string)u["id"]!] = p.Texto("nova_senha")!;
        return Ok(new { mensagem = "Senha redefinida com sucesso." });
    }
}
