/*
 * Loads and renders the quarter tab of the reports page for the selected year and quarter held in
 * _ano and _trim. It fetches analytics, lessons, general reports and per-class attendance
 * concurrently, and then keeps only the lessons and reports of that quarter. From these it draws
 * the attendance line chart, fills the summary figures, builds a per-class ranking with a podium,
 * and lists student highlights per class. Analytics totals are preferred, and sums taken from the
 * reports serve as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EBD_Ixvito.Services;
using EBD_Ixvito.Models;

namespace EBD_Ixvito.Views.Pages;

public partial class RelatoriosPage : Page, IRefreshable
{
    // ════ CARREGAR TAB 2 ════
    private async Task LoadT2Data()
    {
        // The spinner is shown and both panels are emptied first, so that reloading the tab does
        // not append duplicate cards.
        LoadT2.Visibility = Visibility.Visible;
        RankingFullPanel.Children.Clear();
        DestaquesPanel.Children.Clear();
        AtualizarHeaderTrimestre();

        try
        {
            // Each continuation turns a faulted call into a null result, so one failing endpoint
            // does not abort the others.
            var tAna = ApiService.Instance.GetAnalyticsFrequencia(_ano, _trim).ContinueWith(t => t.IsFaulted ? null : t.Result);
            var tLic = ApiService.Instance.ListarLicoes().ContinueWith(t => t.IsFaulted ? null : t.Result);
            var tRel = ApiService.Instance.ListarRelatoriosGerais().ContinueWith(t => t.IsFaulted ? null : t.Result);
            var tFreqTrim = ApiService.Instance.BuscarFrequenciasTrimestre(_ano, _trim).ContinueWith(t => t.IsFaulted ? null : t.Result);

            // The four requests run at the same time, and any source that failed becomes null or
            // an empty list below.
            await Task.WhenAll(tAna, tLic, tRel, tFreqTrim);

            var analytics = tAna.Result?.Item;
            // The lesson list has every lesson; only the selected quarter's are kept.
            var licoes = (tLic.Result?.Itens ?? new()).Where(InTrimestre).ToList();
            var relatorios = tRel.Result?.Itens ?? new();
            var frequenciasTrim = tFreqTrim.Result?.Itens ?? new();

            // ToDictionary throws on a duplicate lesson Id, and that exception ends up in the
            // catch block below.
            var titulosLicoes = licoes.ToDictionary(l => l.Id, l => l);

            // Filtra e ordena cronologicamente
            var trimRelatorios = relatorios
                .Where(r => licoes.Any(l => l.Id == r.LicaoId))
                .Select(r => new
                {
                    Relatorio = r,
                    Licao = titulosLicoes.TryGetValue(r.LicaoId, out var l) ? l : null!,
                    Pres = r.TotalPresentes + r.TotalAusentes
                })
                .Select(x => new
                {
                    x.Relatorio,
                    x.Licao,
                    Percentual = x.Pres > 0 ? (double)x.Relatorio.TotalPresentes / x.Pres * 100.0 : 0
                })
                .OrderBy(x => x.Licao.NumeroAula)
                .ToList();

            // Preenche estatísticas do trimestre
            var licoesTrim = analytics?.Licoes?
                .Where(l => l.Presentes + l.Ausentes > 0)
                .OrderBy(l => l.NumeroAula)
                .ToList()
                ?? new();

            // Only analytics lessons with a roll call are plotted, ordered by lesson number, and a
            // blank title gives a label such as "Lição 3".
            if (licoesTrim.Count > 0)
            {
                var linePoints = licoesTrim
                    .Select(l => (
                        string.IsNullOrWhiteSpace(l.Titulo)
                            ? $"Lição {l.NumeroAula}"
                            : $"Lição {l.NumeroAula} - {l.Titulo}",
                        l.Percentual))
                    .ToList();
                DrawLineChart(ChartTrimCanvas, linePoints);
            }
            else
            {
                // An empty series is still drawn so that the canvas does not keep a previous
                // quarter's chart.
                DrawLineChart(ChartTrimCanvas, Array.Empty<(string, double)>());
            }

            // Analytics figures take precedence; the per-report sums are used only when the
            // analytics call failed or returned no item.
            // Only lessons with a roll call count, so lessons still to come don't lower the
            // average per lesson.
            int trimLicoes = analytics?.Licoes?.Count(l => l.Presentes + l.Ausentes > 0) ?? trimRelatorios.Count;
            int trimTotalPres = analytics?.TotalPresencas ?? trimRelatorios.Sum(x => x.Relatorio.TotalPresentes);
            int trimTotalAus = analytics?.TotalAusencias ?? trimRelatorios.Sum(x => x.Relatorio.TotalAusentes);
            int trimTotalVis = analytics?.TotalVisitantes ?? trimRelatorios.Sum(x => x.Relatorio.TotalVisitantes);
            // The fallback is an unweighted mean of per-report percentages, so reports of 10/10
            // and 1/2 give (100 + 50) / 2 = 75.
            double trimMedia = analytics?.MediaGeral
                ?? (trimRelatorios.Count > 0 ? trimRelatorios.Average(x => x.Percentual) : 0);
            decimal trimOferta = analytics?.TotalOferta ?? trimRelatorios.Sum(x => x.Relatorio.TotalOferta);

            ApplyResumoPresenca(trimTotalPres, trimTotalAus, trimTotalVis, trimMedia,
                TbMatT2, TbPreT2, TbAusT2, TbVisT2, ArcT2, TbPctT2);
            TbTrimLicoes.Text  = trimLicoes.ToString();
            // This is average presences per lesson, using Math.Round's default to-even rounding,
            // so 45 over 4 gives 11 and 50 over 4 (12.5) gives 12.
            TbTrimMedia.Text   = trimLicoes > 0 ? Math.Round(trimTotalPres / (double)trimLicoes).ToString("F0") : "0";
            TbTrimOferta.Text  = $"R$ {trimOferta:N2}";
            // The podium is cleared before the ranking is rebuilt, so a stale podium stays hidden
            // when no ranking comes back.
            TrimPodioHost.Content = null;

            // Ranking geral das aulas do trimestre (agregado por classe)
            var rankingResps = await Task.WhenAll(
                trimRelatorios.Select(x => ApiService.Instance.ObterRanking(x.Licao.Id).ContinueWith(t => t.IsFaulted ? null : t.Result)));

            // Rankings from every lesson are merged per class, so 8 of 10 and 6 of 10 give 14
            // presences, 20 enrolled and 70%. Classes are ordered by presences, with ties broken
            // by percentage, and positions start at 1.
            var rankingTrimestre = rankingResps
                .SelectMany(t => t?.RankingGlobal ?? new List<RankingItemDto>())
                .GroupBy(r => r.Classe)
                .Select(g =>
                {
                    var presentes = g.Sum(x => x.Presentes);
                    var matriculados = g.Sum(x => x.Matriculados);
                    return new { Classe = g.Key, FaixaEtaria = g.FirstOrDefault()?.FaixaEtaria, Presentes = presentes, Matriculados = matriculados, Percentual = matriculados > 0 ? presentes * 100.0 / matriculados : 0 };
                })
                .OrderByDescending(c => c.Presentes).ThenByDescending(c => c.Percentual)
                .Select((c, i) => new TrimRankVM { Posicao = i + 1, Classe = c.Classe, Presentes = c.Presentes, Matriculados = c.Matriculados, AproveitamentoPercentual = c.Percentual })
                .ToList();

            if (rankingTrimestre.Count > 0)
            {
                // The podium takes the first three classes, or fewer when fewer exist.
                TrimPodioHost.Content = BuildPodium(rankingTrimestre.Take(3).Select(r => (r.Classe, $"{r.Presentes} pres.", r.AproveitamentoPercentual)).ToList());

                foreach (var r in rankingTrimestre)
                {
                    // Absences are derived as enrolled minus present, clamped so they never go
                    // below zero.
                    var cardT = BuildClasseReportCard(r.Posicao, r.Classe, null, null,
                        r.Presentes, Math.Max(0, r.Matriculados - r.Presentes),
                        r.AproveitamentoPercentual, null, null, null, null);
                    RankingFullPanel.Children.Add(cardT);
                    AnimateIn(cardT);
                }
            }

            // Destaques de alunos por classe (frequência no trimestre).
            var classesComAlunos = frequenciasTrim
                .Where(c => c.Alunos != null && c.Alunos.Count > 0)
                .OrderBy(c => c.ClasseNome)
                .ToList();

            // One block is added per class that has students, in alphabetical order of class name.
            foreach (var classe in classesComAlunos)
            {
                var block = BuildDestaquesClasse(classe.ClasseNome, classe.Alunos);
                DestaquesPanel.Children.Add(block);
                AnimateIn(block);
            }
        }
        catch (Exception ex)
        {
            // Any exception shows its message, and cards already added before the failure stay on
            // screen.
            EbdDialog.ShowError(ex.Message, "Erro");
        }
        finally
        {
            // Running in finally, this hides the spinner after both success and error.
            LoadT2.Visibility = Visibility.Collapsed;
        }
    }
}
