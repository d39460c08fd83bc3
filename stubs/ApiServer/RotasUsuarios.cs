// Part of the stand-in for the EBD Ixvito REST server: the users of the caller's church, their
// photos and the classes a teacher teaches (the class's `professor_id`).
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasUsuarios
{
    private static readonly string[] Perfis = ["ADMIN", "SECRETARIO", "PROFESSOR", "TESOUREIRO"];

    /// <summary>E-mails are unique across churches: the login looks the user up by e-mail alone.</summary>
    public static bool EmailEmUso(string email, JsonObject? exceto = null) => Loja.Tabela("usuarios").Any(u =>
        u != exceto && string.Equals((string?)u["email"], email, StringComparison.OrdinalIgnoreCase));

    private static Resposta NaoEncontrado => Erro(404, "Usuário não encontrado.");

    /// <summary>Checks the fields a create or update sends; null when they are fine.</summary>
    private static Resposta? Validar(Pedido p, string perfil, JsonObject? exceto)
    {
        if (string.IsNullOrWhiteSpace(p.Texto("nome")) || string.IsNullOrWhiteSpace(p.Texto("email")))
            return Erro(400, "Informe o nome e o e-mail.");
        if (!Perfis.Contains(perfil)) return Erro(400, "Perfil inválido.");
        return EmailEmUso(p.Texto("email")!.Trim(), exceto) ? Erro(409, "Já existe um usuário com este e-mail.") : null;
    }

    /// <summary>Links the teacher to the class the body names, if any; a null classe_id leaves his links.</summary>
    private static void VincularClasse(Pedido p, string usuarioId)
    {
        if (p.Texto("classe_id") is { Length: > 0 } id && Loja.DaIgreja("classes", id, p.IgrejaId) is { } classe)
            classe["professor_id"] = usuarioId;
    }

    [Rota("GET", "usuarios")]
    static Resposta Listar(Pedido p)
    {
        var status = p.Q("status");
        var lista = Loja.Tabela("usuarios")
            .Where(u => (string?)u["igreja_id"] == p.IgrejaId && status switch
            {
                "ativos" => u["deletado_em"] == null,
                "inativos" => u["deletado_em"] != null,
                _ => true
            })
            .OrderBy(u => (string?)u["nome"], StringComparer.CurrentCultureIgnoreCase)
            .Select(u => RotasConta.Publico(p, u)).ToList();
        return Ok(new { status = "sucesso", dados = lista });
    }

    [Rota("POST", "usuarios")]
    static Resposta Criar(Pedido p)
    {
        var perfil = (p.Texto("perfil") ?? "PROFESSOR").ToUpperInvariant();
        if (Validar(p, perfil, null) is { } erro) return erro;
        if (string.IsNullOrWhiteSpace(p.Texto("senha"))) return Erro(400, "Informe a senha.");
        var u = new JsonObject
        {
            ["id"] = Loja.NovoId(), ["nome"] = p.Texto("nome")!.Trim(), ["email"] = p.Texto("email")!.Trim(),
            ["perfil"] = perfil, ["igreja_id"] = p.IgrejaId, ["criado_em"] = Loja.Agora()
        };
        var id = (string)u["id"]!;
        Loja.Tabela("usuarios").Add(u);
        Loja.Senhas[id] = p.Texto("senha")!;
        VincularClasse(p, id);
        RotasHistorico.Registrar(p, "usuarios", "CRIAR", $"Usuário {u["nome"]} ({perfil}) cadastrado.");
        return Ok(new { id, mensagem = "Usuário cadastrado." });
    }

    [Rota("PUT", "usuarios/{id}")]
    static Resposta Atualizar(Pedido p)
    {
        if (Loja.DaIgreja("usuarios", p["id"], p.IgrejaId) is not { } u) return NaoEncontrado;
        var perfil = (p.Texto("perfil") ?? (string)u["perfil"]!).ToUpperInvariant();
        if (Validar(p, perfil, u) is { } erro) return erro;
        u["nome"] = p.Texto("nome")!.Trim();
        u["email"] = p.Texto("email")!.Trim();
        u["perfil"] = perfil;
        if (!string.IsNullOrWhiteSpace(p.Texto("senha"))) Loja.Senhas[p["id"]] = p.Texto("senha")!;
        VincularClasse(p, p["id"]);
        RotasHistorico.Registrar(p, "usuarios", "EDITAR", $"Usuário {u["nome"]} alterado.");
        return Ok(new { id = p["id"], mensagem = "Usuário atualizado." });
    }

    [Rota("DELETE", "usuarios/{id}")]
    static Resposta Excluir(Pedido p)
    {
        if (Loja.DaIgreja("usuarios", p["id"], p.IgrejaId) is not { } u) return NaoEncontrado;
        u["deletado_em"] ??= Loja.Agora();
        RotasHistorico.Registrar(p, "usuarios", "EXCLUIR", $"Usuário {u["nome"]} desativado.");
        return Ok(new { mensagem = "Usuário desativado." });
    }

    [Rota("POST", "usuarios/{id}/reativar")]
    static Resposta Reativar(Pedido p)
    {
        if (Loja.DaIgreja("usuarios", p["id"], p.IgrejaId) is not { } u) return NaoEncontrado;
        u.Remove("deletado_em");
        RotasHistorico.Registrar(p, "usuarios", "EDITAR", $"Usuário {u["nome"]} reativado.");
        return Ok(new { mensagem = "Usuário reativado." });
    }

    private static IEnumerable<JsonObject> ClassesDaIgreja(Pedido p) =>
        Loja.Tabela("classes").Where(c => (string?)c["igreja_id"] == p.IgrejaId && c["deletado_em"] == null);

    [Rota("GET", "usuarios/{id}/classes")]
    static Resposta Classes(Pedido p)
    {
        if (Loja.DaIgreja("usuarios", p["id"], p.IgrejaId) == null) return NaoEncontrado;
        return Ok(new { status = "sucesso", dados = ClassesDaIgreja(p).Where(c => (string?)c["professor_id"] == p["id"]).ToList() });
    }

    [Rota("PUT", "usuarios/{id}/classes")]
    static Resposta AtualizarClasses(Pedido p)
    {
        if (Loja.DaIgreja("usuarios", p["id"], p.IgrejaId) == null) return NaoEncontrado;
        var ids = (p.Corpo["classes_ids"] as JsonArray ?? []).Select(c => c?.ToString()).ToList();
        var classes = ClassesDaIgreja(p).ToList();
        if (ids.Any(id => classes.All(c => (string?)c["id"] != id))) return Erro(400, "Classe não encontrada.");
        foreach (var c in classes)
        {
            if (ids.Contains((string?)c["id"])) c["professor_id"] = p["id"];
            else if ((string?)c["professor_id"] == p["id"]) c.Remove("professor_id");
        }
        return Ok(new { mensagem = "Classes do usuário atualizadas." });
    }

    [Rota("POST", "usuarios/{id}/foto")]
    static Resposta EnviarFoto(Pedido p)
    {
        if (Loja.DaIgreja("usuarios", p["id"], p.IgrejaId) is not { } u) return NaoEncontrado;
        if (p.Arquivo == null) return Erro(400, "Envie a foto no campo 'foto'.");
        var caminho = Loja.Guardar(p.Arquivo);
        u["foto_perfil"] = caminho;
        return Ok(new { mensagem = "Foto atualizada.", url = p.Url(caminho), foto_perfil = caminho });
    }

    [Rota("DELETE", "usuarios/{id}/foto")]
    static Resposta RemoverFoto(Pedido p)
    {
        if (Loja.DaIgreja("usuarios", p["id"], p.IgrejaId) is not { } u) return NaoEncontrado;
        u.Remove("foto_perfil");
        return Ok(new { mensagem = "Foto removida." });
    }

    [Rota("POST", "usuarios/{id}/email-boas-vindas")]
    static Resposta EmailBoasVindas(Pedido p)
    {
        if (Loja.DaIgreja("usuarios", p["id"], p.IgrejaId) is not { } u) return NaoEncontrado;
        var igreja = (string?)Loja.Achar("igrejas", p.IgrejaId)?["nome"];
        Console.WriteLine($"[boas-vindas] {u["email"]}: {u["nome"]}, você foi cadastrado(a) na EBD da {igreja}. Entre com este e-mail.");
        return Ok(new { mensagem = "E-mail de boas-vindas enviado." });
    }
}
