// Part of the stand-in for the EBD Ixvito REST server: status, login and the caller's own account.
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasConta
{
    /// <summary>The user as the client reads him: church name, subscription, photo URL and the
    /// first class he teaches added, nothing secret.</summary>
    public static JsonObject Publico(Pedido p, JsonObject u)
    {
        var visto = (JsonObject)u.DeepClone();
        var igreja = Loja.Achar("igrejas", (string)u["igreja_id"]!);
        visto["nome_igreja"] = (string?)igreja?["nome"];
        visto["assinatura_ativa"] = (bool?)igreja?["assinatura_ativa"] ?? false;
        visto["graca_ativa"] = false;
        visto["periodo_graca_ativo"] = false;
        visto["foto_perfil_url"] = p.Url((string?)u["foto_perfil"]);
        var classe = Loja.Tabela("classes").FirstOrDefault(c => (string?)c["professor_id"] == (string?)u["id"] && c["deletado_em"] == null);
        visto["classe_id"] = (string?)classe?["id"];
        visto["classe_nome"] = (string?)classe?["nome"];
        return visto;
    }

    [Rota("GET", "status", Publica = true)]
    static Resposta Status(Pedido p) => Ok(new { status = "sucesso", mensagem = "API em funcionamento." });

    [Rota("POST", "login", Publica = true)]
    static Resposta Login(Pedido p)
    {
        var email = p.Texto("email")?.Trim() ?? "";
        var u = Loja.Tabela("usuarios").FirstOrDefault(x =>
            string.Equals((string?)x["email"], email, StringComparison.OrdinalIgnoreCase) && x["deletado_em"] == null);
        if (u == null || !Loja.Senhas.TryGetValue((string)u["id"]!, out var senha) || senha != p.Texto("senha"))
            return Erro(401, "E-mail ou senha inválidos.");

        var token = Loja.NovoToken();
        Loja.Tokens[token] = (string)u["id"]!;
        u["ultimo_acesso"] = Loja.Agora();
        RotasHistorico.Registrar(p, "usuarios", "LOGIN", $"{u["nome"]} entrou no sistema.", u);
        return Ok(new { token, usuario = Publico(p, u) });
    }

    [Rota("GET", "minha-conta")]
    static Resposta MinhaConta(Pedido p) => Ok(new { status = "sucesso", dados = Publico(p, p.Usuario!) });

    [Rota("PUT", "minha-conta/senha")]
    static Resposta AlterarSenha(Pedido p)
    {
        if (Loja.Senhas[p.UsuarioId] != p.Texto("senha_atual")) return Erro(400, "Senha atual incorreta.");
        if (string.IsNullOrWhiteSpace(p.Texto("nova_senha"))) return Erro(400, "Informe a nova senha.");
        Loja.Senhas[p.UsuarioId] = p.Texto("nova_senha")!;
        return Ok(new { mensagem = "Senha alterada com sucesso." });
    }

    [Rota("POST", "minha-conta/foto")]
    static Resposta EnviarFoto(Pedido p)
    {
        if (p.Arquivo == null) return Erro(400, "Envie a foto no campo 'foto'.");
        var caminho = Loja.Guardar(p.Arquivo);
        p.Usuario!["foto_perfil"] = caminho;
        return Ok(new { mensagem = "Foto atualizada.", url = p.Url(caminho), foto_perfil = caminho });
    }

    [Rota("DELETE", "minha-conta/foto")]
    static Resposta RemoverFoto(Pedido p)
    {
        p.Usuario!.Remove("foto_perfil");
        return Ok(new { mensagem = "Foto removida." });
    }
}
