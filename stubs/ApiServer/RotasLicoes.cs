// Part of the stand-in for the EBD Ixvito REST server: lessons (table "licoes": titulo,
// numero_aula, data_aula yyyy-MM-dd, descricao; soft delete) and their roll-call status, which
// follows the class reports sent for them.
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasLicoes
{
    static readonly string[] CamposLicao = ["titulo", "numero_aula", "data_aula", "descricao"];

    /// <summary>The church's lessons that are not deleted, in class order.</summary>
    public static List<JsonObject> Ativas(string igrejaId) => Loja.Tabela("licoes")
        .Where(l => (string?)l["igreja_id"] == igrejaId && l["deletado_em"] == null)
        .OrderBy(l => Campos.Data(l["data_aula"])).ThenBy(l => Campos.Int(l["numero_aula"])).ToList();

    public static JsonObject? Achar(string id, string igrejaId) =>
        Loja.DaIgreja("licoes", id, igrejaId) is { } l && l["deletado_em"] == null ? l : null;

    [Rota("GET", "licoes")]
    static Resposta Listar(Pedido p) => Ok(new { status = "sucesso", dados = Ativas(p.IgrejaId) });

    [Rota("GET", "licoes-status")]
    static Resposta Status(Pedido p)
    {
        var classes = RotasClasses.Ativas(p.IgrejaId);
        return Ok(new
        {
            status = "sucesso",
            dados = Ativas(p.IgrejaId).Select(l =>
            {
                var enviadas = classes.Count(c => RotasRelatorios.DaClasse((string)l["id"]!, (string)c["id"]!) != null);
                return new
                {
                    licao_id = (string?)l["id"], titulo = (string?)l["titulo"], numero_aula = Campos.Int(l["numero_aula"]),
                    data_aula = (string?)l["data_aula"], classes_submetidas = enviadas, total_classes = classes.Count,
                    status_chamada = enviadas == 0 ? "PENDENTE" : enviadas < classes.Count ? "INICIADA" : "CONCLUIDA"
                };
            }).ToList()
        });
    }

    [Rota("POST", "licoes")]
    static Resposta Criar(Pedido p)
    {
        var l = new JsonObject { ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["criado_em"] = Loja.Agora() };
        Campos.Copiar(l, p.Corpo, CamposLicao);
        Loja.Tabela("licoes").Add(l);
        return Ok(new { status = "sucesso", licao_id = (string)l["id"]!, mensagem = "Lição criada." });
    }

    [Rota("PUT", "licoes/{id}")]
    static Resposta Atualizar(Pedido p)
    {
        if (Achar(p["id"], p.IgrejaId) is not { } l) return Erro(404, "Lição não encontrada.");
        Campos.Copiar(l, p.Corpo, CamposLicao);
        return Ok(new { id = p["id"], mensagem = "Lição atualizada." });
    }

    [Rota("DELETE", "licoes/{id}")]
    static Resposta Excluir(Pedido p)
    {
        if (Achar(p["id"], p.IgrejaId) is not { } l) return Erro(404, "Lição não encontrada.");
        l["deletado_em"] = Loja.Agora();
        return Ok(new { mensagem = "Lição excluída." });
    }
}
