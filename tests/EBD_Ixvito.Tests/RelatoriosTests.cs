/*
 * Drives lesson reports end to end against the live API. A shared scenario creates a church, two
 * classes, five students and a lesson dated today with attendance sent for both classes. The tests
 * then check class status, ranking, the general report, quarterly attendance, the analytics
 * endpoints, and editing and deleting lessons. Because the lesson is dated today, every quarterly
 * query uses today's year and quarter.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

public class RelatoriosTests
{
    private static ApiService Api => ApiService.Instance;
    /// <summary>
    /// Read once, so all dates and the quarter agree even across midnight.
    /// </summary>
    private static readonly DateTime Hoje = DateTime.Today;

    /// <summary>Class "Adultos A" (teacher Paulo; a1, a2, a3) and "Jovens B" (b1, b2), and a lesson
    /// of today where A marks a1 a2 present and B marks b1 present.</summary>
    private sealed record Cenario(string Licao, string A, string B, string[] Alunos)
    {
        /// <summary>
        /// Each call starts from a new church, so scenarios never share classes, students or
        /// lessons.
        /// </summary>
        public static async Task<Cenario> Montar()
        {
            var (email, senha) = Ambiente.NovaIgreja();
            await Ambiente.Entrar(email, senha);
            // Uses age groups that already exist in the new church, named "Adultos" and "Jovens".
            var faixas = (await Api.ListarFaixasEtarias())!.Itens;
            var (professor, _) = await Ambiente.CriarUsuario("Paulo");
            // Only class A gets a teacher, which the teacher analytics below rely on.
            var a = (await Api.CriarClasse(new ClasseCreateRequest { Nome = "Adultos A", FaixaEtariaId = faixas.Single(f => f.Nome == "Adultos").Id, ProfessorId = professor }))!.Id!;
            var b = (await Api.CriarClasse(new ClasseCreateRequest { Nome = "Jovens B", FaixaEtariaId = faixas.Single(f => f.Nome == "Jovens").Id }))!.Id!;
            var alunos = new List<string>();
            // Students are created in this order, so indices 0–2 are class A and 3–4 are class B,
            // as Enviar assumes.
            foreach (var (nome, classe) in new[] { ("a1", a), ("a2", a), ("a3", a), ("b1", b), ("b2", b) })
                alunos.Add((await Api.CriarAluno(new AlunoCreateRequest { Nome = nome, ClasseId = classe }))!.Id!);
            var licao = await NovaLicao(1);
            var c = new Cenario(licao, a, b, alunos.ToArray());
            // Class A: a1 and a2 present, a3 absent.
            await c.Enviar(licao, a, new RelatorioDataDto { QtdBiblias = 2, QtdRevistas = 3, QtdVisitantes = 1, ValorOferta = 10.50m }, 0, 1);
            // Class B: b1 present, b2 absent.
            await c.Enviar(licao, b, new RelatorioDataDto { QtdBiblias = 1, QtdRevistas = 1, QtdVisitantes = 2, ValorOferta = 5m }, 3);
            return c;
        }

        /// <summary>The class's students, present when their index is given.</summary>
        public Task<RelatorioCreateResponse?> Enviar(string licao, string classe, RelatorioDataDto dados, params int[] presentes) =>
            Api.EnviarRelatorio(new RelatorioCreateRequest
            {
                LicaoId = licao, ClasseId = classe, Relatorio = dados,
                Chamada = (classe == A ? new[] { 0, 1, 2 } : new[] { 3, 4 })
                    .Select(i => new ChamadaItemDto { AlunoId = Alunos[i], Presente = presentes.Contains(i) }).ToList()
            });
    }

    /// <summary>
    /// Every lesson is dated today, so it falls in the current quarter.
    /// </summary>
    private static async Task<string> NovaLicao(int numero) =>
        (await Api.CriarLicao(new LicaoCreateRequest { Titulo = $"Lição {numero}", NumeroAula = numero, DataAula = Hoje.ToString("yyyy-MM-dd") }))!.LicaoId;

    /// <summary>
    /// Month 1–3 gives 1, 4–6 gives 2 and so on; May gives (5−1)/3+1 = 2.
    /// </summary>
    private static int Trimestre => (Hoje.Month - 1) / 3 + 1;

    [Fact]
    public async Task Dois_relatorios_de_classe_dao_os_status_o_ranking_os_totais_do_relatorio_geral_e_as_frequencias()
    {
        var c = await Cenario.Montar();

        var status = (await Api.BuscarStatusClasses(c.Licao))!.Itens;
        // Both classes sent their report, so every class is CONCLUIDA.
        Assert.All(status, s => Assert.Equal("CONCLUIDA", s.Status));
        Assert.Equal("Paulo", status.Single(s => s.ClasseId == c.A).ProfessorNome);
        var licao = (await Api.ListarLicoesStatus())!.Itens.Single();
        Assert.Equal((c.Licao, "CONCLUIDA", 2, 2), (licao.LicaoId, licao.Status, licao.ClassesSubmetidas, licao.TotalClasses));

        var detalhe = (await Api.BuscarRelatorioDetalhe(c.Licao, c.A))!.Item!;
        Assert.Equal(status.Single(s => s.ClasseId == c.A).RelatorioId, detalhe.RelatorioId);
        Assert.Equal((2, 3, 1, 10.50m), (detalhe.QtdBiblias, detalhe.QtdRevistas, detalhe.QtdVisitantes, detalhe.ValorOferta));
        // The roll call returns every student of the class, absent ones included, in creation
        // order.
        Assert.Equal(["a1:True", "a2:True", "a3:False"], detalhe.Chamada.Select(x => $"{x.AlunoNome}:{x.Presente}"));

        var ranking = (await Api.ObterRanking(c.Licao))!;
        // Ordered by rate: A at 2/3 ahead of B at 1/2.
        Assert.Equal(["Adultos A 2/3", "Jovens B 1/2"], ranking.RankingGlobal.Select(r => $"{r.Classe} {r.Presentes}/{r.Matriculados}"));
        // 2/3 as a percentage, compared to six decimals.
        Assert.Equal(200.0 / 3, ranking.RankingGlobal[0].AproveitamentoPercentual, 6);
        // Per-category ranking groups classes by age group.
        Assert.Equal("Jovens B", ranking.RankingPorCategoria["Jovens"].Single().Classe);

        await Api.CriarRelatorioGeral(new RelatorioGeralRequest { LicaoId = c.Licao });
        // A second create for the same lesson still leaves one general report, now with the later
        // status.
        await Api.CriarRelatorioGeral(new RelatorioGeralRequest { LicaoId = c.Licao, Status = "FECHADO" });
        var geral = (await Api.ListarRelatoriosGerais())!.Itens.Single();
        Assert.Equal(("FECHADO", "Lição 1"), (geral.Status, geral.LicaoTitulo));
        // Summed over both classes: present 2+1, absent 1+1, visitors 1+2, bibles 2+1, magazines
        // 3+1, offering 10.50+5.
        Assert.Equal((3, 2, 3, 3, 4, 15.50m),
            (geral.TotalPresentes, geral.TotalAusentes, geral.TotalVisitantes, geral.TotalBiblias, geral.TotalRevistas, geral.TotalOferta));
        Assert.Equal(geral.Id, (await Api.ObterRelatorioGeral(c.Licao))!.Item!.Id);
        await Api.AtualizarRelatorioGeral(geral.Id, new RelatorioGeralRequest { LicaoId = c.Licao, Status = "ABERTO" });
        Assert.Equal("ABERTO", (await Api.ObterRelatorioGeral(c.Licao))!.Item!.Status);
        await Api.ExcluirRelatorioGeral(geral.Id);
        Assert.Empty((await Api.ListarRelatoriosGerais())!.Itens);

        var freq = (await Api.BuscarFrequenciasTrimestre(Hoje.Year, Trimestre))!.Itens;
        Assert.Equal(["Adultos A: a1 1/1 100, a2 1/1 100, a3 0/1 0", "Jovens B: b1 1/1 100, b2 0/1 0"], freq.Select(f =>
            $"{f.ClasseNome}: " + string.Join(", ", f.Alunos.Select(a => $"{a.AlunoNome} {a.Presencas}/{a.TotalLicoes} {a.Percentual:0}"))));
        // Last year's same quarter has no lessons, so no student shows any lesson.
        Assert.DoesNotContain((await Api.BuscarFrequenciasTrimestre(Hoje.Year - 1, Trimestre))!.Itens.SelectMany(f => f.Alunos), a => a.TotalLicoes > 0);

        // The offering can be changed alone on an existing class report.
        await Api.AtualizarOferta(detalhe.RelatorioId, new AtualizarOfertaRequest { ValorOferta = 7.25m });
        Assert.Equal(7.25m, (await Api.BuscarRelatorioDetalhe(c.Licao, c.A))!.Item!.ValorOferta);
        await Api.ExcluirRelatorio(detalhe.RelatorioId);
        // Deleting a class report puts that class back to PENDENTE.
        Assert.Equal("PENDENTE", (await Api.BuscarStatusClasses(c.Licao))!.Itens.Single(s => s.ClasseId == c.A).Status);
    }

    [Fact]
    public async Task Analises_do_trimestre_seguem_as_chamadas_enviadas()
    {
        var c = await Cenario.Montar();
        var licao2 = await NovaLicao(2);
        await c.Enviar(licao2, c.A, new RelatorioDataDto { ValorOferta = 4m }, 0);
        await c.Enviar(licao2, c.B, new RelatorioDataDto { QtdVisitantes = 1 }, 3, 4);
        // Rows: lição 1 A P P A, B P A (60%); lição 2 A P A A, B P P (60%). Class A 3/6, B 3/4.

        var freq = (await Api.GetAnalyticsFrequencia(Hoje.Year, Trimestre))!.Item!;
        Assert.Equal([60.0, 60.0], freq.Licoes.Select(l => Math.Round(l.Percentual, 6)));
        // 6 present and 4 absent in 10 marks. Visitors 1+2+0+1 = 4; offering 10.50+5+4 = 19.50.
        Assert.Equal((60.0, 6, 4, 4, 19.50m), (Math.Round(freq.MediaGeral, 6), freq.TotalPresencas, freq.TotalAusencias, freq.TotalVisitantes, freq.TotalOferta));
        // Class A 3 of 6 marks = 50%; class B 3 of 4 = 75%.
        Assert.Equal(["Adultos A 3/6 50", "Jovens B 3/4 75"], freq.PorClasse.Select(x => $"{x.ClasseNome} {x.TotalPresentes}/{x.TotalRegistros} {x.MediaPercentual:0}"));

        var classes = (await Api.GetAnalyticsClasses())!.Itens;
        Assert.Equal(["Adultos A Adultos 3 50", "Jovens B Jovens 2 75"], classes.Select(x => $"{x.ClasseNome} {x.FaixaEtaria} {x.TotalAlunos} {x.FrequenciaMedia:0}"));

        var prof = (await Api.GetAnalyticsProfessores())!.Itens.Single();
        // Paulo teaches only class A: 3 students, 50% attendance, 2 roll calls sent of 2 expected.
        Assert.Equal(("Paulo", "Adultos A", 3, 50.0, 2, 2), (prof.Nome, prof.NomeClasses, prof.TotalAlunosSobGestao, prof.MediaFrequencia, prof.ChamadasEnviadas, prof.TotalEsperado));

        var faltosos = (await Api.GetAnalyticsAlunosFaltosos(Hoje.Year, Trimestre))!.Itens;
        // Only students with absences appear, most absences first within each class; a1 and b1 are
        // left out.
        Assert.Equal(["Adultos A: a3 2/2, a2 1/2", "Jovens B: b2 1/2"], faltosos.Select(f =>
            $"{f.ClasseNome}: " + string.Join(", ", f.Alunos.Select(a => $"{a.Nome} {a.TotalFaltas}/{a.TotalChamadas}"))));

        var risco = (await Api.GetAnalyticsRiscoEvasao(Hoje.Year, Trimestre))!.Itens.Single().Alunos.Single();
        // a3 missed both lessons in a row, which puts them at MEDIO with 0% attendance.
        Assert.Equal(("a3", 2, "MEDIO", 0.0), (risco.Nome, risco.FaltasConsecutivas, risco.NivelRisco, risco.PctFrequencia));

        var engajamento = (await Api.GetAnalyticsEngagement(Hoje.Year, Trimestre))!.Itens.SelectMany(x => x.Alunos).ToDictionary(a => a.Nome);
        // a1 was present at both lessons and scores full marks on every measure.
        Assert.Equal((100.0, 100.0, 100.0), (engajamento["a1"].Score, engajamento["a1"].Frequencia, engajamento["a1"].Constancia));
        // a2, present once then absent, gets frequency 50, constancy 0 and a score of 35.
        Assert.Equal((35.0, 50.0, 0.0), (Math.Round(engajamento["a2"].Score, 6), engajamento["a2"].Frequencia, engajamento["a2"].Constancia));
        // a3 was never present and scores 0.
        Assert.Equal(0.0, engajamento["a3"].Score);

        var resumo = (await Api.GetAnalyticsResumo())!.Item!;
        // Class B at 75% is above the 60% mean and class A at 50% is below, giving one class each
        // side.
        Assert.Equal((5, 2, 1, 2, 60.0, 19.50m, 1, 1, Trimestre, Hoje.Year),
            (resumo.TotalAlunos, resumo.TotalClasses, resumo.TotalProfessores, resumo.TotalLicoesTrimestre, Math.Round(resumo.MediaFrequencia, 6),
             resumo.TotalOfertas, resumo.ClassesAcimaMedia, resumo.ClassesAbaixoMedia, resumo.TrimestreAtual, resumo.AnoAtual));

        // Saúde = 60 × 0,5 + retenção 4/5 × 0,3 + momentum 50 (no previous quarter) × 0,2.
        var saude = (await Api.GetAnalyticsSaude())!.Item!;
        // 30 + 24 + 10 = 64, which falls in the "Bom" level.
        Assert.Equal((64.0, "Bom", 60.0, 80.0, 50.0), (Math.Round(saude.Score, 6), saude.Nivel, Math.Round(saude.FreqGeral, 6), saude.Retencao, saude.CrescimentoScore));
        Assert.Equal(3, saude.AcoesSugeridas.Count);
        // The first suggested action names class A, the weaker class.
        Assert.Contains("Adultos A", saude.AcoesSugeridas[0]);
    }

    [Fact]
    public async Task Licao_sem_relatorios_mostra_todas_as_classes_PENDENTE_e_e_editada_e_excluida()
    {
        var c = await Cenario.Montar();
        var licao = await NovaLicao(2);

        var status = (await Api.BuscarStatusClasses(licao))!.Itens;
        // A lesson with no reports lists every class as PENDENTE and none has a report id.
        Assert.Equal(["PENDENTE", "PENDENTE"], status.Select(s => s.Status));
        Assert.All(status, s => Assert.Null(s.RelatorioId));
        Assert.Equal("PENDENTE", (await Api.ListarLicoesStatus())!.Itens.Single(s => s.LicaoId == licao).Status);
        // With no attendance sent, the ranking is empty rather than filled with zero rows.
        Assert.Empty((await Api.ObterRanking(licao))!.RankingGlobal);

        await Api.AtualizarLicao(licao, new LicaoCreateRequest { Titulo = "Abraão", NumeroAula = 2, DataAula = "2020-02-02" });
        // The edit can move the lesson's date out of the current quarter.
        Assert.Equal(("Abraão", "2020-02-02"), (await Api.ListarLicoes())!.Itens.Where(l => l.Id == licao).Select(l => (l.Titulo, l.DataAula)).Single());
        await Api.ExcluirLicao(licao);
        // Deleting the second lesson leaves only the scenario's own lesson.
        Assert.Equal([c.Licao], (await Api.ListarLicoes())!.Itens.Select(l => l.Id));
    }
}
