// Part of the stand-in for the EBD Ixvito REST server: age groups. The universal groups belong to
// no church and are seen by every church; each church adds its own and hides any of them for
// itself (table "faixas-ocultas": faixa_id, igreja_id).
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasFaixas
{
    static RotasFaixas()
    {
        (string Nome, int? Min, int? Max)[] universais =
        [
            ("Berçário", 0, 2), ("Maternal", 3, 4), ("Jardim de Infância", 5, 6), ("Primários", 7, 8),
            ("Juniores", 9, 11), ("Pré-adolescentes", 12, 14), ("Adolescentes", 15, 17), ("Jovens", 18, 29), ("Adultos", 30, null)
        ];
        var ordem = 0;
        foreach (var (nome, min, max) in universais)
            Loja.Tabela("faixas-etarias").Add(new JsonObject
            {
                ["id"] = Loja.NovoId(), ["nome"] = nome, ["idade_min"] = min, ["idade_max"] = max,
                ["ordem_exibicao"] = ++ordem, ["universal"] = true, ["criado_em"] = Loja.Agora()
            });
    }

    /// <summary>The groups the church sees: the universal ones and its own, not deleted.</summary>
    public static IEnumerable<JsonObject> DaIgreja(string igrejaId) => Loja.Tabela("faixas-etarias")
        .Where(f => f["deletado_em"] == null && (Campos.Bool(f["universal"]) || (string?)f["igreja_id"] == igrejaId));

    static JsonObject? Achar(Pedido p) => DaIgreja(p.IgrejaId).FirstOrDefault(f => (string?)f["id"] == p["id"]);

    static bool Oculta(string faixaId, string igrejaId) => Loja.Tabela("faixas-ocultas")
        .Any(o => (string?)o["faixa_id"] == faixaId && (string?)o["igreja_id"] == igrejaId);

    static JsonObject Visto(JsonObject f, string igrejaId)
    {
        var visto = (JsonObject)f.DeepClone();
        visto["universal"] = Campos.Bool(f["universal"]);
        visto["oculta"] = Oculta((string)f["id"]!, igrejaId);
        return visto;
    }

    [Rota("GET", "faixas-etarias")]
    static Resposta Listar(Pedido p) => Ok(new
    {
        status = "sucesso",
        dados = DaIgreja(p.IgrejaId).OrderBy(f => Campos.Int(f["ordem_exibicao"])).ThenBy(f => (string?)f["nome"])
            .Select(f => Visto(f, p.IgrejaId)).ToList()
    });

    [Rota("POST", "faixas-etarias")]
    static Resposta Criar(Pedido p)
    {
        var f = new JsonObject
        {
            ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["universal"] = false, ["criado_em"] = Loja.Agora(),
            ["ordem_exibicao"] = DaIgreja(p.IgrejaId).Select(x => Campos.Int(x["ordem_exibicao"])).DefaultIfEmpty().Max() + 1
        };
        Campos.Copiar(f, p.Corpo, "nome", "idade_min", "idade_max");
        Loja.Tabela("faixas-etarias").Add(f);
        return Ok(new { status = "sucesso", dados = Visto(f, p.IgrejaId) });
    }

    [Rota("PUT", "faixas-etarias/{id}")]
    static Resposta Atualizar(Pedido p)
    {
        if (Achar(p) is not { } f) return Erro(404, "Faixa etária não encontrada.");
        if (Campos.Bool(f["universal"])) return Erro(403, "Faixas universais não podem ser alteradas. Use ocultar.");
        Campos.Copiar(f, p.Corpo, "nome", "idade_min", "idade_max");
        // The client sends 0 when it has no order of its own: the stored order stays.
        if (Campos.Int(p.Corpo["ordem_exibicao"]) > 0) f["ordem_exibicao"] = Campos.Int(p.Corpo["ordem_exibicao"]);
        return Ok(new { status = "sucesso", dados = Visto(f, p.IgrejaId) });
    }

    [Rota("DELETE", "faixas-etarias/{id}")]
    static Resposta Excluir(Pedido p)
    {
        if (Achar(p) is not { } f) return Erro(404, "Faixa etária não encontrada.");
        if (Campos.Bool(f["universal"])) return Erro(403, "Faixas universais não podem ser excluídas. Use ocultar.");
        f["deletado_em"] = Loja.Agora();
        return Ok(new { mensagem = "Faixa etária excluída." });
    }

    [Rota("PATCH", "faixas-etarias/{id}/visibilidade")]
    static Resposta Visibilidade(Pedido p)
    {
        if (Achar(p) is not { } f) return Erro(404, "Faixa etária não encontrada.");
        var ocultas = Loja.Tabela("faixas-ocultas");
        ocultas.RemoveAll(o => (string?)o["faixa_id"] == p["id"] && (string?)o["igreja_id"] == p.IgrejaId);
        if (Campos.Bool(p.Corpo["ocultar"])) ocultas.Add(new JsonObject { ["faixa_id"] = p["id"], ["igreja_id"] = p.IgrejaId });
        return Ok(new { mensagem = Campos.Bool(p.Corpo["ocultar"]) ? "Faixa ocultada." : "Faixa visível." });
    }
}
