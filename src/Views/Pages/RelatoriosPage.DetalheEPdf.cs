/*
 * Fills the report page's detail panel for the selected lesson and produces its PDFs. Selecting a
 * lesson runs CarregarDetalhe, which fetches ranking and treasury data together and fills the
 * KPIs, donut, podium and class cards. It also stores both results in _detRanking and
 * _detTesouraria, which BtnPdf_Click later reads. The close and reopen buttons post a new report
 * status and then reload the page through LoadAsync. The trimester and analytics PDF handlers
 * first ask for a file path, then gather data, render on a background task and open the saved file
 * with the shell.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using EBD_Ixvito.ViewModels;
using Microsoft.Win32;

namespace EBD_Ixvito.Views.Pages
{
    public partial class RelatoriosPage : Page, IRefreshable
    {
        // =======================================================
        // Seleciona lição → carrega resumo direto
        // =======================================================

        #region Resumo (ao selecionar lição)

        private async Task CarregarDetalhe(LicaoStatusVM vm)
        {
            // Resets the panel before any await so leftovers from the previously selected lesson
            // disappear while the new data loads; the spinner shown here is hidden again in the
            // finally block on every path.
            TbDetailEmpty.Visibility = Visibility.Collapsed;
            ScrollDetail.Visibility = Visibility.Visible;
            LoadDetail.Visibility = Visibility.Visible;
            DetailClassesPanel.Children.Clear();
            DetailPodioHost.Content = null;
            DetAvisoCard.Visibility = Visibility.Collapsed;

            TbDetailNum.Text = $"Lição {vm.NumeroAula}";
            TbDetailTitulo.Text = vm.Titulo;
            TbDetailData.Text = vm.DataFormatada;
            TbDetailStatus.Text = vm.StatusLabel;
            // Chip color follows the raw status code; both spellings of the concluded status, with
            // and without the accent, map to green, and any unknown status falls back to grey.
            ChipDetail.Background = new SolidColorBrush(vm.Status switch
            {
                "FECHADO" => Color.FromRgb(0x15, 0x65, 0xC0),
                "CONCLUIDA" or "CONCLUÍDA" => Color.FromRgb(0x2E, 0x7D, 0x32),
                "INICIADA" => Color.FromRgb(0xE6, 0x51, 0x00),
                _ => Color.FromRgb(0x9E, 0x9E, 0x9E)
            });

            // A missing session user yields an empty profile, which counts as non-admin, so both
            // status buttons stay hidden.
            var perfil = SessionService.Instance.Usuario?.Perfil ?? "";
            bool isAdmin = perfil is "ADMIN" or "SECRETARIO";
            PanelAcoes.Visibility = Visibility.Visible;
            // Close and reopen are mutually exclusive: an admin sees close on any lesson not yet
            // closed and reopen only on a closed one.
            BtnFechar.Visibility = isAdmin && vm.Status != "FECHADO"
                ? Visibility.Visible : Visibility.Collapsed;
            BtnReabrir.Visibility = isAdmin && vm.Status == "FECHADO"
                ? Visibility.Visible : Visibility.Collapsed;
            // Baixar PDF só fica disponível depois que o resumo carregar com
            // os dados do ranking (sem eles o relatório fica vazio).
            BtnPdf.IsEnabled = false;

            try
            {
                // Roda os 2 endpoints em paralelo.
                var rankTask = ApiService.Instance.ObterRanking(vm.Id)
                    .ContinueWith(t => t.IsFaulted ? null : t.Result);
                // Each continuation turns a faulted request into a null result, so one failing
                // endpoint does not keep the other from filling its part of the panel; the code
                // below treats a null ranking or treasury as empty.
                var tesTask = ApiService.Instance.ObterTesouraria(vm.Id)
                    .ContinueWith(t => t.IsFaulted ? null : t.Result);
                await Task.WhenAll(rankTask, tesTask);
                // The selected lesson may have changed while the requests were in flight; a stale
                // load stops here so its cards are not added to the newer lesson's.
                if (_selecionada != vm) return;

                // These are cached in _detRanking and _detTesouraria below, so they always hold
                // the data of the last lesson whose summary loaded.
                var ranking = rankTask.Result;
                var tes = tesTask.Result;

                // Cache for PDF generation (BtnPdf_Click)
                _detRanking = ranking;
                _detTesouraria = tes;
                // PDF export needs the ranking, so when the ranking call failed the button stays
                // disabled even if treasury data arrived.
                BtnPdf.IsEnabled = ranking != null;

                // Totals add up every class row. Example: rows with 20 of 25 and 22 of 25 present
                // give 42 present of 50 enrolled, 8 absent and 84.0 percent; with no rows pct is 0
                // instead of a division by zero.
                var rows = ranking?.RankingGlobal ?? new List<RankingItemDto>();
                var presentes = rows.Sum(r => r.Presentes);
                var matricula = rows.Sum(r => r.Matriculados);
                // Clamped so that more present than enrolled never shows a negative absence count.
                var ausentes = Math.Max(0, matricula - presentes);
                var pct = matricula > 0 ? (presentes * 100.0 / matricula) : 0.0;
                // Visitors come from the treasury summary, not the ranking, so this is zero
                // whenever the treasury call failed.
                var visitantes = tes?.ResumoGeral?.TotalVisitantes ?? 0;

                // KPIs
                TbDetMat.Text = matricula.ToString();
                TbDetPre.Text = presentes.ToString();
                TbDetAus.Text = ausentes.ToString();
                TbDetVis.Text = visitantes.ToString();

                // Donut
                SetArc(ArcDet, TbDetPct, pct, 48, 48, 40);

                // Oferta + financeiro
                var tg = tes?.ResumoGeral;
                // N2 formats two decimals with the current culture's separators; a missing
                // treasury summary shows zero here and in the counters below.
                TbOferta.Text = $"R$ {tg?.TotalOfertasReais ?? 0:N2}";
                TbVist.Text = (tg?.TotalVisitantes ?? 0).ToString();
                TbBib.Text = (tg?.TotalBiblias ?? 0).ToString();
                TbRev.Text = (tg?.TotalRevistas ?? 0).ToString();

                // Pódio — top 3
                var top3 = rows.OrderByDescending(r => r.AproveitamentoPercentual)
                    .ThenByDescending(r => r.Presentes).Take(3)
                    .Select(r => (r.Classe, $"{r.Presentes} pres.", r.AproveitamentoPercentual))
                    .ToList();
                // Top three by percentage, with ties broken by more students present; fewer than
                // three rows give a shorter list, and a missing ranking gives BuildPodium an empty
                // one.
                DetailPodioHost.Content = BuildPodium(top3);

                // Classes
                var classes = tes?.DetalhamentoPorClasse ?? new List<TesourariaClasseDto>();
                // Position is the row's index in RankingGlobal plus one, so it follows the order
                // the server returned, not the podium sort. Class names must be unique here: a
                // repeated name makes ToDictionary throw, which reaches the catch and shows an
                // error dialog.
                var posMap = rows.Select((r, i) => new { r.Classe, Pos = i + 1 })
                                 .ToDictionary(x => x.Classe, x => x.Pos);
                // Treasury classes are listed in ranking order; a class missing from the ranking
                // sorts after all ranked ones through int.MaxValue.
                var ordered = classes.Count > 0
                    ? classes.OrderBy(c => posMap.TryGetValue(c.ClasseNome, out var p) ? p : int.MaxValue)
                    : Enumerable.Empty<TesourariaClasseDto>();

                // Treasury detail drives the cards when present because it carries teacher and
                // offering data; otherwise cards come straight from ranking rows, showing age
                // group and no financial fields.
                if (classes.Count > 0)
                {
                    foreach (var c in ordered)
                    {
                        // A class with treasury data but no ranking row gets position 0 and zero
                        // presence, absence and percentage.
                        var r = rows.FirstOrDefault(x => x.Classe == c.ClasseNome);
                        var pos = posMap.TryGetValue(c.ClasseNome, out var p) ? p : 0;
                        var pres = r?.Presentes ?? 0;
                        var aus = r != null ? Math.Max(0, r.Matriculados - r.Presentes) : 0;
                        var aprov = r?.AproveitamentoPercentual ?? 0;
                        var card = BuildClasseReportCard(pos, c.ClasseNome, c.ProfessorNome, null,
                            pres, aus, aprov,
                            $"R$ {c.ValorOferta:N2}", c.QtdVisitantes, c.QtdBiblias, c.QtdRevistas);
                        DetailClassesPanel.Children.Add(card);
                        AnimateIn(card);
                    }
                }
                else
                {
                    // Here the position is simply the row index plus one, the same numbering
                    // posMap uses.
                    foreach (var (r, pos) in rows.Select((r, i) => (r, Pos: i + 1)))
                    {
                        var card = BuildClasseReportCard(pos, r.Classe, null, r.FaixaEtaria,
                            r.Presentes, Math.Max(0, r.Matriculados - r.Presentes),
                            r.AproveitamentoPercentual);
                        DetailClassesPanel.Children.Add(card);
                        AnimateIn(card);
                    }
                }

                // This is fire-and-forget, so the summary finishes without waiting for it.
                // CarregarAvisoClassesSemChamadaAsync swallows its own errors, so nothing surfaces
                // from this call.
                if (vm.Status != "FECHADO")
                    _ = CarregarAvisoClassesSemChamadaAsync(vm.Id);
                else
                    DetAvisoCard.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
            finally { LoadDetail.Visibility = Visibility.Collapsed; }
        }

        #endregion

        // =======================================================
        // Fechar e Reabrir
        // =======================================================

        #region Fechar / Reabrir

        private async void BtnFechar_Click(object sender, RoutedEventArgs e)
        {
            // Acts on _selecionada at click time; nothing happens when no lesson is selected or
            // the user cancels the confirmation.
            if (_selecionada == null) return;
            if (!EbdDialog.Confirm("Fechar este relatório? Depois a chamada não poderá ser reaberta enquanto ele estiver fechado.", "Fechar relatório", "Fechar", "Cancelar")) return;
            try
            {
                // Closing posts a general report with status FECHADO for the lesson, and LoadAsync
                // then reloads so the list and buttons show the new state; an API error shows a
                // dialog and skips the reload.
                await ApiService.Instance.CriarRelatorioGeral(new RelatorioGeralRequest { LicaoId = _selecionada.Id, Status = "FECHADO" });
                EbdDialog.ShowSuccess("Relatório fechado com sucesso.", "Sucesso");
                await LoadAsync();
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
        }

        private async void BtnReabrir_Click(object sender, RoutedEventArgs e)
        {
            if (_selecionada == null) return;
            if (!EbdDialog.Confirm("Reabrir este relatório para edição?", "Reabrir relatório", "Reabrir", "Cancelar")) return;
            try
            {
                // Same request as closing, but with status ABERTO.
                await ApiService.Instance.CriarRelatorioGeral(new RelatorioGeralRequest { LicaoId = _selecionada.Id, Status = "ABERTO" });
                EbdDialog.ShowSuccess("Relatório reaberto com sucesso.", "Sucesso");
                await LoadAsync();
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
        }

        #endregion

        // =======================================================
        // PDF — Relatório da Lição selecionada
        // =======================================================

        #region PDF da Lição

        private async void BtnPdf_Click(object sender, RoutedEventArgs e)
        {
            // _detRanking is non-null only after a summary loaded with ranking data, which matches
            // the disabled state of the button.
            if (_selecionada == null || _detRanking == null) return;

            var dlg = new SaveFileDialog
            {
                FileName = $"Relatorio_Licao_{_selecionada.NumeroAula}.pdf",
                Filter = "PDF (*.pdf)|*.pdf"
            };
            if (dlg.ShowDialog() != true) return;

            // Values are copied to locals before the first await so the background render uses
            // this lesson even if the selection or the cached fields change while it runs.
            var titulo = _selecionada.Titulo;
            var num = _selecionada.NumeroAula;
            var data = _selecionada.DataFormatada;
            var status = _selecionada.StatusLabel;
            var ranking = _detRanking;
            var tes = _detTesouraria;
            var usuario = SessionService.Instance.Usuario;
            var path = dlg.FileName;

            ShowLoading("Gerando PDF da lição...", "Montando o relatório, aguarde.");
            try
            {
                // Rendering runs on a thread-pool thread to keep the UI responsive; its exceptions
                // resurface at this await and land in the catch.
                await Task.Run(() => RelatorioPdfService.GerarLicao(path, titulo, num, data, status, ranking, tes, usuario));
                // The loading overlay is hidden both before the success dialog and in the catch,
                // so it is removed on success and on failure.
                HideLoading();
                EbdDialog.ShowSuccess("PDF gerado com sucesso.", "Sucesso");
                // UseShellExecute opens the saved file with the system's default handler for PDF
                // files.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { HideLoading(); EbdDialog.ShowError(ex.Message, "Erro"); }
        }
        #endregion

        // =======================================================
        // PDF — Relatório de Trimestre (completo)
        // =======================================================

        #region PDF do Trimestre

        private async void BtnPdfTrim_Click(object sender, RoutedEventArgs e)
        {
            // The suggested file name uses the page's current trimester and year fields.
            var dlg = new SaveFileDialog
            {
                FileName = $"Relatorio_Trimestre_T{_trim}_{_ano}.pdf",
                Filter = "PDF (*.pdf)|*.pdf"
            };
            if (dlg.ShowDialog() != true) return;

            var usuario = SessionService.Instance.Usuario;
            var path = dlg.FileName;

            ShowLoading("Gerando PDF do trimestre...", "Coletando dados e montando o relatório.");
            try
            {
                // Data collection is awaited before the render starts; if it fails, no PDF is
                // rendered and the error is reported.
                var input = await BuildTrimestreInput();
                await Task.Run(() => RelatorioPdfService.GerarTrimestre(path, input, usuario));
                HideLoading();
                EbdDialog.ShowSuccess("PDF gerado com sucesso.", "Sucesso");
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { HideLoading(); EbdDialog.ShowError(ex.Message, "Erro"); }
        }
        #endregion

        // =======================================================
        // PDF — Análise Analítica (card selecionado / completo)
        // =======================================================

        #region PDF de Análise Analítica

        /// <summary>Gera o PDF da análise atualmente selecionada (clicou num card de análise).</summary>
        private async void BtnPdfAnalise_Click(object sender, RoutedEventArgs e)
        {
            // _analiseAtiva holds the analysis type code of the selected card; with none selected
            // the button does nothing.
            if (string.IsNullOrEmpty(_analiseAtiva)) return;
            var tipo = _analiseAtiva;

            var dlg = new SaveFileDialog
            {
                FileName = $"Analise_{tipo}_T{_trim}_{_ano}.pdf",
                Filter = "PDF (*.pdf)|*.pdf"
            };
            if (dlg.ShowDialog() != true) return;

            var usuario = SessionService.Instance.Usuario;
            var path = dlg.FileName;
            // Year and trimester are snapshotted for the render call, while FetchAnaliseBlocks
            // reads _ano and _trim itself when it runs.
            var ano = _ano;
            var trim = _trim;

            ShowLoading("Gerando PDF da análise...", "Coletando dados e montando o relatório.");
            try
            {
                var blocks = await FetchAnaliseBlocks(tipo);
                var (docTitle, running) = AnaliseTitulo(tipo);
                await Task.Run(() => RelatorioPdfService.GerarAnalitico(path, docTitle, running, ano, trim, blocks, usuario));
                HideLoading();
                EbdDialog.ShowSuccess("PDF gerado com sucesso.", "Sucesso");
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { HideLoading(); EbdDialog.ShowError(ex.Message, "Erro"); }
        }

        /// <summary>Gera um PDF analítico com TODAS as análises do trimestre.</summary>
        private async void BtnPdfAnaliticoFull_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                FileName = $"Relatorio_Analitico_Completo_T{_trim}_{_ano}.pdf",
                Filter = "PDF (*.pdf)|*.pdf"
            };
            if (dlg.ShowDialog() != true) return;

            var usuario = SessionService.Instance.Usuario;
            var path = dlg.FileName;
            var ano = _ano;
            var trim = _trim;

            ShowLoading("Gerando relatório analítico completo...", "Coletando as 7 análises do trimestre, aguarde.");
            try
            {
                // The order of this array sets section order and numbering; for example
                // RISCO_EVASAO becomes section 5, headed "5. Risco de Evasão" from AnaliseTitulo's
                // running text.
                string[] tipos = { "FREQUENCIA", "ALUNOS_CLASSE", "PROFESSORES", "DESEMPENHO", "RISCO_EVASAO", "ENGAJAMENTO", "RESUMO_GERAL" };
                var blocks = new List<ReportBlock>();
                int idx = 1;
                foreach (var t in tipos)
                {
                    blocks.Add(new SectionBlock($"{idx}. {AnaliseTitulo(t).running}"));
                    idx++;
                    // Types are fetched one after another; if any fetch throws, the whole report
                    // is abandoned and no PDF is rendered.
                    blocks.AddRange(await FetchAnaliseBlocks(t));
                    blocks.Add(new SpacerBlock { Height = 6 });
                }
                await Task.Run(() => RelatorioPdfService.GerarAnalitico(
                    path, "RELATÓRIO ANALÍTICO COMPLETO", "Relatório Analítico", ano, trim, blocks, usuario));
                HideLoading();
                EbdDialog.ShowSuccess("PDF gerado com sucesso.", "Sucesso");
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { HideLoading(); EbdDialog.ShowError(ex.Message, "Erro"); }
        }

        /// <summary>Orquestra os GETs do tipo de análise e monta os blocos do PDF.</summary>
        private async Task<List<ReportBlock>> FetchAnaliseBlocks(string tipo)
        {
            // Each case issues its requests one after another and hands null-tolerant data on:
            // list endpoints fall back to an empty list, and single-item endpoints pass a possibly
            // null Item to the block builder.
            switch (tipo)
            {
                case "FREQUENCIA":
                {
                    var freq = (await ApiService.Instance.GetAnalyticsFrequencia(_ano, _trim))?.Item;
                    // The same absentee list feeds both the frequency and the students-per-class
                    // analyses.
                    var avulsos = (await ApiService.Instance.GetAnalyticsAlunosFaltosos(_ano, _trim))?.Itens
                                  ?? new List<AnalyticsAlunosFaltososDto>();
                    return RelatorioPdfService.BlocksFrequencia(freq, avulsos);
                }
                case "ALUNOS_CLASSE":
                {
                    var cls = (await ApiService.Instance.GetAnalyticsClasses(_ano, _trim))?.Itens
                              ?? new List<AnalyticsClasseStatsDto>();
                    var avulsos = (await ApiService.Instance.GetAnalyticsAlunosFaltosos(_ano, _trim))?.Itens
                                  ?? new List<AnalyticsAlunosFaltososDto>();
                    return RelatorioPdfService.BlocksAlunosClasse(cls, avulsos);
                }
                case "PROFESSORES":
                {
                    // The professor, general summary and health calls take no year or trimester,
                    // unlike the other analytics requests.
                    var profs = (await ApiService.Instance.GetAnalyticsProfessores())?.Itens
                                ?? new List<AnalyticsProfessorDto>();
                    return RelatorioPdfService.BlocksProfessores(profs);
                }
                case "DESEMPENHO":
                {
                    var freq = (await ApiService.Instance.GetAnalyticsFrequencia(_ano, _trim))?.Item;
                    return RelatorioPdfService.BlocksDesempenho(freq);
                }
                case "RISCO_EVASAO":
                {
                    var risco = (await ApiService.Instance.GetAnalyticsRiscoEvasao(_ano, _trim))?.Itens
                                ?? new List<AnalyticsRiscoEvasaoDto>();
                    return RelatorioPdfService.BlocksRiscoEvasao(risco);
                }
                case "ENGAJAMENTO":
                {
                    var eng = (await ApiService.Instance.GetAnalyticsEngagement(_ano, _trim))?.Itens
                              ?? new List<AnalyticsEngagementDto>();
                    return RelatorioPdfService.BlocksEngajamento(eng);
                }
                case "RESUMO_GERAL":
                {
                    var resumo = (await ApiService.Instance.GetAnalyticsResumo())?.Item;
                    var saude = (await ApiService.Instance.GetAnalyticsSaude())?.Item;
                    // Frequency is fetched again by each type that needs it, so the complete
                    // report requests it three times.
                    var freq = (await ApiService.Instance.GetAnalyticsFrequencia(_ano, _trim))?.Item;
                    return RelatorioPdfService.BlocksResumoGeral(resumo, saude, freq);
                }
                default:
                    // An unknown type yields a single placeholder block instead of throwing, so
                    // the PDF is still produced.
                    return new List<ReportBlock> { new EmptyBlock("Análise não reconhecida.") };
            }
        }

        /// <summary>
        /// Returns an upper-case title for a standalone PDF and mixed-case text that is passed as
        /// the running argument to GerarAnalitico and used as the numbered section heading in the
        /// complete report; unknown codes fall back to the generic analytics titles.
        /// </summary>
        private static (string title, string running) AnaliseTitulo(string tipo) => tipo switch
        {
            "FREQUENCIA" => ("ANÁLISE DE FREQUÊNCIA", "Análise de Frequência"),
            "ALUNOS_CLASSE" => ("ALUNOS POR CLASSE", "Alunos por Classe"),
            "PROFESSORES" => ("ANÁLISE DE PROFESSORES", "Análise de Professores"),
            "DESEMPENHO" => ("DESEMPENHO DAS CLASSES", "Desempenho das Classes"),
            "RISCO_EVASAO" => ("RISCO DE EVASÃO", "Risco de Evasão"),
            "ENGAJAMENTO" => ("SCORE DE ENGAJAMENTO", "Score de Engajamento"),
            "RESUMO_GERAL" => ("RESUMO GERAL", "Resumo Geral"),
            _ => ("RELATÓRIO ANALÍTICO", "Relatório Analítico"),
        };
        #endregion
    }
}
