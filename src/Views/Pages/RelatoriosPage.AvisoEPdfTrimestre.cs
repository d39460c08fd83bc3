/*
 * Extends the reports page with two async helpers that read from the API service and use the page
 * fields `_selecionada`, `_ano` and `_trim`. The first loads per-class status for a lesson and
 * shows or hides a warning card listing the classes still pending. It drops the result if another
 * lesson was selected in the meantime. The second gathers quarter analytics, lessons, general
 * reports and class frequencies. From these it builds the quarter PDF input: totals, an evolution
 * series, a class ranking and the top students per class.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EBD_Ixvito.Views.Pages;

public partial class RelatoriosPage : System.Windows.Controls.Page, Services.IRefreshable, System.Windows.Markup.IComponentConnector
{
    private async Task CarregarAvisoClassesSemChamadaAsync(string licaoId)
    {
        try
        {
            var resp = await ApiService.Instance.BuscarStatusClasses(licaoId);
            // The await can finish after the user picked another lesson, and returning here keeps
            // that late result off the card.
            if (_selecionada?.Id != licaoId) return;

            // A null response or item list yields an empty list, which hides the card.
            var pendentes = resp?.Itens?
                .Where(c => string.Equals(c.Status, "PENDENTE", System.StringComparison.OrdinalIgnoreCase))
                .Select(c => c.ClasseNome)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList() ?? new List<string>();

            if (pendentes.Count == 0)
            {
                DetAvisoCard.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            TbDetAvisoTitulo.Text = pendentes.Count == 1 ? "1 classe sem chamada" : $"{pendentes.Count} classes sem chamada";
            TbDetAvisoClasses.Text = string.Join("\n", pendentes.Select(n => "• " + n));
            DetAvisoCard.Visibility = System.Windows.Visibility.Visible;
        }
        catch
        {
            // A failure hides the card only while this lesson is still selected, so a late error
            // never touches another lesson's card.
            if (_selecionada?.Id == licaoId)
                DetAvisoCard.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private async System.Threading.Tasks.Task<Services.RelatorioPdfService.TrimestreReportInput> BuildTrimestreInput()
    {
        var analytics = (await ApiService.Instance.GetAnalyticsFrequencia(_ano, _trim))?.Item;
        var licoesResp = await ApiService.Instance.ListarLicoes();
        // Only the selected quarter's lessons, as on the quarter tab.
        var licoes = (licoesResp?.Itens ?? new List<LicaoDto>()).Where(InTrimestre).ToList();
        var relatoriosResp = await ApiService.Instance.ListarRelatoriosGerais();
        var relatorios = relatoriosResp?.Itens ?? new List<RelatorioGeralDto>();
        var frequenciasResp = await ApiService.Instance.BuscarFrequenciasTrimestre(_ano, _trim);
        var frequenciasClasses = frequenciasResp?.Itens ?? new List<FrequenciaTrimestreDto>();

        // Lesson Ids must be unique, because `ToDictionary` throws on a duplicate key.
        var licoesById = licoes.ToDictionary(l => l.Id, l => l);
        var licoesRelatorio = relatorios
            .Where(r => licoesById.ContainsKey(r.LicaoId))
            .Select(r => new { Relatorio = r, Licao = licoesById[r.LicaoId], Percentual = r.TotalMatriculados > 0 ? r.TotalPresentes * 100.0 / r.TotalMatriculados : 0 })
            .OrderBy(x => x.Licao.NumeroAula)
            .ToList();

        // Each total prefers the analytics value and falls back to sums over the matched reports
        // when analytics is null.
        int totalLicoes = analytics?.Licoes?.Count(l => l.Presentes + l.Ausentes > 0) ?? licoesRelatorio.Count;
        int presencas = analytics?.TotalPresencas ?? licoesRelatorio.Sum(x => x.Relatorio.TotalPresentes);
        int ausencias = analytics?.TotalAusencias ?? licoesRelatorio.Sum(x => x.Relatorio.TotalAusentes);
        int visitantes = analytics?.TotalVisitantes ?? licoesRelatorio.Sum(x => x.Relatorio.TotalVisitantes);
        double mediaPresenca = analytics?.MediaGeral ?? (licoesRelatorio.Count > 0 ? licoesRelatorio.Average(x => x.Percentual) : 0);
        decimal oferta = analytics?.TotalOferta ?? licoesRelatorio.Sum(x => x.Relatorio.TotalOferta);
        // With 95 presences over 4 lessons, 23.75 rounds to 24; `Math.Round` rounds halves to
        // even, so 22.5 gives 22.
        int mediaPorLicao = totalLicoes > 0 ? (int)System.Math.Round((double)presencas / totalLicoes) : 0;

        var data = new Services.RelatorioPdfService.TrimestreReportInput
        {
            Ano = _ano,
            Trimestre = _trim,
            Matriculados = presencas + ausencias,
            Presentes = presencas,
            Ausentes = ausencias,
            Visitantes = visitantes,
            MediaPresenca = mediaPresenca,
            MediaPresencasPorLicao = mediaPorLicao,
            TotalLicoes = totalLicoes,
            OfertaTotal = oferta
        };
        foreach (var x in (analytics?.Licoes ?? new System.Collections.Generic.List<FrequenciaLicaoDto>())
            .Where(l => (l.Presentes + l.Ausentes) > 0)
            .OrderBy(l => l.NumeroAula))
            data.Evolucao.Add((string.IsNullOrWhiteSpace(x.Titulo) ? $"Lição {x.NumeroAula}" : $"L{x.NumeroAula} - {x.Titulo}", x.Percentual));

        // Ranking em paralelo: dispara todos os GETs ao mesmo tempo e agrega o resultado.
        var rankingTasks = licoesRelatorio.Select(x =>
            ApiService.Instance.ObterRanking(x.Licao.Id)
                .ContinueWith(t => t.IsFaulted ? null : t.Result)).ToList();
        // `ContinueWith` turns a faulted request into null, so one failure does not make `WhenAll`
        // throw; that lesson simply adds nothing to the ranking.
        await Task.WhenAll(rankingTasks);

        // Sums presences and enrolled per class across all lessons, then sorts by total presences
        // with percentage as the tiebreak; for example, 40 of 50 gives 80.
        var ag = rankingTasks.SelectMany(t => t.Result?.RankingGlobal ?? new System.Collections.Generic.List<RankingItemDto>())
            .GroupBy(r => r.Classe)
            .Select(g => new { Classe = g.Key, P = g.Sum(x => x.Presentes), M = g.Sum(x => x.Matriculados), Pct = g.Sum(x => x.Matriculados) > 0 ? g.Sum(x => x.Presentes) * 100.0 / g.Sum(x => x.Matriculados) : 0 })
            .OrderByDescending(c => c.P).ThenByDescending(c => c.Pct).ToList();
        // Positions run 1, 2, 3 in sorted order, so tied classes still get distinct positions.
        int pos = 1;
        foreach (var x in ag)
            data.Ranking.Add((pos++, x.Classe, x.P, x.M, x.Pct));

        foreach (var classeTri in frequenciasClasses
            .Where(c => c.Alunos != null && c.Alunos.Count > 0)
            .OrderBy(c => c.ClasseNome))
        {
            // Takes up to three students per class by percentage; a stable sort keeps tied
            // students in API order.
            foreach (var aluno in classeTri.Alunos!.OrderByDescending(a => a.Percentual).Take(3))
                data.Destaques.Add((classeTri.ClasseNome, aluno.AlunoNome, aluno.Presencas, aluno.TotalLicoes, aluno.Percentual));
        }

        return data;
    }
}
