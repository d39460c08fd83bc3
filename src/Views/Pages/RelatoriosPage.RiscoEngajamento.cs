/*
 * Builds two report views for the selected year and quarter (dropout risk from consecutive
 * absences, and an engagement score ranking), plus helpers for a labelled percentage bar and for
 * per-class absence cards. Each async view fetches analytics from ApiService.Instance using the
 * page's _ano and _trim fields. It then flattens the per-class lists into (class, student) pairs
 * for the summary counts and adds title, stats, formula text, section header and one panel per
 * class, in that order. Colours come from theme brushes, fixed hex values and MetricBrush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages
{
    public partial class RelatoriosPage : Page, IRefreshable
    {
        private async Task AnaliseRiscoEvasao()
        {
            AddAnaliseTitle("Risco de Evasão");
            AddAnaliseSubtitle($"Alunos com faltas consecutivas - {_trim}º Trimestre de {_ano}");

            var analytics = await ApiService.Instance.GetAnalyticsRiscoEvasao(_ano, _trim);
            // A null response becomes an empty list, so the method still runs to the empty-state
            // message instead of failing.
            var itens = analytics?.Itens ?? new List<AnalyticsRiscoEvasaoDto>();

            // Each student keeps its class name, so the counts below span all classes at once; the
            // list length is the "monitored" figure.
            var todosAlunos = itens
                .SelectMany(c => c.Alunos.Select(a => (Classe: c.ClasseNome, Aluno: a)))
                .ToList();

            // Levels are matched case-insensitively; a level that is neither ALTO nor MEDIO is
            // counted in neither stat but still in the monitored total.
            int altoCount = todosAlunos.Count(x => string.Equals(x.Aluno.NivelRisco, "ALTO", StringComparison.OrdinalIgnoreCase));
            int medioCount = todosAlunos.Count(x => string.Equals(x.Aluno.NivelRisco, "MEDIO", StringComparison.OrdinalIgnoreCase));

            AddAnaliseStatRow(
                ("Risco ALTO", altoCount.ToString(), "#DC2626"),
                ("Risco MÉDIO", medioCount.ToString(), "#EA580C"),
                ("Alunos monitorados", todosAlunos.Count.ToString(), null)
            );

            AddAnaliseFormula(
                "• Faltas consecutivas = nº de últimas lições seguidas em que o aluno faltou (contando da lição mais recente para trás).\n" +
                "• Risco ALTO = 3 ou mais faltas consecutivas.\n" +
                "• Risco MÉDIO = exatamente 2 faltas consecutivas."
            );

            AddAnaliseSection("ALUNOS EM RISCO DE EVASÃO", "Faltas consecutivas indicam tendência de abandono.", "#DC2626");

            // Unlike the engagement view, the stats and formula are already shown (with zero
            // counts) before this empty check.
            if (!todosAlunos.Any())
            {
                AddEmptyState("Nenhum aluno em risco de evasão neste trimestre.");
                return;
            }

            // Classes without students are skipped so no empty panel is drawn.
            foreach (var classe in itens.Where(c => c.Alunos.Any()))
            {
                AddAnaliseText(classe.ClasseNome, 13);
                var stack = new StackPanel();

                // Sorting by a bool descending puts ALTO students first, then by streak length;
                // for example ALTO 3, MEDIO 2, ALTO 5 becomes ALTO 5, ALTO 3, MEDIO 2.
                foreach (var a in classe.Alunos.OrderByDescending(a => string.Equals(a.NivelRisco, "ALTO", StringComparison.OrdinalIgnoreCase)).ThenByDescending(a => a.FaltasConsecutivas))
                {
                    // Any level other than ALTO is labelled MÉDIO with the warning brush.
                    bool isAlto = string.Equals(a.NivelRisco, "ALTO", StringComparison.OrdinalIgnoreCase);
                    stack.Children.Add(BuildPersonRow(
                        a.Nome,
                        $"{a.FaltasConsecutivas} faltas consecutivas · {a.PctFrequencia:F0}% freq.",
                        isAlto ? "ALTO" : "MÉDIO",
                        isAlto ? ThemeBrush("DangerBrush") : ThemeBrush("WarningBrush"),
                        Brushes.White));
                }

                AnalisePanel.Children.Add(BuildPanel(stack, new Thickness(12), ThemeBrush("Surface3Brush")));
            }
        }

        private async Task AnaliseEngajamento()
        {
            AddAnaliseTitle("Score de Engajamento");
            AddAnaliseSubtitle($"Score = frequência (70%) + constância (30%) - {_trim}º Trimestre de {_ano}");

            var analytics = await ApiService.Instance.GetAnalyticsEngagement(_ano, _trim);
            var itens = analytics?.Itens ?? new List<AnalyticsEngagementDto>();

            var todosAlunos = itens
                .SelectMany(c => c.Alunos.Select(a => (Classe: c.ClasseNome, Aluno: a)))
                .ToList();

            // The return must come before the stats, because Average throws
            // InvalidOperationException on an empty sequence.
            if (!todosAlunos.Any())
            {
                AddEmptyState("Sem dados de engajamento para este trimestre.");
                return;
            }

            double mediaGeral = todosAlunos.Average(a => a.Aluno.Score);
            // The three ranges split every score with no gap or overlap, so they add up to the
            // total. A score of 79.6 counts as "between 50 and 79" even though F0 formats it as
            // 80.
            int excelente = todosAlunos.Count(a => a.Aluno.Score >= 80);
            int bom = todosAlunos.Count(a => a.Aluno.Score >= 50 && a.Aluno.Score < 80);
            int baixo = todosAlunos.Count(a => a.Aluno.Score < 50);

            AddAnaliseStatRow(
                ("Score médio", $"{mediaGeral:F1}", "#2563EB"),
                ("Score >= 80", excelente.ToString(), "#16A34A"),
                ("Entre 50 e 79", bom.ToString(), "#EA580C"),
                ("Abaixo de 50", baixo.ToString(), "#DC2626")
            );

            AddAnaliseFormula(
                "• Score (0–100) = Frequência × 70% + Constância × 30%.\n" +
                "• Frequência = presenças ÷ chamadas × 100.\n" +
                "• Constância = regularidade da presença (presença distribuída ao longo do trimestre vale mais que faltas alternadas)."
            );

            AddAnaliseSection("TOP ALUNOS ENGAJADOS", "Os 10 alunos com maior score de engajamento no trimestre.", "#EF4444");
            // The top 10 is taken across all classes; OrderByDescending is stable, so tied scores
            // keep their source order. The cast makes the tuple's third element a Brush.
            AddHorizontalBarChart(
                todosAlunos.OrderByDescending(x => x.Aluno.Score).Take(10)
                    .Select(x => (x.Aluno.Nome, x.Aluno.Score, (Brush)HexBrush("#EF4444"))).ToList(),
                260);

            AddAnaliseSection("RANKING POR CLASSE", "Todos os alunos ordenados por score dentro de cada classe.", "#3157D5");

            foreach (var classe in itens.Where(c => c.Alunos.Any()))
            {
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = classe.ClasseNome,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = ThemeBrush("TextBrush"),
                    Margin = new Thickness(0, 0, 0, 10)
                });

                // The position grows per row, so #1 is the highest score in the class; tied scores
                // still get distinct ranks in source order.
                int pos = 1;
                foreach (var a in classe.Alunos.OrderByDescending(a => a.Score))
                {
                    stack.Children.Add(BuildPersonRow(
                        $"#{pos++}  {a.Nome}",
                        $"Freq {a.Frequencia:F0}% · Const. {a.Constancia:F0}%",
                        $"{a.Score:F0}",
                        MetricBrush(a.Score),
                        Brushes.White));
                }

                AnalisePanel.Children.Add(BuildPanel(stack, new Thickness(14), ThemeBrush("Surface3Brush")));
            }
        }

        /// <summary>
        /// Shows the upper-cased label in a stretching left column and the rounded percentage in an
        /// auto-width right column, with a 7-high progress bar below whose colour comes from
        /// MetricBrush for the same value.
        /// </summary>
        private void AddHealthMetric(Panel panel, string label, double value)
        {
            var header = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            header.Children.Add(new TextBlock
            {
                Text = label.ToUpperInvariant(),
                FontSize = 11,
                Foreground = ThemeBrush("TextMutedBrush")
            });

            var valueText = new TextBlock
            {
                Text = $"{value:F0}%",
                Foreground = ThemeBrush("TextBrush"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12
            };
            // Without column 1 the value would overlap the label in column 0.
            Grid.SetColumn(valueText, 1);
            header.Children.Add(valueText);

            var container = new StackPanel();
            container.Children.Add(header);
            container.Children.Add(BuildProgress(value, MetricBrush(value), 7));
            panel.Children.Add(container);
        }

        private void AddFaltososCards(List<AnalyticsAlunosFaltososDto> faltos)
        {
            // The flag is set only when a class has students, so a list made only of empty classes
            // still reaches the empty-state message.
            bool encontrou = false;

            foreach (var classe in faltos.Where(c => c.Alunos.Any()))
            {
                encontrou = true;
                AddAnaliseText(classe.ClasseNome, 13);
                var stack = new StackPanel();

                // Only the six highest absence percentages per class are shown.
                foreach (var a in classe.Alunos.OrderByDescending(a => a.PctFaltas).Take(6))
                {
                    // 70% or more uses the danger brush, anything lower the warning brush; 69.6
                    // stays warning yet displays as "70% faltas".
                    stack.Children.Add(BuildPersonRow(
                        a.Nome,
                        $"{a.TotalFaltas} faltas em {a.TotalChamadas} chamadas",
                        $"{a.PctFaltas:F0}% faltas",
                        a.PctFaltas >= 70 ? ThemeBrush("DangerBrush") : ThemeBrush("WarningBrush"),
                        Brushes.White));
                }

                AnalisePanel.Children.Add(BuildPanel(stack, new Thickness(12), ThemeBrush("Surface3Brush")));
            }

            if (!encontrou)
            {
                AddEmptyState("Nenhum aluno com excesso de faltas encontrado neste trimestre.");
            }
        }
    }
}
