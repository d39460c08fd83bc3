// Part of the stand-in for the EBD Ixvito REST server: students (soft delete with deletado_em,
// reactivation, photo served back at an absolute URL).
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasAlunos
{
    static readonly string[] CamposAluno =
    [
        "nome", "sexo", "data_nascimento", "telefone", "email", "escolaridade", "estado_civil", "endereco_cep",
        "endereco_logradouro", "endereco_numero", "endereco_bairro", "endereco_cidade", "endereco_estado",
        "responsaveis", "classe_id"
    ];

    /// <summary>The class's students that are not deleted.</summary>
    public static List<JsonObject> Ativos(JsonObject classe) => Loja.Tabela("alunos")
        .Where(a => (string?)a["classe_id"] == (string?)classe["id"] && a["deletado_em"] == null
            && (string?)a["igreja_id"] == (string?)classe["igreja_id"])
        .OrderBy(a => (string?)a["nome"], StringComparer.CurrentCultureIgnoreCase).ToList();

    static JsonObject Visto(Pedido p, JsonObject a)
    {
        var visto = (JsonObject)a.DeepClone();
        visto["classe_nome"] = (string?)Loja.Achar("classes", (string?)a["classe_id"] ?? "")?["nome"];
        visto["foto_perfil_url"] = p.Url((string?)a["foto_perfil"]);
        return visto;
    }

    [Rota("GET", "alunos")]
    static Resposta Listar(Pedido p)
    {
        var status = p.Q("status") ?? "ativos";
        var classe = p.Q("classe_id");
        var alunos = Loja.Tabela("alunos").Where(a => (string?)a["igreja_id"] == p.IgrejaId
                && (classe == null || (string?)a["classe_id"] == classe)
                && (status == "todos" || (status == "inativos") == (a["deletado_em"] != null)))
            .OrderBy(a => (string?)a["nome"], StringComparer.CurrentCultureIgnoreCase);
        return Ok(new { status = "sucesso", dados = alunos.Select(a => Visto(p, a)).ToList() });
    }

    [Rota("POST", "alunos")]
    static Resposta Criar(Pedido p)
    {
        var a = new JsonObject { ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["criado_em"] = Loja.Agora() };
        Campos.Copiar(a, p.Corpo, CamposAluno);
        Loja.Tabela("alunos").Add(a);
        RotasHistorico.Registrar(p, "alunos", "CRIAR", $"Aluno {a["nome"]} cadastrado.");
        return Ok(new { id = (string)a["id"]!, mensagem = "Aluno cadastrado." });
    }

    [Rota("PUT", "alunos/{id}")]
    static Resposta Atualizar(Pedido p)
    {
        if (Loja.DaIgreja("alunos", p["id"], p.IgrejaId) is not { } a) return Erro(404, "Aluno não encontrado.");
        Campos.Copiar(a, p.Corpo, CamposAluno);
        RotasHistorico.Registrar(p, "alunos", "EDITAR", $"Aluno {a["nome"]} alterado.");
        return Ok(new { id = p["id"], mensagem = "Aluno atualizado." });
    }

    [Rota("DELETE", "alunos/{id}")]
    static Resposta Excluir(Pedido p)
    {
        if (Loja.DaIgreja("alunos", p["id"], p.IgrejaId) is not { } a) return Erro(404, "Aluno não encontrado.");
        a["deletado_em"] = Loja.Agora();
        RotasHistorico.Registrar(p, "alunos", "EXCLUIR", $"Aluno {a["nome"]} desativado.");
        return Ok(new { mensagem = "Aluno desativado." });
    }

    [Rota("POST", "alunos/{id}/reativar")]
    static Resposta Reativar(Pedido p)
    {
        if (Loja.DaIgreja("alunos", p["id"], p.IgrejaId) is not { } a) return Erro(404, "Aluno não encontrado.");
        a.Remove("deletado_em");
        RotasHistorico.Registrar(p, "alunos", "EDITAR", $"Aluno {a["nome"]} reativado.");
        return Ok(new { id = p["id"], mensagem = "Aluno reativado." });
    }

    [Rota("POST", "alunos/{id}/foto")]
    [Rota("POST", "alunos-fotos/{id}")]
    static Resposta EnviarFoto(Pedido p)
    {
        if (Loja.DaIgreja("alunos", p["id"], p.IgrejaId) is not { } a) return Erro(404, "Aluno não encontrado.");
        if (p.Arquivo == null) return Erro(400, "Envie a foto no campo 'foto'.");
        var caminho = Loja.Guardar(p.Arquivo);
        a["foto_perfil"] = caminho;
        return Ok(new { id = p["id"], mensagem = "Foto atualizada.", url = p.Url(caminho), foto_perfil = caminho });
    }

    [Rota("DELETE", "alunos/{id}/foto")]
    static Resposta RemoverFoto(Pedido p)
    {
        if (Loja.DaIgreja("alunos", p["id"], p.IgrejaId) is not { } a) return Erro(404, "Aluno não encontrado.");
        a.Remove("foto_perfil");
        return Ok(new { mensagem = "Foto removida." });
    }
}
