// Part of the stand-in for the EBD Ixvito REST server: the analyses of the Relatórios page,
// computed from the class reports of a quarter with the formulas the client states in its
// "Como é calculado" notes. Routes without `ano`/`trimestre` take the current quarter.
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasAnalytics
{
    /// <summary>One student's mark in one class report.</summary>
    sealed record Linha(JsonObject Licao, string ClasseId, string AlunoId, bool Presente);

    /// <summary>Every attendance row of the quarter, in lesson order.</summary>
    sealed class Trimestre
    {
        public readonly int Ano, Numero;
        public readonly List<JsonObject> Licoes, Relatorios;
        public readonly List<Linha> Linhas;

        public Trimestre(string igrejaId, int ano, int numero)
        {
            (Ano, Numero) = (ano, numero);
            Licoes = RotasRelatorios.LicoesDoTrimestre(igrejaId, ano, numero);
            Relatorios = Licoes.SelectMany(l => RotasRelatorios.DaLicao((string)l["id"]!)).ToList();
            Linhas = (from l in Licoes
                      from r in RotasRelatorios.DaLicao((string)l["id"]!)
                      from c in RotasRelatorios.Chamada(r)
                      select new Linha(l, (string)r["classe_id"]!, c.AlunoId, c.Presente)).ToList();
        }

        public Trimestre Anterior(string igrejaId) => Numero == 1 ? new(igrejaId, Ano - 1, 4) : new(igrejaId, Ano, Numero - 1);

        /// <summary>Presences ÷ roll-call rows × 100, null without rows.</summary>
        public static double? Freq(IEnumerable<Linha> linhas)
        {
            var l = linhas.ToList();
            return l.Count == 0 ? null : Campos.Pct(l.Count(x => x.Presente), l.Count);
        }

        public double? DaClasse(JsonObject c) => Freq(Linhas.Where(x => x.ClasseId == (string?)c["id"]));
        public List<Linha> DoAluno(JsonObject a) => Linhas.Where(x => x.AlunoId == (string?)a["id"]).ToList();

        /// <summary>Each lesson with roll call: presentes ÷ matriculados × 100.</summary>
        public List<(JsonObject Licao, int Presentes, int Ausentes, double Pct)> PorLicao() => Linhas.GroupBy(x => x.Licao)
            .Select(g => (g.Key, g.Count(x => x.Presente), g.Count(x => !x.Presente), Freq(g)!.Value)).ToList();

        /// <summary>Simple mean of the lessons' percentages.</summary>
        public double? Media() => PorLicao() is { Count: > 0 } l ? l.Average(x => x.Pct) : null;

        public decimal Ofertas() => Relatorios.Sum(r => Campos.Dec(r["valor_oferta"]));
    }

    static Trimestre DoPedido(Pedido p)
    {
        var (ano, trimestre) = RotasRelatorios.Periodo(p);
        return new Trimestre(p.IgrejaId, ano, trimestre);
    }

    static Trimestre Atual(Pedido p) => new(p.IgrejaId, DateTime.Today.Year, Campos.Trimestre(DateTime.Today));

    static double? Crescimento(double? atual, double? anterior) => anterior > 0 ? (atual - anterior) * 100 / anterior : null;

    /// <summary>Lessons missed in a row, counted back from the most recent one.</summary>
    static int FaltasConsecutivas(List<Linha> doAluno) => doAluno.AsEnumerable().Reverse().TakeWhile(x => !x.Presente).Count();

    static List<JsonObject> Alunos(string igrejaId) => RotasClasses.Ativas(igrejaId).SelectMany(RotasAlunos.Ativos).ToList();

    static List<JsonObject> Professores(string igrejaId) => Loja.Tabela("usuarios")
        .Where(u => (string?)u["igreja_id"] == igrejaId && u["deletado_em"] == null && (string?)u["perfil"] == "PROFESSOR")
        .OrderBy(u => (string?)u["nome"]).ToList();

    [Rota("GET", "analytics/frequencia-licoes")]
    static Resposta Frequencia(Pedido p)
    {
        var t = DoPedido(p);
        var media = t.Media();
        return Ok(new
        {
            status = "sucesso",
            dados = new
            {
                media_geral = media ?? 0, total_presencas = t.Linhas.Count(x => x.Presente), total_ausencias = t.Linhas.Count(x => !x.Presente),
                total_matriculados = t.Linhas.Count, total_visitantes = t.Relatorios.Sum(r => Campos.Int(r["qtd_visitantes"])),
                total_ofertas = t.Ofertas(), crescimento_percentual = Crescimento(media, t.Anterior(p.IgrejaId).Media()),
                licoes = t.PorLicao().Select(x => new
                {
                    numero_aula = Campos.Int(x.Licao["numero_aula"]), titulo = (string?)x.Licao["titulo"], data_aula = (string?)x.Licao["data_aula"],
                    percentual = x.Pct, presentes = x.Presentes, ausentes = x.Ausentes
                }).ToList(),
                por_classe = t.Linhas.GroupBy(x => x.ClasseId).Select(g => new
                {
                    classe_nome = (string?)Loja.Achar("classes", g.Key)?["nome"], media_percentual = Trimestre.Freq(g)!.Value,
                    total_presentes = g.Count(x => x.Presente), total_registros = g.Count()
                }).OrderBy(x => x.classe_nome).ToList()
            }
        });
    }

    [Rota("GET", "analytics/classes-stats")]
    static Resposta Classes(Pedido p)
    {
        var t = DoPedido(p);
        var anterior = t.Anterior(p.IgrejaId);
        return Ok(new
        {
            status = "sucesso",
            dados = RotasClasses.Ativas(p.IgrejaId).Select(c =>
            {
                var (freq, antes) = (t.DaClasse(c), anterior.DaClasse(c));
                return new
                {
                    classe_id = (string?)c["id"], classe_nome = (string?)c["nome"], faixa_etaria = RotasClasses.FaixaNome(c),
                    total_alunos = RotasAlunos.Ativos(c).Count, media_frequencia = freq,
                    tendencia = freq > antes ? "subindo" : freq < antes ? "caindo" : "estavel"
                };
            }).ToList()
        });
    }

    [Rota("GET", "analytics/classes-por-licao")]
    static Resposta ClassesPorLicao(Pedido p)
    {
        var licaoId = p.Q("licao_id") ?? "";
        if (RotasLicoes.Achar(licaoId, p.IgrejaId) == null) return Erro(404, "Lição não encontrada.");
        return Ok(new
        {
            status = "sucesso",
            dados = RotasClasses.Ativas(p.IgrejaId).Select(c =>
            {
                var r = RotasRelatorios.DaClasse(licaoId, (string)c["id"]!);
                var chamada = RotasRelatorios.Chamada(r ?? new JsonObject()).ToList();
                var presentes = chamada.Count(x => x.Presente);
                return new
                {
                    classe_id = (string?)c["id"], classe_nome = (string?)c["nome"], presentes,
                    matriculados = r == null ? RotasAlunos.Ativos(c).Count : chamada.Count,
                    percentual = r == null ? (double?)null : Campos.Pct(presentes, chamada.Count), tem_chamada = r != null
                };
            }).ToList()
        });
    }

    [Rota("GET", "analytics/professores-stats")]
    static Resposta ProfessoresStats(Pedido p)
    {
        var t = Atual(p);
        var classes = RotasClasses.Ativas(p.IgrejaId);
        return Ok(new
        {
            status = "sucesso",
            dados = Professores(p.IgrejaId).Select(u =>
            {
                var suas = classes.Where(c => RotasClasses.Professores(c).Contains(u)).ToList();
                var freqs = suas.Select(t.DaClasse).OfType<double>().ToList();
                return new
                {
                    nome = (string?)u["nome"], nome_classes = suas.Select(c => (string?)c["nome"]).ToList(),
                    total_alunos_sob_gestao = suas.Sum(c => RotasAlunos.Ativos(c).Count),
                    media_frequencia = freqs.Count > 0 ? freqs.Average() : (double?)null,
                    chamadas_enviadas = t.Relatorios.Count(r => suas.Any(c => (string?)c["id"] == (string?)r["classe_id"])),
                    total_esperado = t.Licoes.Count * suas.Count
                };
            }).ToList()
        });
    }

    /// <summary>Per active class, its students as <paramref name="aluno"/> reads them from their
    /// rows of the quarter, kept and ordered by <paramref name="escolha"/>; classes left without
    /// students are left out.</summary>
    static Resposta PorClasse<T>(Pedido p, Func<JsonObject, JsonObject, List<Linha>, T> aluno, Func<IEnumerable<T>, IEnumerable<T>> escolha)
    {
        var t = DoPedido(p);
        return Ok(new
        {
            status = "sucesso",
            dados = RotasClasses.Ativas(p.IgrejaId).Select(c => new
            {
                classe_id = (string?)c["id"], classe_nome = (string?)c["nome"],
                alunos = escolha(RotasAlunos.Ativos(c).Select(a => aluno(c, a, t.DoAluno(a)))).ToList()
            }).Where(c => c.alunos.Count > 0).ToList()
        });
    }

    /// <summary>Per class, the students who missed half or more of the roll calls they took part in.</summary>
    [Rota("GET", "analytics/alunos-faltosos")]
    static Resposta AlunosFaltosos(Pedido p) => PorClasse(p, (c, a, linhas) =>
    {
        var faltas = linhas.Count(x => !x.Presente);
        return new
        {
            id = (string?)a["id"], nome = (string?)a["nome"], total_chamadas = linhas.Count,
            total_presencas = linhas.Count - faltas, total_faltas = faltas, pct_faltas = Campos.Pct(faltas, linhas.Count)
        };
    }, alunos => alunos.Where(a => a.total_chamadas > 0 && a.pct_faltas >= 50).OrderByDescending(a => a.pct_faltas));

    /// <summary>Per class, the students with 2 (MEDIO) or 3 and more (ALTO) absences in a row.</summary>
    [Rota("GET", "analytics/risco-evasao")]
    static Resposta RiscoEvasao(Pedido p) => PorClasse(p, (c, a, linhas) =>
    {
        var seguidas = FaltasConsecutivas(linhas);
        return new
        {
            id = (string?)a["id"], nome = (string?)a["nome"], classe_id = (string?)c["id"], classe_nome = (string?)c["nome"],
            telefone = (string?)a["telefone"], faltas_consecutivas = seguidas,
            pct_frequencia = Trimestre.Freq(linhas) ?? 0, nivel_risco = seguidas >= 3 ? "ALTO" : "MEDIO"
        };
    }, alunos => alunos.Where(a => a.faltas_consecutivas >= 2).OrderByDescending(a => a.faltas_consecutivas));

    /// <summary>Score = frequência × 0,7 + constância × 0,3; constância = share of consecutive
    /// roll calls in which the student was present in both (one roll call: present or not).</summary>
    [Rota("GET", "analytics/engagement")]
    static Resposta Engajamento(Pedido p) => PorClasse(p, (c, a, linhas) =>
    {
        var frequencia = Trimestre.Freq(linhas) ?? 0;
        var constancia = linhas.Count < 2 ? frequencia
            : Campos.Pct(linhas.Zip(linhas.Skip(1)).Count(x => x.First.Presente && x.Second.Presente), linhas.Count - 1);
        return new { id = (string?)a["id"], nome = (string?)a["nome"], score = frequencia * 0.7 + constancia * 0.3, frequencia, constancia };
    }, alunos => alunos.OrderByDescending(a => a.score));

    [Rota("GET", "analytics/resumo")]
    static Resposta Resumo(Pedido p)
    {
        var t = Atual(p);
        var media = t.Media();
        var classes = RotasClasses.Ativas(p.IgrejaId);
        var freqs = classes.Select(t.DaClasse).OfType<double>().ToList();
        var mediaClasses = freqs.Count > 0 ? freqs.Average() : 0;
        return Ok(new
        {
            status = "sucesso",
            dados = new
            {
                total_alunos = Alunos(p.IgrejaId).Count, total_classes = classes.Count,
                total_professores = Professores(p.IgrejaId).Count, total_licoes_trimestre = t.Licoes.Count,
                media_frequencia = media ?? 0, total_ofertas = t.Ofertas(),
                crescimento_vs_trim_anterior = Crescimento(media, t.Anterior(p.IgrejaId).Media()),
                classes_acima_media = freqs.Count(f => f >= mediaClasses), classes_abaixo_media = freqs.Count(f => f < mediaClasses),
                trimestre_atual = t.Numero, ano_atual = t.Ano
            }
        });
    }

    /// <summary>Score = frequência × 0,5 + retenção × 0,3 + momentum × 0,2; momentum is 50 plus
    /// the change of the mean frequency from the previous quarter, in points (0-100).</summary>
    [Rota("GET", "analytics/saude-ebd")]
    static Resposta Saude(Pedido p)
    {
        var t = Atual(p);
        var media = t.Media();
        var anterior = t.Anterior(p.IgrejaId).Media();
        var doAluno = Alunos(p.IgrejaId).Select(t.DoAluno).ToList();
        var freq = media ?? 0;
        var retencao = Campos.Pct(doAluno.Count(l => l.Any(x => x.Presente)), doAluno.Count);
        var momentum = media == null || anterior == null ? 50 : Math.Clamp(50 + media.Value - anterior.Value, 0, 100);
        var score = freq * 0.5 + retencao * 0.3 + momentum * 0.2;

        var acoes = new List<string>();
        var classes = RotasClasses.Ativas(p.IgrejaId).Select(c => (Nome: (string?)c["nome"], Freq: t.DaClasse(c))).Where(c => c.Freq != null).ToList();
        var mediaClasses = classes.Count > 0 ? classes.Average(c => c.Freq!.Value) : 0;
        foreach (var c in classes.Where(c => c.Freq < mediaClasses))
            acoes.Add($"Acompanhar a classe {c.Nome}: frequência de {c.Freq:F0}% abaixo da média das classes ({mediaClasses:F0}%).");
        if (doAluno.Count(l => FaltasConsecutivas(l) >= 2) is > 0 and var emRisco)
            acoes.Add($"Entrar em contato com {emRisco} aluno(s) com faltas consecutivas.");
        if (doAluno.Count(l => !l.Any(x => x.Presente)) is > 0 and var ausentes)
            acoes.Add($"{ausentes} aluno(s) matriculado(s) ainda sem presença neste trimestre.");

        return Ok(new
        {
            status = "sucesso",
            dados = new
            {
                score, nivel = score >= 75 ? "Excelente" : score >= 50 ? "Bom" : "Atenção", freq_geral = freq, retencao,
                crescimento_score = momentum, total_ofertas = t.Ofertas(), acoes_sugeridas = acoes, trimestre = t.Numero, ano = t.Ano
            }
        });
    }
}
