/*
 * Builds three analysis views for the reports page, each labelled with the `_trim` quarter and
 * `_ano` year, using the analytics calls on the shared ApiService instance. Each method awaits its
 * one or two requests in sequence. When a response or its list is missing, it either substitutes
 * an empty list or shows an empty-state message and stops. Otherwise it appends stat rows, formula
 * notes, section headers, charts and cards to AnalisePanel through shared helpers, so the order of
 * the Add calls is the order on screen. RefreshFrequenciaClasse also stores the start of its
 * excess-absences section in `_excessoFaltasAnchor`.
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
        /// <summary>
        /// Students-per-class view, built from class statistics plus the absentee list; the
        /// absentee request starts only after the class request has finished.
        /// </summary>
        private async Task RefreshAlunosClasse()
        {
            AddAnaliseTitle("Alunos por Classe");
            AddAnaliseSubtitle($"Distribuição, matrículas e alertas - {_trim}º Trimestre de {_ano}");
            ListaResponse<AnalyticsClasseStatsDto>? classesResponse = await ApiService.Instance.GetAnalyticsClasses(_ano, _trim);
            ListaResponse<AnalyticsAlunosFaltososDto>? faltososResponse = await ApiService.Instance.GetAnalyticsAlunosFaltosos(_ano, _trim);
            List<AnalyticsClasseStatsDto> classes = classesResponse?.Itens ?? new List<AnalyticsClasseStatsDto>();
            List<AnalyticsAlunosFaltososDto> faltosos = faltososResponse?.Itens ?? new List<AnalyticsAlunosFaltososDto>();
            // The average only counts classes that have a FrequenciaMedia value.
            // DefaultIfEmpty(0.0) shows 0.0% instead of throwing when none has one. For example,
            // classes at 80 and 60 plus one with no value give 70.0%.
            AddAnaliseStatRow(new (string, string, string)[3]
            {
                ValueTuple.Create("Total de alunos", classes.Sum((AnalyticsClasseStatsDto c) => c.TotalAlunos).ToString(), "#2563EB"),
                ValueTuple.Create("Classes ativas", classes.Count.ToString(), (string?)null),
                ValueTuple.Create("Média frequência", $"{classes.Where((AnalyticsClasseStatsDto c) => c.FrequenciaMedia.HasValue).Select((AnalyticsClasseStatsDto c) => c.FrequenciaMedia!.Value).DefaultIfEmpty(0.0).Average():F1}%", "#16A34A")
            }!);
            AddAnaliseFormula("• Total de alunos = matriculados (não excluídos) somados por classe.\n• Frequência da classe = presenças ÷ chamadas × 100 no trimestre; a média mostrada é a média dessas frequências.\n• Excesso de faltas = aluno que faltou em 50% ou mais das chamadas de que participou.");
            AddAnaliseSection("DISTRIBUIÇÃO POR CLASSE", "Proporção de alunos matriculados em cada classe.", "#0F766E");
            string[] palette = new string[6] { "#0F9F8D", "#3B82F6", "#8B5CF6", "#F59E0B", "#EF4444", "#14B8A6" };
            // Slices run from largest to smallest class and take their colour by rank, modulo the
            // six-entry palette, so a seventh class reuses the first colour; the centre label is
            // the same sum shown in the stat row.
            AddDonutChartCard(classes.OrderByDescending((AnalyticsClasseStatsDto c) => c.TotalAlunos).Select((AnalyticsClasseStatsDto c, int i) => new ValueTuple<string, double, Brush>(c.ClasseNome, c.TotalAlunos, (Brush)new BrushConverter().ConvertFromString(palette[i % palette.Length])!)).ToList(), classes.Sum((AnalyticsClasseStatsDto c) => c.TotalAlunos).ToString(), "alunos");
            AddAnaliseSection("RANKING DE MATRÍCULAS", "Classes ordenadas pelo número de alunos matriculados.", "#3157D5");
            // DefaultIfEmpty(1) and Math.Max(1, …) keep the divisor at least 1, so an empty list
            // or classes with zero students never divide by zero.
            int maxAlunos = Math.Max(1, classes.Select((AnalyticsClasseStatsDto c) => c.TotalAlunos).DefaultIfEmpty(1).Max());
            // The colour fraction is TotalAlunos / maxAlunos, which runs from 0 to 1. For example,
            // with a largest class of 40, a class of 10 gets 0.25 of the way from blue to green.
            // The chart reads its values as percentages (0–100), so each bar is the class's share of
            // all enrolled students rather than the raw count.
            int totalAlunos = Math.Max(1, classes.Sum((AnalyticsClasseStatsDto c) => c.TotalAlunos));
            // Worked case: classes of 30 and 10 give a total of 40 and a maximum of 30, so the
            // bars are 75.0 and 25.0 and the colour fractions are 1.0 and about 0.33.
            AddHorizontalBarChart(classes.OrderByDescending((AnalyticsClasseStatsDto c) => c.TotalAlunos).Select((AnalyticsClasseStatsDto c, int i) => new ValueTuple<string, double, Brush>(c.ClasseNome, c.TotalAlunos * 100.0 / totalAlunos, (Brush)new BrushConverter().ConvertFromString(Lerp("#3157D5", "#16A34A", (double)c.TotalAlunos / (double)maxAlunos))!)).ToList(), 210.0);
            // Classes without a frequency are excluded. On a tie, OrderBy keeps the original
            // order, so the earlier class in the response wins.
            AnalyticsClasseStatsDto? analyticsClasseStatsDto = classes.Where((AnalyticsClasseStatsDto c) => c.FrequenciaMedia.HasValue).OrderBy((AnalyticsClasseStatsDto c) => c.FrequenciaMedia).FirstOrDefault();
            // When no class has a frequency, the whole lowest-performance section, header
            // included, is left out.
            if (analyticsClasseStatsDto != null)
            {
                AddAnaliseSection("CLASSE COM MENOR RENDIMENTO", "A classe com a menor frequência média no trimestre atual.", "#F59E0B");
                AnalisePanel.Children.Add(BuildClassProgressCard(analyticsClasseStatsDto.ClasseNome, $"{analyticsClasseStatsDto.TotalAlunos} alunos matriculados", analyticsClasseStatsDto.FrequenciaMedia!.Value, $"{analyticsClasseStatsDto.FrequenciaMedia.Value:F1}%", MetricBrush(analyticsClasseStatsDto.FrequenciaMedia.Value)));
            }
            // Unlike the lowest-performance section, this header is always added, even when the
            // absentee list is empty.
            AddAnaliseSection("ALUNOS COM EXCESSO DE FALTAS", "Organizados por classe.", "#DC2626");
            AddFaltososCards(faltosos);
        }

        /// <summary>
        /// Class performance view, built only from the per-class part of the frequency analytics;
        /// the overall lesson figures in the same response are not used here.
        /// </summary>
        private async Task RefreshFrequencia()
        {
            AddAnaliseTitle("Desempenho das Classes");
            AddAnaliseSubtitle($"Ranking, médias e classes que precisam de atenção - {_trim}º Trimestre de {_ano}");
            ItemResponse<AnalyticsFrequenciaDto?>? frequenciaResponse = await ApiService.Instance.GetAnalyticsFrequencia(_ano, _trim);
            AnalyticsFrequenciaDto? item = frequenciaResponse?.Item;
            List<FrequenciaPorClasseDto> classesFreq = item?.PorClasse ?? new List<FrequenciaPorClasseDto>();
            // This check covers a null response, a null item, a null list and an empty list. It
            // also keeps the Average below from throwing on an empty sequence.
            if (!classesFreq.Any())
            {
                AddEmptyState("Sem dados de desempenho para este trimestre.");
                return;
            }
            double media = classesFreq.Average((FrequenciaPorClasseDto c) => c.MediaPercentual);
            // A class exactly at the mean counts as above. With classes at 80, 70 and 60 the mean
            // is 70, giving 2 above and 1 below.
            AddAnaliseStatRow(new (string, string, string)[3]
            {
                ValueTuple.Create("Média geral", $"{media:F1}%", "#2563EB"),
                ValueTuple.Create("Acima da média", classesFreq.Count((FrequenciaPorClasseDto c) => c.MediaPercentual >= media).ToString(), "#16A34A"),
                ValueTuple.Create("Abaixo da média", classesFreq.Count((FrequenciaPorClasseDto c) => c.MediaPercentual < media).ToString(), "#DC2626")
            });
            AddAnaliseFormula("• Frequência da classe = total de presenças ÷ total de chamadas da classe × 100 no trimestre.\n• Média geral = média das frequências das classes.\n• Acima / abaixo da média = classes com frequência maior-ou-igual / menor que essa média.");
            AddAnaliseSection("RANKING DE FREQUÊNCIA", "Classes ordenadas por presença média no trimestre.", "#3157D5");
            AddHorizontalBarChart(classesFreq.OrderByDescending((FrequenciaPorClasseDto c) => c.MediaPercentual).Select((FrequenciaPorClasseDto c) => new ValueTuple<string, double, Brush>(c.ClasseNome, c.MediaPercentual, MetricBrush(c.MediaPercentual))).ToList(), 210.0);
            AddAnaliseSection("CLASSIFICAÇÃO GERAL", "Resumo visual no padrão dos cards do Android.", "#0F766E");
            // Cards follow the same descending order as the ranking chart. Their label is rounded
            // to whole percent, while the below-average list shows one decimal.
            foreach (FrequenciaPorClasseDto classe in classesFreq.OrderByDescending((FrequenciaPorClasseDto c) => c.MediaPercentual))
            {
                AnalisePanel.Children.Add(BuildClassProgressCard(classe.ClasseNome, $"{classe.TotalPresentes} presenças em {classe.TotalRegistros} registros", classe.MediaPercentual, $"{classe.MediaPercentual:F0}%", MetricBrush(classe.MediaPercentual)));
            }
            // The below-average list runs from the lowest frequency upward, so the classes most in
            // need come first.
            List<FrequenciaPorClasseDto> abaixo = classesFreq.Where((FrequenciaPorClasseDto c) => c.MediaPercentual < media).OrderBy((FrequenciaPorClasseDto c) => c.MediaPercentual).ToList();
            if (abaixo.Any())
            {
                AddAnaliseSection("CLASSES ABAIXO DA MÉDIA", "Priorize acompanhamento pastoral e revisão da dinâmica.", "#F59E0B");
                foreach (FrequenciaPorClasseDto classe in abaixo)
                {
                    // Under 50% is red and anything else is amber; a class at 45.0 is red and one
                    // at 62.5 is amber.
                    AddAnaliseText($"• {classe.ClasseNome} - {classe.MediaPercentual:F1}% de frequência", 12.0, (classe.MediaPercentual < 50.0) ? "#DC2626" : "#F59E0B");
                }
            }
        }

        /// <summary>
        /// Lesson-by-lesson and per-class frequency view with absentees. The absentee request is
        /// still made when the frequency item turns out to be null.
        /// </summary>
        private async Task RefreshFrequenciaClasse()
        {
            AddAnaliseTitle("Análise de Frequência");
            AddAnaliseSubtitle($"Evolução das lições e média por classe - {_trim}º Trimestre de {_ano}");
            ItemResponse<AnalyticsFrequenciaDto?>? frequenciaResponse = await ApiService.Instance.GetAnalyticsFrequencia(_ano, _trim);
            ListaResponse<AnalyticsAlunosFaltososDto>? faltososResponse = await ApiService.Instance.GetAnalyticsAlunosFaltosos(_ano, _trim);
            AnalyticsFrequenciaDto? freq = frequenciaResponse?.Item;
            List<AnalyticsAlunosFaltososDto> faltosos = faltososResponse?.Itens ?? new List<AnalyticsAlunosFaltososDto>();
            // Only a null item stops the view; an item with empty lesson or class lists still goes
            // on to render the stat row and charts.
            if (freq == null)
            {
                AddEmptyState("Sem dados de frequência para este trimestre.");
                return;
            }
            AddAnaliseStatRow(new (string, string, string)[4]
            {
                ValueTuple.Create("Lições analisadas", freq.Licoes.Count.ToString(), (string?)null),
                ValueTuple.Create("Média geral", $"{freq.MediaGeral:F1}%", "#2563EB"),
                ValueTuple.Create("Presentes", freq.TotalPresencas.ToString(), "#16A34A"),
                ValueTuple.Create("Ausentes", freq.TotalAusencias.ToString(), "#DC2626")
            }!);
            AddAnaliseFormula("• Frequência da lição = presentes ÷ matriculados × 100.\n• Média geral = média simples das porcentagens de todas as lições com chamada do trimestre (soma das % ÷ nº de lições).\n• Frequência por classe = total de presenças ÷ total de chamadas da classe × 100.");
            AddAnaliseSection("EVOLUÇÃO POR LIÇÃO", "Percentual de presença registrado em cada lição concluída.", "#0F766E");
            // Lessons are ordered by NumeroAula, and a blank or whitespace title falls back to a
            // numbered label; lesson 3 with an empty title becomes "Lição 3".
            AddLineChartCard(freq.Licoes.OrderBy((FrequenciaLicaoDto l) => l.NumeroAula).Select((FrequenciaLicaoDto l) => new ValueTuple<string, double>(string.IsNullOrWhiteSpace(l.Titulo) ? $"Lição {l.NumeroAula}" : l.Titulo, l.Percentual)).ToList(), 240.0);
            AddAnaliseSection("FREQUÊNCIA POR CLASSE", "Verde >=75%, âmbar >=50% e vermelho <50%.", "#3157D5");
            AddHorizontalBarChart(freq.PorClasse.OrderByDescending((FrequenciaPorClasseDto c) => c.MediaPercentual).Select((FrequenciaPorClasseDto c) => new ValueTuple<string, double, Brush>(c.ClasseNome, c.MediaPercentual, MetricBrush(c.MediaPercentual))).ToList(), 210.0);
            // The child count taken before the section is added is the index of the first element
            // that AddAnaliseSection will append.
            int faltososIndex = AnalisePanel.Children.Count;
            AddAnaliseSection("ALUNOS COM EXCESSO DE FALTAS", "Alunos com 50% ou mais de faltas no trimestre.", "#DC2626");
            // The anchor is null if the section added no element, or if that element is not a
            // FrameworkElement.
            _excessoFaltasAnchor = ((faltososIndex < AnalisePanel.Children.Count) ? (AnalisePanel.Children[faltososIndex] as FrameworkElement) : null);
            AddFaltososCards(faltosos);
        }
    }
}
