// Part of the stand-in for the EBD Ixvito REST server: class reports (table "relatorios", one per
// lesson and class: licao_id, classe_id, qtd_biblias, qtd_revistas, qtd_visitantes, valor_oferta,
// anotacoes, usuario_id, and `chamada` as the client sends it: [{aluno_id, presente, oferta}]),
// the lesson's ranking, the general reports (table "relatorios-gerais": licao_id, status
// ABERTO/FECHADO; totals summed from the class reports) and the quarter's student frequencies.
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasRelatorios
{
    public static List<JsonObject> DaLicao(string licaoId) =>
        Loja.Tabela("relatorios").Where(r => (string?)r["licao_id"] == licaoId).ToList();

    public static JsonObject? DaClasse(string licaoId, string classeId) => Loja.Tabela("relatorios")
        .FirstOrDefault(r => (string?)r["licao_id"] == licaoId && (string?)r["classe_id"] == classeId);

    /// <summary>The attendance rows of a report.</summary>
    public static IEnumerable<(string AlunoId, bool Presente)> Chamada(JsonObject r) =>
        (r["chamada"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Select(c => ((string?)c["aluno_id"] ?? "", Campos.Bool(c["presente"])));

    /// <summary>`ano` and `trimestre` of the query; the current quarter when absent.</summary>
    public static (int Ano, int Trimestre) Periodo(Pedido p) =>
        (p.QInt("ano") ?? DateTime.Today.Year, p.QInt("trimestre") ?? Campos.Trimestre(DateTime.Today));

    /// <summary>The church's lessons whose date falls in the quarter, in class order.</summary>
    public static List<JsonObject> LicoesDoTrimestre(string igrejaId, int ano, int trimestre) => RotasLicoes.Ativas(igrejaId)
        .Where(l => Campos.Data(l["data_aula"]) is { } d && d.Year == ano && Campos.Trimestre(d) == trimestre).ToList();

    static bool Fechado(string licaoId) => Loja.Tabela("relatorios-gerais")
        .Any(g => (string?)g["licao_id"] == licaoId && (string?)g["status"] == "FECHADO");

    static JsonObject? Achar(Pedido p) => Loja.DaIgreja("relatorios", p["id"], p.IgrejaId);

    [Rota("POST", "relatorios")]
    static Resposta Enviar(Pedido p)
    {
        var licaoId = p.Texto("licao_id") ?? "";
        var classeId = p.Texto("classe_id") ?? "";
        if (RotasLicoes.Achar(licaoId, p.IgrejaId) == null) return Erro(404, "Lição não encontrada.");
        if (Loja.DaIgreja("classes", classeId, p.IgrejaId) is not { } c || c["deletado_em"] != null) return Erro(404, "Classe não encontrada.");
        if (Fechado(licaoId)) return Erro(409, "O relatório desta lição está fechado; a chamada não pode ser alterada.");
        if (DaClasse(licaoId, classeId) != null) return Erro(409, "A chamada desta classe já foi enviada para esta lição.");

        var dados = p.Corpo["relatorio"] as JsonObject ?? new JsonObject();
        var r = new JsonObject
        {
            ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["licao_id"] = licaoId, ["classe_id"] = classeId,
            ["qtd_biblias"] = Campos.Int(dados["qtd_biblias"]), ["qtd_revistas"] = Campos.Int(dados["qtd_revistas"]),
            ["qtd_visitantes"] = Campos.Int(dados["qtd_visitantes"]), ["valor_oferta"] = Campos.Dec(dados["valor_oferta"]),
            ["anotacoes"] = Campos.Txt(dados["anotacoes"]), ["chamada"] = p.Corpo["chamada"]?.DeepClone() ?? new JsonArray(),
            ["usuario_id"] = p.UsuarioId, ["criado_em"] = Loja.Agora()
        };
        Loja.Tabela("relatorios").Add(r);
        RotasHistorico.Registrar(p, "chamadas", "CRIAR", $"Chamada da classe {c["nome"]} enviada.");
        return Ok(new { status = "sucesso", relatorio_id = (string)r["id"]!, licao_id = licaoId, mensagem = "Chamada enviada." });
    }

    /// <summary>With `licao_id` only: every active class's status for the lesson; with `classe_id`
    /// too: that class's report.</summary>
    [Rota("GET", "relatorios")]
    static Resposta Buscar(Pedido p)
    {
        var licaoId = p.Q("licao_id") ?? "";
        if (RotasLicoes.Achar(licaoId, p.IgrejaId) == null) return Erro(404, "Lição não encontrada.");
        if (p.Q("classe_id") is { } classeId)
        {
            if (DaClasse(licaoId, classeId) is not { } r) return Erro(404, "Esta classe ainda não enviou a chamada desta lição.");
            var dados = (JsonObject)r.DeepClone();
            foreach (var linha in (dados["chamada"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                linha["aluno_nome"] = (string?)Loja.Achar("alunos", (string?)linha["aluno_id"] ?? "")?["nome"];
            dados["professores"] = new JsonArray();
            return Ok(new { status = "sucesso", dados });
        }
        return Ok(new
        {
            status = "sucesso",
            dados = RotasClasses.Ativas(p.IgrejaId).Select(c =>
            {
                var r = DaClasse(licaoId, (string)c["id"]!);
                return new
                {
                    classe_id = (string?)c["id"], classe_nome = (string?)c["nome"], relatorio_id = (string?)r?["id"],
                    status_chamada = r == null ? "PENDENTE" : "CONCLUIDA", professor_nome = RotasClasses.ProfessorNome(c)
                };
            }).ToList()
        });
    }

    [Rota("PATCH", "relatorios/{id}")]
    static Resposta AtualizarOferta(Pedido p)
    {
        if (Achar(p) is not { } r) return Erro(404, "Relatório não encontrado.");
        if (Fechado((string)r["licao_id"]!)) return Erro(409, "O relatório desta lição está fechado; a chamada não pode ser alterada.");
        r["valor_oferta"] = Campos.Dec(p.Corpo["valor_oferta"]);
        return Ok(new { id = p["id"], mensagem = "Oferta atualizada." });
    }

    [Rota("DELETE", "relatorios/{id}")]
    static Resposta Excluir(Pedido p)
    {
        if (Achar(p) is not { } r) return Erro(404, "Relatório não encontrado.");
        if (Fechado((string)r["licao_id"]!)) return Erro(409, "O relatório desta lição está fechado; a chamada não pode ser alterada.");
        Loja.Tabela("relatorios").Remove(r);
        return Ok(new { mensagem = "Chamada excluída." });
    }

    /// <summary>One row per class that sent its report: presence over the students of its roll
    /// call, best first (the client takes the order as the podium).</summary>
    [Rota("GET", "ranking/{licaoId}")]
    static Resposta Ranking(Pedido p)
    {
        if (RotasLicoes.Achar(p["licaoId"], p.IgrejaId) == null) return Erro(404, "Lição não encontrada.");
        var linhas = DaLicao(p["licaoId"]).Select(r =>
        {
            var classe = Loja.Achar("classes", (string)r["classe_id"]!)!;
            var chamada = Chamada(r).ToList();
            var presentes = chamada.Count(x => x.Presente);
            return new
            {
                classe = (string?)classe["nome"], faixa_etaria = RotasClasses.FaixaNome(classe) ?? "", matriculados = chamada.Count,
                presentes, aproveitamento_percentual = Campos.Pct(presentes, chamada.Count)
            };
        }).OrderByDescending(x => x.aproveitamento_percentual).ThenByDescending(x => x.presentes).ToList();
        return Ok(new
        {
            status = "sucesso", ranking_global = linhas,
            ranking_por_categoria = linhas.GroupBy(x => x.faixa_etaria).ToDictionary(g => g.Key, g => g.ToList())
        });
    }

    static object Geral(JsonObject g)
    {
        var licaoId = (string)g["licao_id"]!;
        var relatorios = DaLicao(licaoId);
        var chamada = relatorios.SelectMany(Chamada).ToList();
        var presentes = chamada.Count(x => x.Presente);
        return new
        {
            id = (string?)g["id"], licao_id = licaoId, licao_titulo = (string?)Loja.Achar("licoes", licaoId)?["titulo"],
            status = (string?)g["status"], total_presentes = presentes, total_ausentes = chamada.Count - presentes,
            total_matriculados = chamada.Count,
            total_visitantes = relatorios.Sum(r => Campos.Int(r["qtd_visitantes"])),
            total_biblias = relatorios.Sum(r => Campos.Int(r["qtd_biblias"])),
            total_revistas = relatorios.Sum(r => Campos.Int(r["qtd_revistas"])),
            total_oferta = relatorios.Sum(r => Campos.Dec(r["valor_oferta"])), criado_em = (string?)g["criado_em"]
        };
    }

    static JsonObject? GeralDaLicao(string licaoId) =>
        Loja.Tabela("relatorios-gerais").FirstOrDefault(g => (string?)g["licao_id"] == licaoId);

    static string? StatusGeral(Pedido p)
    {
        var status = (p.Texto("status") ?? "ABERTO").ToUpperInvariant();
        return status is "ABERTO" or "FECHADO" ? status : null;
    }

    [Rota("GET", "relatorios-gerais")]
    static Resposta ListarGerais(Pedido p) => Ok(new
    {
        status = "sucesso",
        dados = RotasLicoes.Ativas(p.IgrejaId).Select(l => GeralDaLicao((string)l["id"]!)).OfType<JsonObject>().Select(Geral).ToList()
    });

    /// <summary>Creates the lesson's general report, or sets its status when it exists: closing
    /// and reopening both come here.</summary>
    [Rota("POST", "relatorios-gerais")]
    static Resposta CriarGeral(Pedido p)
    {
        var licaoId = p.Texto("licao_id") ?? "";
        if (RotasLicoes.Achar(licaoId, p.IgrejaId) == null) return Erro(404, "Lição não encontrada.");
        if (StatusGeral(p) is not { } status) return Erro(400, "Status deve ser ABERTO ou FECHADO.");
        var g = GeralDaLicao(licaoId);
        if (g == null)
            Loja.Tabela("relatorios-gerais").Add(g = new JsonObject
            {
                ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["licao_id"] = licaoId, ["criado_em"] = Loja.Agora()
            });
        g["status"] = status;
        return Ok(new { id = (string)g["id"]!, mensagem = status == "FECHADO" ? "Relatório fechado." : "Relatório aberto." });
    }

    [Rota("GET", "relatorios-gerais/{licaoId}")]
    static Resposta ObterGeral(Pedido p) =>
        RotasLicoes.Achar(p["licaoId"], p.IgrejaId) != null && GeralDaLicao(p["licaoId"]) is { } g
            ? Ok(new { status = "sucesso", dados = Geral(g) })
            : Erro(404, "Relatório geral não encontrado.");

    [Rota("PUT", "relatorios-gerais/{id}")]
    static Resposta AtualizarGeral(Pedido p)
    {
        if (Loja.DaIgreja("relatorios-gerais", p["id"], p.IgrejaId) is not { } g) return Erro(404, "Relatório geral não encontrado.");
        if (StatusGeral(p) is not { } status) return Erro(400, "Status deve ser ABERTO ou FECHADO.");
        g["status"] = status;
        return Ok(new { id = p["id"], mensagem = "Relatório atualizado." });
    }

    [Rota("DELETE", "relatorios-gerais/{id}")]
    static Resposta ExcluirGeral(Pedido p)
    {
        if (Loja.DaIgreja("relatorios-gerais", p["id"], p.IgrejaId) is not { } g) return Erro(404, "Relatório geral não encontrado.");
        Loja.Tabela("relatorios-gerais").Remove(g);
        return Ok(new { mensagem = "Relatório geral excluído." });
    }

    /// <summary>Per active class and student: the class's reports of the quarter and the ones
    /// that mark him present.</summary>
    [Rota("GET", "frequencias-alunos/trimestre")]
    static Resposta Frequencias(Pedido p)
    {
        var (ano, trimestre) = Periodo(p);
        var licoes = LicoesDoTrimestre(p.IgrejaId, ano, trimestre);
        return Ok(new
        {
            status = "sucesso",
            dados = RotasClasses.Ativas(p.IgrejaId).Select(c =>
            {
                var relatorios = licoes.Select(l => DaClasse((string)l["id"]!, (string)c["id"]!)).OfType<JsonObject>().ToList();
                return new
                {
                    classe_id = (string?)c["id"], classe_nome = (string?)c["nome"],
                    alunos = RotasAlunos.Ativos(c).Select(a =>
                    {
                        var presencas = relatorios.Count(r => Chamada(r).Any(x => x.AlunoId == (string?)a["id"] && x.Presente));
                        return new
                        {
                            aluno_id = (string?)a["id"], aluno_nome = (string?)a["nome"], total_licoes = relatorios.Count,
                            presencas, faltas = relatorios.Count - presencas, percentual = Campos.Pct(presencas, relatorios.Count)
                        };
                    }).ToList()
                };
            }).ToList()
        });
    }
}
