// Part of the stand-in for the EBD Ixvito REST server: classes (soft delete with deletado_em).
// A class's teacher is its `professor_id`, and also any user whose own `classe_id` names it; the
// names are read from the users table.
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasClasses
{
    static readonly string[] CamposClasse = ["nome", "faixa_etaria_id", "descricao", "professor_id"];

    /// <summary>The church's classes that are not deleted, by name.</summary>
    public static List<JsonObject> Ativas(string igrejaId) => Loja.Tabela("classes")
        .Where(c => (string?)c["igreja_id"] == igrejaId && c["deletado_em"] == null)
        .OrderBy(c => (string?)c["nome"], StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>The active users who teach the class.</summary>
    public static List<JsonObject> Professores(JsonObject classe) => Loja.Tabela("usuarios")
        .Where(u => u["deletado_em"] == null && (string?)u["igreja_id"] == (string?)classe["igreja_id"]
            && ((string?)u["id"] == (string?)classe["professor_id"] || (string?)u["classe_id"] == (string?)classe["id"]))
        .ToList();

    public static string? ProfessorNome(JsonObject classe) =>
        Professores(classe) is { Count: > 0 } ps ? string.Join(", ", ps.Select(u => (string?)u["nome"])) : null;

    public static string? FaixaNome(JsonObject classe) =>
        (string?)Loja.Achar("faixas-etarias", (string?)classe["faixa_etaria_id"] ?? "")?["nome"];

    static JsonObject Vista(JsonObject c)
    {
        var vista = (JsonObject)c.DeepClone();
        vista["faixa_etaria_nome"] = FaixaNome(c);
        var professores = Professores(c);
        vista["professores"] = new JsonArray(professores.Select(u => (JsonNode)new JsonObject { ["id"] = (string?)u["id"], ["nome"] = (string?)u["nome"] }).ToArray());
        vista["professor_nome"] = ProfessorNome(c);
        vista["total_alunos"] = RotasAlunos.Ativos(c).Count;
        return vista;
    }

    [Rota("GET", "classes")]
    static Resposta Listar(Pedido p) => Ok(new { status = "sucesso", dados = Ativas(p.IgrejaId).Select(Vista).ToList() });

    [Rota("POST", "classes")]
    static Resposta Criar(Pedido p)
    {
        var c = new JsonObject { ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["criado_em"] = Loja.Agora() };
        Campos.Copiar(c, p.Corpo, CamposClasse);
        Loja.Tabela("classes").Add(c);
        RotasHistorico.Registrar(p, "turmas", "CRIAR", $"Classe {c["nome"]} criada.");
        return Ok(new { id = (string)c["id"]!, mensagem = "Classe criada." });
    }

    [Rota("PUT", "classes/{id}")]
    static Resposta Atualizar(Pedido p)
    {
        if (Loja.DaIgreja("classes", p["id"], p.IgrejaId) is not { } c) return Erro(404, "Classe não encontrada.");
        Campos.Copiar(c, p.Corpo, CamposClasse);
        RotasHistorico.Registrar(p, "turmas", "EDITAR", $"Classe {c["nome"]} alterada.");
        return Ok(new { id = p["id"], mensagem = "Classe atualizada." });
    }

    [Rota("DELETE", "classes/{id}")]
    static Resposta Excluir(Pedido p)
    {
        if (Loja.DaIgreja("classes", p["id"], p.IgrejaId) is not { } c) return Erro(404, "Classe não encontrada.");
        c["deletado_em"] = Loja.Agora();
        RotasHistorico.Registrar(p, "turmas", "EXCLUIR", $"Classe {c["nome"]} desativada.");
        return Ok(new { mensagem = "Classe desativada." });
    }
}
