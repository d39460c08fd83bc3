/*
 * Builds the "Resumo Geral" report view by fetching summary, health and frequency analytics from
 * the API and appending sections, stat rows, a line chart and a score panel to AnalisePanel, in
 * that order. Each block is drawn only when its own response item is non-null, so a missing
 * response leaves out just that block. The method reads the shared period fields _ano and _trim
 * and sets the shared _saudeAnchor field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Extensions;
using SkiaSharp;
using static EBD_Ixvito.Services.ApiService;

namespace EBD_Ixvito.Views.Pages
{
    public partial class RelatoriosPage : Page, IRefreshable
    {
        private async Task AnaliseResumoGeral()
        {
            AddAnaliseTitle("Resumo Geral");
            AddAnaliseSubtitle("Visão consolidada do trimestre atual e saúde da EBD.");

            // The three requests are awaited one after another. Only the frequency call takes the
            // selected year and quarter; the summary and health calls take no period arguments.
            var resResumo = await ApiService.Instance.GetAnalyticsResumo();
            var resSaude = await ApiService.Instance.GetAnalyticsSaude();
            var resFreq = await ApiService.Instance.GetAnalyticsFrequencia(_ano, _trim);

            // The null-conditional access turns a null response into a null item, which the checks
            // below treat as "skip this section".
            var resumo = resResumo?.Item;
            var saude = resSaude?.Item;
            var frequencia = resFreq?.Item;

            if (resumo is not null)
            {
                AddAnaliseSection("ESTATÍSTICAS GERAIS", "Totais cadastrados e ativos neste trimestre.", "#111827");
                AddAnaliseStatRow(
                    ("Alunos", resumo.TotalAlunos.ToString(), "#2563EB"),
                    ("Classes", resumo.TotalClasses.ToString(), null),
                    ("Professores", resumo.TotalProfessores.ToString(), null),
                    ("Lições", resumo.TotalLicoesTrimestre.ToString(), null),
                    ("Freq. média", $"{resumo.MediaFrequencia:F1}%", "#16A34A"),
                    ("Ofertas", $"R$ {resumo.TotalOfertas:N2}", "#2563EB"),
                    ("Acima média", resumo.ClassesAcimaMedia.ToString(), "#16A34A"),
                    ("Abaixo média", resumo.ClassesAbaixoMedia.ToString(), "#DC2626"));

                AddAnaliseFormula(
                    "• Freq. média = média simples das porcentagens das lições do trimestre.\n" +
                    "• Saúde da EBD (0–100) = Frequência × 50% + Retenção × 30% + Momentum × 20%.\n" +
                    "• Retenção = % dos alunos matriculados que compareceram ao menos 1 vez no trimestre.\n" +
                    "• Momentum (0–100, 50 = estável) compara a frequência atual com a do trimestre anterior.");
            }

            if (frequencia is not null)
            {
                AddAnaliseSection("TENDÊNCIA DE FREQUÊNCIA", "Evolução do percentual de presença ao longo das lições do trimestre.", "#0F766E");
                // Lessons are sorted by NumeroAula so the chart runs in lesson order. A blank
                // title falls back to a label like "Lição 3".
                AddLineChartCard(frequencia.Licoes.OrderBy(l => l.NumeroAula).Select(l => (
                    string.IsNullOrWhiteSpace(l.Titulo) ? $"Lição {l.NumeroAula}" : l.Titulo,
                    l.Percentual)).ToList(), 240);

                var porClasse = frequencia.PorClasse;
                if (porClasse.Any())
                {
                    // This is an unweighted mean of the per-class averages, computed locally. It
                    // can differ from the server's ClassesAcimaMedia and ClassesAbaixoMedia counts
                    // shown above.
                    var media = porClasse.Average(c => c.MediaPercentual);
                    AddAnaliseSection("DESEMPENHO DAS CLASSES", "Número de classes acima e abaixo da média geral.", "#3157D5");
                    // The comparison uses >=, so a class exactly at the mean counts as above. For
                    // example, classes at 80 and 60 give a mean of 70 and one class on each side.
                    // If every class has the same value, all count as above and none as below.
                    AddAnaliseStatRow(
                        ("Acima da média", porClasse.Count(c => c.MediaPercentual >= media).ToString(), "#16A34A"),
                        ("Abaixo da média", porClasse.Count(c => c.MediaPercentual < media).ToString(), "#DC2626"));
                }
            }

            if (saude is not null)
            {
                // The child count is taken before the section header is added, so the index points
                // at the first element that AddAnaliseSection appends. If nothing was appended,
                // _saudeAnchor becomes null.
                var saudeAnchorIndex = AnalisePanel.Children.Count;
                AddAnaliseSection("SAÚDE DA EBD", "Score 0-100 calculado com base em frequência, retenção e crescimento.", "#3157D5");
                _saudeAnchor = saudeAnchorIndex < AnalisePanel.Children.Count
                    ? AnalisePanel.Children[saudeAnchorIndex] as FrameworkElement
                    : null;

                // The left column has a fixed width of 170 for the big score. The star column
                // gives all remaining width to the metric rows.
                var scoreGrid = new Grid();
                scoreGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
                scoreGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var scorePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                scorePanel.Children.Add(new TextBlock
                {
                    Text = $"{saude.Score:F0}",
                    FontSize = 48,
                    FontWeight = FontWeights.Bold,
                    Foreground = MetricBrush(saude.Score),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                scorePanel.Children.Add(new TextBlock
                {
                    Text = "/ 100",
                    Foreground = ThemeBrush("TextMutedBrush", 1),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                // The score drives the colours of the number and the level badge through the same
                // brush helpers.
                scorePanel.Children.Add(BuildBadge(saude.Nivel, SoftBrush(saude.Score), MetricBrush(saude.Score)));
                scoreGrid.Children.Add(scorePanel);

                var metricsPanel = new StackPanel { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                AddHealthMetric(metricsPanel, "Frequência geral", saude.FreqGeral);
                AddHealthMetric(metricsPanel, "Retenção", saude.Retencao);
                AddHealthMetric(metricsPanel, "Crescimento", saude.CrescimentoScore);
                // The metrics panel goes in column 1. The score panel has no column set, so it
                // stays in column 0.
                Grid.SetColumn(metricsPanel, 1);
                scoreGrid.Children.Add(metricsPanel);

                AnalisePanel.Children.Add(BuildPanel(scoreGrid, new Thickness(20), SoftBrush(saude.Score)));
                AddAnaliseSection("AÇÕES SUGERIDAS", "Recomendações baseadas nos dados deste trimestre.", "#F59E0B");
                // If the suggested-actions list is empty, a single confirmation line is shown
                // instead, so the section never appears blank.
                if (saude.AcoesSugeridas.Any())
                    foreach (var acao in saude.AcoesSugeridas)
                        AddAnaliseText($"• {acao}", 12, "#EA580C");
                else
                    AddAnaliseText("Nenhuma ação sugerida no momento.", 12, "#16A34A");
            }
        }
    }
}
