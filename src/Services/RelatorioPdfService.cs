/*
 * Builds the data for each PDF report as a ReportDocument of blocks and hands it to
 * PremiumReportPdf.Generate, which does all the drawing. GerarLicao and GerarTrimestre each build
 * a complete document: header metrics, numbered sections, tables, and empty-state blocks where
 * data is missing. The analytic reports work in two steps. A caller first gets a List<ReportBlock>
 * from one or more Blocks* methods, then passes it to GerarAnalitico, which wraps it in a document
 * numbered by quarter. All numbers and percentages go through the shared pt-BR formatters and the
 * MetricColor thresholds, so figures look and are colored the same way in every report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EBD_Ixvito.Models;

namespace EBD_Ixvito.Services
{
    /// <summary>
    /// Gera os relatórios em PDF, usando o motor unificado <see cref="ReportDocument"/> + <see cref="PremiumReportPdf"/>.
    /// Contém apenas a montagem dos dados de cada relatório — todo o desenho fica no motor compartilhado.
    /// </summary>
    public static class RelatorioPdfService
    {
        /// <summary>
        /// The pt-BR culture used by every formatter below, so numbers use a comma for decimals and
        /// a dot for thousands; for example, 1234.5 is written as 1.234,5.
        /// </summary>
        static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Pre-computed quarterly figures consumed by GerarTrimestre, which prints them as given
        /// and derives nothing. For example, Ausentes is not recalculated from Matriculados and
        /// Presentes. The three lists start empty, so a caller that fills only the totals still
        /// gets the empty-state blocks for the evolution and ranking sections.
        /// </summary>
        public sealed class TrimestreReportInput
        {
            /// <summary>
            /// Year and quarter number; together they feed PeriodoExtenso and the ReportNumber tag
            /// "T{Trimestre}-{Ano}".
            /// </summary>
            public int Ano;
            public int Trimestre;
            /// <summary>
            /// Header counters, shown as plain integers.
            /// </summary>
            public int Matriculados;
            public int Presentes;
            public int Ausentes;
            public int Visitantes;
            /// <summary>
            /// Average attendance percentage. It appears twice: rounded to 0 decimals in the header
            /// and to 1 decimal in the summary block.
            /// </summary>
            public double MediaPresenca;
            public int TotalLicoes;
            /// <summary>
            /// Average attendance per lesson, printed as an integer with no formatting.
            /// </summary>
            public int MediaPresencasPorLicao;
            /// <summary>
            /// Total offering, formatted by Money.
            /// </summary>
            public decimal OfertaTotal;
            /// <summary>
            /// One row per lesson: a label and its attendance percentage. The list's order is the
            /// printed order.
            /// </summary>
            public List<(string Rotulo, double Pct)> Evolucao = new();
            /// <summary>
            /// Ranking rows printed in list order. Posicao is shown as given and is not recomputed
            /// from the row's position.
            /// </summary>
            public List<(int Posicao, string Classe, int Presencas, int Matriculados, double Aproveitamento)> Ranking = new();
            /// <summary>
            /// Best-attending student per class. Presencas and Chamadas are printed as
            /// "presencas/chamadas" and Pct as a rounded percentage.
            /// </summary>
            public List<(string Classe, string Aluno, int Presencas, int Chamadas, double Pct)> Destaques = new();
        }

        // ============================================================
        // Helpers de formatação
        // ============================================================
        const string Green = "#16A34A", Red = "#DC2626", Amber = "#D97706", Blue = "#2563EB", Teal = "#0F766E";
        /// <summary>
        /// Medal colors for the podium. Silver is also the neutral color used for plain counters
        /// throughout.
        /// </summary>
        const string Gold = "#C99A2E", Silver = "#64748B", Bronze = "#B45309";

        /// <summary>
        /// Currency with two decimals in pt-BR; for example, 1500m becomes "R$ 1.500,00".
        /// </summary>
        static string Money(decimal v) => "R$ " + v.ToString("N2", PtBr);
        /// <summary>
        /// One-decimal percentage; for example, 72.34 becomes "72,3%".
        /// </summary>
        static string Pct1(double v) => v.ToString("F1", PtBr) + "%";
        /// <summary>
        /// Whole-number percentage. The color is always chosen from the unrounded value, so 74.6
        /// prints as "75%" but MetricColor(74.6) gives amber.
        /// </summary>
        static string Pct0(double v) => v.ToString("F0", PtBr) + "%";

        /// <summary>Cor padrão do motor para um percentual: ≥75 verde, ≥50 âmbar, &lt;50 vermelho.</summary>
        static string MetricColor(double v) => v >= 75 ? Green : v >= 50 ? Amber : Red;

        /// <summary>
        /// Normalizes a trend label, matching Portuguese and English spellings case-insensitively
        /// after trimming. A null or blank input becomes "—". An unrecognized value is returned as
        /// the original string, untrimmed and with its original case.
        /// </summary>
        static string Tendencia(string t) => (t ?? "").Trim().ToLowerInvariant() switch
        {
            "up" or "subindo" or "crescente" => "Crescente",
            "down" or "caindo" or "decrescente" => "Decrescente",
            "estavel" or "estável" or "stable" => "Estável",
            "" => "—",
            _ => t
        };

        /// <summary>
        /// Builds the long period label. Quarters 1 to 4 get an ordinal, so 2 gives "2º Trimestre
        /// de {ano}". Any other number falls through to "Trimestre {n} de {ano}" and is not
        /// rejected.
        /// </summary>
        public static string PeriodoExtenso(int trimestre, int ano)
        {
            return trimestre switch
            {
                1 => $"1º Trimestre de {ano}",
                2 => $"2º Trimestre de {ano}",
                3 => $"3º Trimestre de {ano}",
                4 => $"4º Trimestre de {ano}",
                _ => $"Trimestre {trimestre} de {ano}"
            };
        }

        // ============================================================
        // Relatório da lição (resumo da lição mais recente)
        // ============================================================
        public static void GerarLicao(
            string caminho,
            string titulo,
            int numeroAula,
            string dataFormatada,
            string statusLabel,
            RankingResponse ranking,
            TesourariaResponse? tesouraria,
            UsuarioDto? usuario)
        {
            // A null global ranking is treated as empty, giving zero totals and an empty podium.
            // The list's order defines each class's position.
            var rank = ranking.RankingGlobal ?? new List<RankingItemDto>();
            // Maps class name to 1-based ranking position for BuildLicaoTable. The comparison is
            // exact and case-sensitive, and if a name repeats, the later index overwrites the
            // earlier one.
            var posMap = new Dictionary<string, int>();
            for (int i = 0; i < rank.Count; i++)
                posMap[rank[i].Classe] = i + 1;

            // Totals are summed from the ranking rows. For example, 40 enrolled and 30 present
            // give 10 absent and 75.0 percent. Absences are clamped to zero if presences exceed
            // enrollment, and the percentage is 0 when nobody is enrolled, which avoids a division
            // by zero.
            int matric = rank.Sum(r => r.Matriculados);
            int pres = rank.Sum(r => r.Presentes);
            int aus = Math.Max(0, matric - pres);
            double aprov = matric > 0 ? pres * 100.0 / matric : 0;

            // Treasury data is optional. Without it, visitors, offering, Bibles and magazines all
            // fall back to zero.
            var resumo = tesouraria?.ResumoGeral;
            int visit = resumo?.TotalVisitantes ?? 0;
            decimal oferta = resumo?.TotalOfertasReais ?? 0;
            int biblias = resumo?.TotalBiblias ?? 0;
            int revistas = resumo?.TotalRevistas ?? 0;

            // Header metrics repeat the lesson totals computed above. Aproveitamento is rounded to
            // a whole percentage here.
            var doc = new ReportDocument
            {
                DocTitle = "RELATÓRIO DA LIÇÃO",
                RunningTitle = "Relatório da Lição",
                Period = dataFormatada,
                Subtitle = "Escola Bíblica Dominical",
                ReportNumber = $"LIÇÃO {numeroAula}",
                HeaderMetrics =
                {
                    new ReportStat("Matriculados", matric.ToString(), Silver),
                    new ReportStat("Presentes", pres.ToString(), Green),
                    new ReportStat("Ausentes", aus.ToString(), Red),
                    new ReportStat("Aproveitamento", Pct0(aprov), Blue),
                    new ReportStat("Visitantes", visit.ToString(), Teal)
                }
            };

            // If the title already starts with "Lição" or "Licao" in any case, it is kept as is.
            // Otherwise it is prefixed; for example, "Amor" for lesson 3 becomes "Lição 3 — Amor".
            // A null title yields "Lição 3 — ".
            var raw = (titulo ?? "").Trim();
            var tituloCompleto = raw.StartsWith("Lição", StringComparison.OrdinalIgnoreCase)
                              || raw.StartsWith("Licao", StringComparison.OrdinalIgnoreCase)
                ? raw : $"Lição {numeroAula} — {raw}";
            // Removes both check-mark symbols from the status label and trims it, so the sentence
            // reads "Situação: X." with no icon.
            var situacao = (statusLabel ?? "").Replace("✓", "").Replace("✔", "").Trim();

            // 1. Identificação
            doc.Blocks.Add(new SectionBlock("1. Identificação", null, Blue));
            // The paragraph ends each piece with a period, which is why the title and status are
            // trimmed first.
            doc.Blocks.Add(new ParagraphBlock($"{tituloCompleto}. Realizada em {dataFormatada}. Situação: {situacao}."));

            // 2. Resumo geral
            doc.Blocks.Add(new SectionBlock("2. Resumo geral", "Totais consolidados da lição.", Teal));
            // The treasury figures appear here even when zero, so a lesson with no treasury data
            // shows R$ 0,00 and zero counts rather than an empty block.
            doc.Blocks.Add(new StatsBlock(new[]
            {
                new ReportStat("Oferta total", Money(oferta), Blue),
                new ReportStat("Visitantes", visit.ToString(), Silver),
                new ReportStat("Bíblias", biblias.ToString(), Silver),
                new ReportStat("Revistas", revistas.ToString(), Silver)
            }));

            // 3. Resumo por classe
            doc.Blocks.Add(new SectionBlock("3. Resumo por classe", "Presença, aproveitamento, ofertas e materiais de cada classe.", Blue));
            // The per-class table merges ranking and treasury rows; see BuildLicaoTable for how
            // its rows are chosen and ordered.
            doc.Blocks.Add(BuildLicaoTable(rank, posMap, tesouraria));

            // 4. Pódio
            var top3 = rank.Take(3).ToList();
            // The podium is the first three ranking entries in list order, not re-sorted here.
            // With an empty ranking, section 4 is left out entirely and the report ends at section
            // 3.
            if (top3.Count > 0)
            {
                doc.Blocks.Add(new SectionBlock("4. Pódio das classes", "Classes com melhor aproveitamento de presença na lição.", Gold));
                // Zebra striping is turned off for the podium table only; every other table keeps
                // the default.
                var pódio = new TableBlock { Zebra = false };
                pódio.Columns.Add(new ReportColumn("Posição", 1f, CellAlign.Center));
                pódio.Columns.Add(new ReportColumn("Classe", 3.2f, CellAlign.Left));
                pódio.Columns.Add(new ReportColumn("Aproveitamento", 1.6f, CellAlign.Right));
                // Labels and colors for ranks 1 to 3. Take(3) keeps k from ever going past index
                // 2.
                var posicoes = new[]
                {
                    ("1º lugar", Gold),
                    ("2º lugar", Silver),
                    ("3º lugar", Bronze)
                };
                // Each podium row colors the class's percentage with the standard thresholds,
                // independently of its medal color.
                for (int k = 0; k < top3.Count; k++)
                {
                    (string label, string color) = posicoes[k];
                    pódio.Rows.Add(new[]
                    {
                        new ReportCell(label, color, true),
                        new ReportCell(top3[k].Classe, null, true),
                        new ReportCell(Pct0(top3[k].AproveitamentoPercentual), MetricColor(top3[k].AproveitamentoPercentual), true)
                    });
                }
                doc.Blocks.Add(pódio);
            }

            // Rendering and writing to the given path are delegated entirely to the shared engine.
            PremiumReportPdf.Generate(caminho, doc, usuario);
        }

        /// <summary>
        /// Builds the ten-column per-class table for the lesson report. It joins ranking rows and
        /// treasury rows by exact class name; when a side is missing, its numeric cells show 0 and
        /// its treasury cells show "—".
        /// </summary>
        static TableBlock BuildLicaoTable(
            List<RankingItemDto> rank,
            Dictionary<string, int> posMap,
            TesourariaResponse? tes)
        {
            var t = new TableBlock();
            t.Columns.Add(new ReportColumn("#", .5f, CellAlign.Center));
            t.Columns.Add(new ReportColumn("Classe", 2.3f, CellAlign.Left));
            t.Columns.Add(new ReportColumn("Matr.", .85f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Pres.", .85f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Aus.", .8f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Aprov.", 1f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Oferta", 1.45f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Visit.", .8f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Bíbl.", .7f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Rev.", .7f, CellAlign.Right));

            // A null treasury response, or one with no per-class detail, switches the table to
            // ranking-only rows below.
            var tesDetalhes = tes?.DetalhamentoPorClasse ?? new List<TesourariaClasseDto>();

            // Each row carries the class name, its displayed position, and whichever of the two
            // sources has data for it.
            IEnumerable<(string Classe, int Pos, RankingItemDto? Rank, TesourariaClasseDto? Tes)> source;
            // When treasury detail exists, it drives the row list. Classes found in the ranking
            // sort by position, while unranked classes sort last (int.MaxValue) and show position
            // "–" because 0 is stored. OrderBy is stable, so unranked classes keep the treasury
            // list's order. Ranking classes absent from the treasury list get no row in this
            // branch.
            if (tesDetalhes.Count > 0)
            {
                source = tesDetalhes
                    .OrderBy(c => posMap.TryGetValue(c.ClasseNome, out var p) ? p : int.MaxValue)
                    .Select(dc => (dc.ClasseNome, posMap.TryGetValue(dc.ClasseNome, out var pp) ? pp : 0,
                                   rank.FirstOrDefault(x => x.Classe == dc.ClasseNome), dc));
            }
            else
            {
                // Without treasury detail, each ranking entry becomes a row, with position equal
                // to index + 1. This matches posMap unless names repeat.
                source = rank.Select((ri, i) => (ri.Classe, i + 1, (RankingItemDto?)ri, (TesourariaClasseDto?)null));
            }

            foreach (var (cl, pos, ri, ti) in source)
            {
                // A row with no ranking match shows zero enrollment, presence, absence and 0%,
                // which MetricColor paints red.
                int matric = ri?.Matriculados ?? 0;
                int pres = ri?.Presentes ?? 0;
                // Absences are clamped at zero, as with the header totals.
                int aus = ri != null ? Math.Max(0, ri.Matriculados - ri.Presentes) : 0;
                double aprov = ri?.AproveitamentoPercentual ?? 0;

                // Cell order must match the ten columns declared above. Treasury cells show "—"
                // rather than zero when no treasury row exists.
                t.Rows.Add(new[]
                {
                    new ReportCell(pos > 0 ? pos.ToString() : "–"),
                    new ReportCell(cl, null, true),
                    new ReportCell(matric.ToString()),
                    new ReportCell(pres.ToString()),
                    new ReportCell(aus.ToString()),
                    new ReportCell(Pct0(aprov), MetricColor(aprov), true),
                    new ReportCell(ti != null ? Money(ti.ValorOferta) : "—"),
                    new ReportCell(ti != null ? ti.QtdVisitantes.ToString() : "—"),
                    new ReportCell(ti != null ? ti.QtdBiblias.ToString() : "—"),
                    new ReportCell(ti != null ? ti.QtdRevistas.ToString() : "—")
                });
            }
            return t;
        }

        // ============================================================
        // Relatório do trimestre
        // ============================================================
        public static void GerarTrimestre(string caminho, TrimestreReportInput d, UsuarioDto? usuario)
        {
            // Header values come directly from the input; the period label and the
            // "T{trimestre}-{ano}" number identify the quarter.
            var doc = new ReportDocument
            {
                DocTitle = "RELATÓRIO TRIMESTRAL",
                RunningTitle = "Relatório Trimestral",
                Period = PeriodoExtenso(d.Trimestre, d.Ano),
                Subtitle = "Escola Bíblica Dominical",
                ReportNumber = $"T{d.Trimestre}-{d.Ano}",
                HeaderMetrics =
                {
                    new ReportStat("Matriculados", d.Matriculados.ToString(), Silver),
                    new ReportStat("Presentes", d.Presentes.ToString(), Green),
                    new ReportStat("Ausentes", d.Ausentes.ToString(), Red),
                    new ReportStat("Aproveitamento", Pct0(d.MediaPresenca), Blue),
                    new ReportStat("Visitantes", d.Visitantes.ToString(), Teal)
                }
            };

            // 1. Resumo
            doc.Blocks.Add(new SectionBlock("1. Resumo do trimestre", "Indicadores consolidados do período.", Blue));
            // The same MediaPresenca is shown here with one decimal, while the header shows it
            // rounded to a whole percentage.
            doc.Blocks.Add(new StatsBlock(new[]
            {
                new ReportStat("Lições realizadas", d.TotalLicoes.ToString(), Silver),
                new ReportStat("Média de presenças", d.MediaPresencasPorLicao.ToString(), Blue),
                new ReportStat("Aproveitamento médio", Pct1(d.MediaPresenca), Green),
                new ReportStat("Oferta total", Money(d.OfertaTotal), Blue)
            }));

            // 2. Evolução
            doc.Blocks.Add(new SectionBlock("2. Evolução da frequência", "Percentual de presença registrado em cada lição do trimestre.", Teal));
            // The section heading is always added. An empty evolution list produces an explanatory
            // EmptyBlock instead of an empty table.
            if (d.Evolucao.Count > 0)
            {
                var ev = new TableBlock();
                ev.Columns.Add(new ReportColumn("Lição", 4, CellAlign.Left));
                ev.Columns.Add(new ReportColumn("Aproveitamento", 1.4f, CellAlign.Right));
                // Rows keep the caller's order; nothing is sorted here.
                foreach (var (rot, pct) in d.Evolucao)
                    ev.Rows.Add(new[] { new ReportCell(rot), new ReportCell(Pct0(pct), MetricColor(pct), true) });
                doc.Blocks.Add(ev);
            }
            else
            {
                doc.Blocks.Add(new EmptyBlock("Sem lições com chamada registrada neste trimestre."));
            }

            // 3. Ranking
            doc.Blocks.Add(new SectionBlock("3. Ranking do trimestre", "Classes ordenadas pelo total de presenças acumuladas.", Blue));
            // Same pattern as evolution: the heading always appears, followed by either the table
            // or an empty-state message.
            if (d.Ranking.Count > 0)
            {
                var rk = new TableBlock();
                rk.Columns.Add(new ReportColumn("#", .6f, CellAlign.Center));
                rk.Columns.Add(new ReportColumn("Classe", 3, CellAlign.Left));
                rk.Columns.Add(new ReportColumn("Presenças", 1.1f, CellAlign.Right));
                rk.Columns.Add(new ReportColumn("Matríc.", 1, CellAlign.Right));
                rk.Columns.Add(new ReportColumn("Aproveit.", 1.1f, CellAlign.Right));
                // The tuple is deconstructed positionally, so the field order of Ranking must
                // match the columns #, Classe, Presenças, Matríc., Aproveit.
                foreach (var (p, cl, pr, mt, ap) in d.Ranking)
                    rk.Rows.Add(new[]
                    {
                        new ReportCell(p.ToString()), new ReportCell(cl, null, true), new ReportCell(pr.ToString()),
                        new ReportCell(mt.ToString()), new ReportCell(Pct0(ap), MetricColor(ap), true)
                    });
                doc.Blocks.Add(rk);
            }
            else
            {
                doc.Blocks.Add(new EmptyBlock("Sem ranking disponível para o trimestre."));
            }

            // 4. Destaques
            if (d.Destaques.Count > 0)
            {
                // Unlike sections 2 and 3, the highlights section, heading included, is left out
                // entirely when there are no rows.
                doc.Blocks.Add(new SectionBlock("4. Destaques de alunos", "Maior presença por classe no trimestre.", Teal));
                var ds = new TableBlock();
                ds.Columns.Add(new ReportColumn("Classe", 2.2f, CellAlign.Left));
                ds.Columns.Add(new ReportColumn("Aluno", 3, CellAlign.Left));
                ds.Columns.Add(new ReportColumn("Presenças", 1.2f, CellAlign.Right));
                ds.Columns.Add(new ReportColumn("Freq.", 1, CellAlign.Right));
                // Presences are shown as a fraction of roll calls; for example, 11 of 13 prints as
                // "11/13", next to the rounded percentage.
                foreach (var (cl, a, pr, ch, pct) in d.Destaques)
                    ds.Rows.Add(new[] { new ReportCell(cl), new ReportCell(a, null, true), new ReportCell($"{pr}/{ch}"), new ReportCell(Pct0(pct), MetricColor(pct), true) });
                doc.Blocks.Add(ds);
            }

            // Writes the finished quarterly document through the shared engine.
            PremiumReportPdf.Generate(caminho, doc, usuario);
        }

        // ============================================================
        // Blocos compartilhados quadro a quadro (relatórios analíticos e de engajamento)
        // ============================================================
        public static void GerarAnalitico(string caminho, string docTitle, string runningTitle, int ano, int trim, List<ReportBlock> blocks, UsuarioDto? usuario)
        {
            // Wraps precomputed blocks from the Blocks* methods in a document. The header carries
            // only titles, with no HeaderMetrics; for quarter 2, the number reads "ANL-T2-{ano}".
            var doc = new ReportDocument
            {
                DocTitle = docTitle,
                RunningTitle = runningTitle,
                Period = PeriodoExtenso(trim, ano),
                Subtitle = "Escola Bíblica Dominical · Relatório analítico",
                ReportNumber = $"ANL-T{trim}-{ano}",
                Blocks = blocks
            };
            // Rendering is the same as for the other reports; only the document content differs.
            PremiumReportPdf.Generate(caminho, doc, usuario);
        }

        /// <summary>
        /// Frequency report body: summary stats, a formula note, per-lesson evolution, per-class
        /// frequency, and the excessive-absence table.
        /// </summary>
        public static List<ReportBlock> BlocksFrequencia(AnalyticsFrequenciaDto? freq, List<AnalyticsAlunosFaltososDto> faltos)
        {
            var b = new List<ReportBlock>();
            // With no frequency data, the method returns a single EmptyBlock, and the absentee
            // table is skipped even if faltos has rows.
            if (freq == null) { b.Add(new EmptyBlock("Sem dados de frequência para este trimestre.")); return b; }

            // This stat has no color argument, so the default chosen by ReportStat applies.
            b.Add(new StatsBlock(new[]
            {
                new ReportStat("Lições analisadas", freq.Licoes.Count.ToString()),
                new ReportStat("Média geral", Pct1(freq.MediaGeral), Blue),
                new ReportStat("Presentes", freq.TotalPresencas.ToString(), Green),
                new ReportStat("Ausentes", freq.TotalAusencias.ToString(), Red)
            }));
            b.Add(new NoteBlock(
                "Frequência da lição = presentes ÷ matriculados × 100.\n" +
                "Média geral = média simples das porcentagens de todas as lições com chamada do trimestre.\n" +
                "Frequência por classe = total de presenças ÷ total de chamadas da classe × 100.",
                "Como é calculado", Blue));

            // Lessons are sorted by NumeroAula here because input order is not relied on.
            b.Add(new SectionBlock("Evolução por lição", "Percentual de presença em cada lição concluída.", Teal));
            if (freq.Licoes.Count > 0)
            {
                var t = new TableBlock();
                t.Columns.Add(new ReportColumn("Lição", 4, CellAlign.Left));
                t.Columns.Add(new ReportColumn("Aproveitamento", 1.4f, CellAlign.Right));
                foreach (var l in freq.Licoes.OrderBy(l => l.NumeroAula))
                {
                    // A blank title gives "Lição 5"; otherwise the label is short, like "L5 -
                    // {Titulo}".
                    var rotulo = string.IsNullOrWhiteSpace(l.Titulo) ? $"Lição {l.NumeroAula}" : $"L{l.NumeroAula} - {l.Titulo}";
                    t.Rows.Add(new[] { new ReportCell(rotulo), new ReportCell(Pct0(l.Percentual), MetricColor(l.Percentual), true) });
                }
                b.Add(t);
            }
            else
            {
                b.Add(new EmptyBlock("Sem lições registradas."));
            }

            // The subtitle spells out the MetricColor thresholds used in the Média column.
            b.Add(new SectionBlock("Frequência por classe", "Verde ≥75%, âmbar ≥50% e vermelho <50%.", Blue));
            var cl = new TableBlock();
            cl.Columns.Add(new ReportColumn("Classe", 3, CellAlign.Left));
            cl.Columns.Add(new ReportColumn("Média", 1.1f, CellAlign.Right));
            cl.Columns.Add(new ReportColumn("Presentes", 1.1f, CellAlign.Right));
            cl.Columns.Add(new ReportColumn("Registros", 1.1f, CellAlign.Right));
            // Classes are listed from highest to lowest average. Classes with equal averages keep
            // their input order because the sort is stable.
            foreach (var c in freq.PorClasse.OrderByDescending(c => c.MediaPercentual))
                cl.Rows.Add(new[]
                {
                    new ReportCell(c.ClasseNome, null, true),
                    new ReportCell(Pct0(c.MediaPercentual), MetricColor(c.MediaPercentual), true),
                    new ReportCell(c.TotalPresentes.ToString()), new ReportCell(c.TotalRegistros.ToString())
                });
            b.Add(cl);

            // The absentee table is always added; BuildFaltososTable supplies a placeholder row
            // when nobody qualifies.
            b.Add(new SectionBlock("Alunos com excesso de faltas", "Alunos com 50% ou mais de faltas no trimestre.", Red));
            b.Add(BuildFaltososTable(faltos));

            return b;
        }

        /// <summary>
        /// Class and student report body: totals, a formula note, a per-class distribution table,
        /// and the absentee table.
        /// </summary>
        public static List<ReportBlock> BlocksAlunosClasse(List<AnalyticsClasseStatsDto> classes, List<AnalyticsAlunosFaltososDto> faltos)
        {
            var b = new List<ReportBlock>();
            // Averages only the classes that have a frequency, so missing values are skipped
            // rather than counted as zero. For example, 80, null and 60 give 70. DefaultIfEmpty(0)
            // makes an empty or all-null list yield 0 instead of making Average throw.
            double mediaGeral = classes.Where(c => c.FrequenciaMedia.HasValue).Select(c => c.FrequenciaMedia!.Value).DefaultIfEmpty(0).Average();
            b.Add(new StatsBlock(new[]
            {
                new ReportStat("Total de alunos", classes.Sum(c => c.TotalAlunos).ToString(), Blue),
                new ReportStat("Classes ativas", classes.Count.ToString()),
                new ReportStat("Média frequência", Pct1(mediaGeral), Green)
            }));
            b.Add(new NoteBlock(
                "Total de alunos = matriculados (não excluídos) somados por classe.\n" +
                "Frequência da classe = presenças ÷ chamadas × 100 no trimestre.\n" +
                "Excesso de faltas = aluno que faltou em 50% ou mais das chamadas.",
                "Como é calculado", Blue));

            // Rows are ordered by student count, largest class first.
            b.Add(new SectionBlock("Distribuição por classe", "Matrículas, frequência média e tendência.", Teal));
            var t = new TableBlock();
            t.Columns.Add(new ReportColumn("Classe", 2.8f, CellAlign.Left));
            t.Columns.Add(new ReportColumn("Faixa", 1.6f, CellAlign.Left));
            t.Columns.Add(new ReportColumn("Alunos", 1, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Freq.", 1, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Tendência", 1.5f, CellAlign.Left));
            // The frequency cell shows the DTO's own display text. It is colored only when a
            // numeric value exists, so classes without one render uncolored.
            foreach (var c in classes.OrderByDescending(c => c.TotalAlunos))
                t.Rows.Add(new[]
                {
                    new ReportCell(c.ClasseNome, null, true),
                    new ReportCell(string.IsNullOrWhiteSpace(c.FaixaEtaria) ? "—" : c.FaixaEtaria),
                    new ReportCell(c.TotalAlunos.ToString()),
                    new ReportCell(c.FrequenciaDisplay, c.FrequenciaMedia.HasValue ? MetricColor(c.FrequenciaMedia.Value) : null, true),
                    new ReportCell(Tendencia(c.Tendencia))
                });
            b.Add(t);

            b.Add(new SectionBlock("Alunos com excesso de faltas", "Organizados por classe.", Red));
            b.Add(BuildFaltososTable(faltos));
            return b;
        }

        /// <summary>
        /// Teacher report body: totals, a formula note and a per-teacher table.
        /// </summary>
        public static List<ReportBlock> BlocksProfessores(List<AnalyticsProfessorDto> profs)
        {
            var b = new List<ReportBlock>();
            // Same averaging rule as the class report: teachers with no frequency are left out,
            // and an empty set yields 0.
            double freqMedia = profs.Where(p => p.MediaFrequencia.HasValue).Select(p => p.MediaFrequencia!.Value).DefaultIfEmpty(0).Average();
            b.Add(new StatsBlock(new[]
            {
                new ReportStat("Professores", profs.Count.ToString()),
                new ReportStat("Alunos sob gestão", profs.Sum(p => p.TotalAlunosSobGestao).ToString(), Blue),
                new ReportStat("Média frequência", Pct1(freqMedia), Green)
            }));
            b.Add(new NoteBlock(
                "Frequência do professor = média de presença das classes que ele leciona no trimestre.\n" +
                "Alunos sob gestão = soma dos matriculados nas classes do professor.\n" +
                "Chamadas = lições com relatório enviado ÷ total de lições esperadas.",
                "Como é calculado", Blue));

            b.Add(new SectionBlock("Detalhes por professor", "Turmas, alunos, frequência e chamadas.", Teal));
            var t = new TableBlock();
            t.Columns.Add(new ReportColumn("Professor", 2.4f, CellAlign.Left));
            t.Columns.Add(new ReportColumn("Turmas", 2.6f, CellAlign.Left));
            t.Columns.Add(new ReportColumn("Alunos", .9f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Freq.", .9f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Chamadas", 1.2f, CellAlign.Right));
            // Teachers without a frequency sort as if it were 0, so they land with the lowest
            // rows. Their Freq. cell is uncolored.
            foreach (var p in profs.OrderByDescending(p => p.MediaFrequencia ?? 0))
                t.Rows.Add(new[]
                {
                    new ReportCell(p.Nome, null, true), new ReportCell(p.NomeClasses),
                    new ReportCell(p.TotalAlunosSobGestao.ToString()),
                    new ReportCell(p.FreqDisplay, p.MediaFrequencia.HasValue ? MetricColor(p.MediaFrequencia.Value) : null, true),
                    new ReportCell($"{p.ChamadasEnviadas}/{p.TotalEsperado}")
                });
            b.Add(t);
            return b;
        }

        /// <summary>
        /// Performance report body. It ranks classes by average frequency and lists those below the
        /// overall mean.
        /// </summary>
        public static List<ReportBlock> BlocksDesempenho(AnalyticsFrequenciaDto? freq)
        {
            var b = new List<ReportBlock>();
            var lista = freq?.PorClasse ?? new List<FrequenciaPorClasseDto>();
            // With no per-class data, the method returns only an EmptyBlock; this also keeps the
            // Average below from running on an empty sequence.
            if (lista.Count == 0) { b.Add(new EmptyBlock("Sem dados de desempenho para este trimestre.")); return b; }

            // The mean is taken over class averages, without weighting by size. For example, 90,
            // 70 and 50 give 70, with two classes "acima" (≥70) and one "abaixo".
            var media = lista.Average(c => c.MediaPercentual);
            b.Add(new StatsBlock(new[]
            {
                new ReportStat("Média geral", Pct1(media), Blue),
                new ReportStat("Acima da média", lista.Count(c => c.MediaPercentual >= media).ToString(), Green),
                new ReportStat("Abaixo da média", lista.Count(c => c.MediaPercentual < media).ToString(), Red)
            }));
            b.Add(new NoteBlock(
                "Frequência da classe = total de presenças ÷ total de chamadas × 100.\n" +
                "Média geral = média das frequências das classes.\n" +
                "Acima / abaixo da média = classes com frequência maior-ou-igual / menor que essa média.",
                "Como é calculado", Blue));

            b.Add(new SectionBlock("Ranking de frequência", "Classes ordenadas por presença média no trimestre.", Blue));
            var t = new TableBlock();
            t.Columns.Add(new ReportColumn("#", .6f, CellAlign.Center));
            t.Columns.Add(new ReportColumn("Classe", 3, CellAlign.Left));
            t.Columns.Add(new ReportColumn("Presenças", 1.1f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Registros", 1.1f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Média", 1.1f, CellAlign.Right));
            // The position counter increments after each use, so rows are numbered 1, 2, 3… and
            // tied averages still get distinct numbers.
            int pos = 1;
            foreach (var c in lista.OrderByDescending(c => c.MediaPercentual))
                t.Rows.Add(new[]
                {
                    new ReportCell((pos++).ToString()), new ReportCell(c.ClasseNome, null, true),
                    new ReportCell(c.TotalPresentes.ToString()), new ReportCell(c.TotalRegistros.ToString()),
                    new ReportCell(Pct0(c.MediaPercentual), MetricColor(c.MediaPercentual), true)
                });
            b.Add(t);

            // Below-average classes are listed worst first, using the same strict < test as the
            // "Abaixo da média" count.
            var abaixo = lista.Where(c => c.MediaPercentual < media).OrderBy(c => c.MediaPercentual).ToList();
            if (abaixo.Count > 0)
            {
                b.Add(new SectionBlock("Classes abaixo da média", "Priorize acompanhamento pastoral e revisão da dinâmica.", Amber));
                b.Add(new BulletsBlock(abaixo.Select(c => $"{c.ClasseNome} — {Pct1(c.MediaPercentual)} de frequência"), Amber));
            }
            return b;
        }

        /// <summary>
        /// Dropout-risk report body. It counts students by risk level and lists each at-risk
        /// student by class.
        /// </summary>
        public static List<ReportBlock> BlocksRiscoEvasao(List<AnalyticsRiscoEvasaoDto> classes)
        {
            var b = new List<ReportBlock>();
            // Flattens every student with their class name so totals cover all classes at once.
            var todos = classes.SelectMany(c => c.Alunos.Select(a => (Classe: c.ClasseNome, Aluno: a))).ToList();
            // Level matching ignores case. "Monitorados" counts every listed student, including
            // any whose level is neither ALTO nor MEDIO.
            int alto = todos.Count(x => string.Equals(x.Aluno.NivelRisco, "ALTO", StringComparison.OrdinalIgnoreCase));
            int medio = todos.Count(x => string.Equals(x.Aluno.NivelRisco, "MEDIO", StringComparison.OrdinalIgnoreCase));
            b.Add(new StatsBlock(new[]
            {
                new ReportStat("Risco alto", alto.ToString(), Red),
                new ReportStat("Risco médio", medio.ToString(), Amber),
                new ReportStat("Monitorados", todos.Count.ToString())
            }));
            b.Add(new NoteBlock(
                "Faltas consecutivas = número de últimas lições seguidas em que o aluno faltou.\n" +
                "Risco ALTO = 3 ou mais faltas consecutivas.\n" +
                "Risco MÉDIO = exatamente 2 faltas consecutivas.",
                "Como é calculado", Red));

            b.Add(new SectionBlock("Alunos em risco de evasão", "Faltas consecutivas indicam tendência de abandono.", Red));
            // With no students, the section heading is followed by an empty-state message and the
            // method returns early.
            if (todos.Count == 0)
            {
                b.Add(new EmptyBlock("Nenhum aluno em risco de evasão neste trimestre."));
                return b;
            }

            var t = new TableBlock();
            t.Columns.Add(new ReportColumn("Classe", 2.2f, CellAlign.Left));
            t.Columns.Add(new ReportColumn("Aluno", 2.8f, CellAlign.Left));
            t.Columns.Add(new ReportColumn("Faltas seg.", 1.2f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Freq.", 1, CellAlign.Right));
            t.Columns.Add(new ReportColumn("Nível", 1.1f, CellAlign.Center));
            // Classes keep their input order. Within a class, ALTO students come first (true sorts
            // above false when descending), then those with the most consecutive absences.
            foreach (var c in classes.Where(c => c.Alunos.Count > 0))
                foreach (var a in c.Alunos.OrderByDescending(a => string.Equals(a.NivelRisco, "ALTO", StringComparison.OrdinalIgnoreCase)).ThenByDescending(a => a.FaltasConsecutivas))
                {
                    bool isAlto = string.Equals(a.NivelRisco, "ALTO", StringComparison.OrdinalIgnoreCase);
                    t.Rows.Add(new[]
                    {
                        new ReportCell(c.ClasseNome),
                        new ReportCell(a.Nome, null, true),
                        new ReportCell(a.FaltasConsecutivas.ToString()),
                        new ReportCell(Pct0(a.PctFrequencia)),
                        new ReportCell(isAlto ? "ALTO" : "MÉDIO", isAlto ? Red : Amber, true)
                    });
                }
            b.Add(t);
            return b;
        }

        /// <summary>
        /// Engagement report body: score distribution stats, a formula note, and one ranked table
        /// per class.
        /// </summary>
        public static List<ReportBlock> BlocksEngajamento(List<AnalyticsEngagementDto> classes)
        {
            var b = new List<ReportBlock>();
            var todos = classes.SelectMany(c => c.Alunos.Select(a => (Classe: c.ClasseNome, Aluno: a))).ToList();
            // Returning here when empty also keeps Average from running on an empty sequence.
            if (todos.Count == 0)
            {
                b.Add(new EmptyBlock("Sem dados de engajamento para este trimestre."));
                return b;
            }

            // The three buckets split every score: ≥80, from 50 up to but not including 80, and
            // <50. A score of 79.6 counts in the middle bucket even though it prints as "80" and
            // MetricColor makes it green.
            b.Add(new StatsBlock(new[]
            {
                new ReportStat("Score médio", todos.Average(a => a.Aluno.Score).ToString("F1", PtBr), Blue),
                new ReportStat("Score ≥ 80", todos.Count(a => a.Aluno.Score >= 80).ToString(), Green),
                new ReportStat("Entre 50 e 79", todos.Count(a => a.Aluno.Score >= 50 && a.Aluno.Score < 80).ToString(), Amber),
                new ReportStat("Abaixo de 50", todos.Count(a => a.Aluno.Score < 50).ToString(), Red)
            }));
            b.Add(new NoteBlock(
                "Score (0-100) = Frequência × 70% + Constância × 30%.\n" +
                "Frequência = presenças ÷ chamadas × 100.\n" +
                "Constância = regularidade da presença ao longo do trimestre.",
                "Como é calculado", Blue));

            b.Add(new SectionBlock("Ranking por classe", "Alunos ordenados por score de engajamento.", Blue));
            // Each class with students gets its own subheading and table. Classes with no students
            // are skipped.
            foreach (var c in classes.Where(c => c.Alunos.Count > 0))
            {
                b.Add(new SectionBlock(c.ClasseNome, null, Teal));
                var t = new TableBlock();
                t.Columns.Add(new ReportColumn("#", .6f, CellAlign.Center));
                t.Columns.Add(new ReportColumn("Aluno", 3, CellAlign.Left));
                t.Columns.Add(new ReportColumn("Freq.", 1, CellAlign.Right));
                t.Columns.Add(new ReportColumn("Constância", 1.3f, CellAlign.Right));
                t.Columns.Add(new ReportColumn("Score", 1, CellAlign.Right));
                // Numbering restarts at 1 for each class, following descending score; tied scores
                // keep input order.
                int i = 1;
                foreach (var a in c.Alunos.OrderByDescending(a => a.Score))
                    t.Rows.Add(new[]
                    {
                        new ReportCell((i++).ToString()), new ReportCell(a.Nome, null, true),
                        new ReportCell(Pct0(a.Frequencia)), new ReportCell(Pct0(a.Constancia)),
                        new ReportCell(a.Score.ToString("F0", PtBr), MetricColor(a.Score), true)
                    });
                b.Add(t);
            }
            return b;
        }

        /// <summary>
        /// General summary body. It combines up to three optional sources, and each section appears
        /// only when its source is present.
        /// </summary>
        public static List<ReportBlock> BlocksResumoGeral(AnalyticsResumoDto? r, AnalyticsSaudeDto? s, AnalyticsFrequenciaDto? freq)
        {
            var b = new List<ReportBlock>();
            // Summary stats and the formula note appear only when the summary DTO is given.
            if (r != null)
            {
                b.Add(new SectionBlock("Estatísticas gerais", "Totais cadastrados e ativos no trimestre.", "#111827"));
                b.Add(new StatsBlock(new[]
                {
                    new ReportStat("Alunos", r.TotalAlunos.ToString(), Blue),
                    new ReportStat("Classes", r.TotalClasses.ToString()),
                    new ReportStat("Professores", r.TotalProfessores.ToString()),
                    new ReportStat("Lições", r.TotalLicoesTrimestre.ToString()),
                    new ReportStat("Freq. média", Pct1(r.MediaFrequencia), Green),
                    new ReportStat("Ofertas", Money(r.TotalOfertas), Blue),
                    new ReportStat("Acima média", r.ClassesAcimaMedia.ToString(), Green),
                    new ReportStat("Abaixo média", r.ClassesAbaixoMedia.ToString(), Red)
                }));
                b.Add(new NoteBlock(
                    "Freq. média = média simples das porcentagens das lições do trimestre.\n" +
                    "Saúde da EBD (0-100) = Frequência × 50% + Retenção × 30% + Momentum × 20%.\n" +
                    "Retenção = % dos matriculados que compareceram ao menos 1 vez no trimestre.",
                    "Como é calculado", Blue));
            }

            // The trend table needs both frequency data and at least one lesson, so there is no
            // empty-state message for it here.
            if (freq != null && freq.Licoes.Count > 0)
            {
                b.Add(new SectionBlock("Tendência de frequência", "Evolução do percentual de presença ao longo das lições.", Teal));
                var t = new TableBlock();
                t.Columns.Add(new ReportColumn("Lição", 4, CellAlign.Left));
                t.Columns.Add(new ReportColumn("Aproveitamento", 1.4f, CellAlign.Right));
                foreach (var l in freq.Licoes.OrderBy(l => l.NumeroAula))
                {
                    // Same label rule as the frequency report: "Lição N" when untitled, "LN -
                    // Título" otherwise.
                    var rotulo = string.IsNullOrWhiteSpace(l.Titulo) ? $"Lição {l.NumeroAula}" : $"L{l.NumeroAula} - {l.Titulo}";
                    t.Rows.Add(new[] { new ReportCell(rotulo), new ReportCell(Pct0(l.Percentual), MetricColor(l.Percentual), true) });
                }
                b.Add(t);
            }

            // Score and level share one color from MetricColor, while retention and growth use
            // fixed colors regardless of value.
            if (s != null)
            {
                b.Add(new SectionBlock("Saúde da EBD", "Score 0-100 baseado em frequência, retenção e crescimento.", Blue));
                b.Add(new StatsBlock(new[]
                {
                    new ReportStat("Score geral", s.Score.ToString("F0", PtBr), MetricColor(s.Score)),
                    new ReportStat("Nível", string.IsNullOrWhiteSpace(s.Nivel) ? "—" : s.Nivel, MetricColor(s.Score)),
                    new ReportStat("Frequência geral", Pct0(s.FreqGeral), MetricColor(s.FreqGeral)),
                    new ReportStat("Retenção", Pct0(s.Retencao), Blue),
                    new ReportStat("Crescimento", Pct0(s.CrescimentoScore), Teal)
                }));

                b.Add(new SectionBlock("Ações sugeridas", "Recomendações baseadas nos dados do trimestre.", Amber));
                // A non-empty action list becomes amber bullets; an empty one gets a message so
                // the heading never stands alone.
                if (s.AcoesSugeridas.Count > 0)
                    b.Add(new BulletsBlock(s.AcoesSugeridas, Amber));
                else
                    b.Add(new EmptyBlock("Nenhuma ação sugerida no momento."));
            }

            // If none of the three sources contributed anything, the report still gets one block
            // explaining that there is no data.
            if (b.Count == 0)
                b.Add(new EmptyBlock("Sem dados consolidados para este trimestre."));

            return b;
        }

        // ============================================================
        // Tabela compartilhada de faltosos
        // ============================================================
        static TableBlock BuildFaltososTable(List<AnalyticsAlunosFaltososDto> faltos)
        {
            // Shared four-column table of students with many absences, used by both the frequency
            // report and the class report.
            var t = new TableBlock();
            t.Columns.Add(new ReportColumn("Classe", 2.2f, CellAlign.Left));
            t.Columns.Add(new ReportColumn("Aluno", 3, CellAlign.Left));
            t.Columns.Add(new ReportColumn("Faltas", 1.4f, CellAlign.Right));
            t.Columns.Add(new ReportColumn("% Faltas", 1.1f, CellAlign.Right));
            // Classes keep their input order and empty ones are skipped. Within each class,
            // students run from the highest absence percentage down.
            foreach (var c in faltos.Where(c => c.Alunos.Count > 0))
                foreach (var a in c.Alunos.OrderByDescending(a => a.PctFaltas))
                    t.Rows.Add(new[]
                    {
                        new ReportCell(c.ClasseNome),
                        new ReportCell(a.Nome, null, true),
                        new ReportCell($"{a.TotalFaltas}/{a.TotalChamadas}"),
                        new ReportCell(Pct0(a.PctFaltas), a.PctFaltas >= 70 ? Red : Amber, true)
                    });
            // When no class has students, one placeholder row with four cells matches the four
            // columns, so the table is never printed empty.
            if (t.Rows.Count == 0)
                t.Rows.Add(new[] { new ReportCell("—"), new ReportCell("Nenhum aluno com excesso de faltas."), new ReportCell("—"), new ReportCell("—") });
            return t;
        }
    }
}
