/*
 * Loads the current quarter's lessons for the reports page. It fetches lessons, roll-call
 * statuses, general reports and attendance analytics in parallel, merges them into view models and
 * fills the list. It then keeps or picks a selection and shows the attendance summary. A faulted
 * fetch becomes null and is treated as empty, so only errors in the merge or UI steps reach the
 * error dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Collections.Concurrent;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages
{
    public partial class RelatoriosPage : Page, IRefreshable
    {
        private async System.Threading.Tasks.Task LoadAsync()
        {
            LoadL1.Visibility = System.Windows.Visibility.Visible;
            AtualizarHeaderTrimestre();
            try
            {
                // Each ContinueWith swaps a faulted request for null, so WhenAll does not throw
                // for one failed source and the other data still displays.
                var licoesTask    = ApiService.Instance.ListarLicoes().ContinueWith(t => !t.IsFaulted ? t.Result : null);
                var statusTask    = ApiService.Instance.ListarLicoesStatus().ContinueWith(t => !t.IsFaulted ? t.Result : null);
                var relTask       = ApiService.Instance.ListarRelatoriosGerais().ContinueWith(t => !t.IsFaulted ? t.Result : null);
                var analyticsTask = ApiService.Instance.GetAnalyticsFrequencia(_ano, _trim).ContinueWith(t => !t.IsFaulted ? t.Result : null);
                await System.Threading.Tasks.Task.WhenAll(licoesTask, statusTask, relTask, analyticsTask);

                var licoes    = licoesTask.Result?.Itens
                                ?? new List<LicaoDto>();
                // ToDictionary throws on a repeated LicaoId, and that exception goes to the error
                // dialog below.
                var statuses  = statusTask.Result?.Itens
                                ?.ToDictionary(s => s.LicaoId, s => s.Status) ?? new Dictionary<string, string>();
                var relGerais = relTask.Result?.Itens
                                ?.ToDictionary(r => r.LicaoId, r => r) ?? new Dictionary<string, RelatorioGeralDto>();
                // Lesson numbers 3, 1, 2 end up as 3, 2, 1, and lessons mapped to PENDENTE are
                // dropped, so only lessons with a status or a closed report are listed.
                _licoes = licoes.Where(l => InTrimestre(l.DataAula))
                                .OrderByDescending(l => l.NumeroAula)
                                .Select(l => MapLicao(l, statuses, relGerais))
                                .Where(l => l.Status != "PENDENTE")
                                .ToList();
                // Se já existe uma selecionada (user navegou), mantém. Senão, a primeira.
                var selecionadaAtual = LstLicoes.SelectedItem as LicaoStatusVM;
                LstLicoes.ItemsSource = _licoes;

                // Seleciona e envia pro detalhe a lição correspondente.
                var selecionada = selecionadaAtual is null
                    ? null
                    : _licoes.FirstOrDefault(v => v.Id == selecionadaAtual.Id);
                // The previous selection survives only if its Id is still in the rebuilt list;
                // otherwise the newest lesson is chosen, or null when the list is empty.
                var toSelect = selecionada ?? _licoes.FirstOrDefault();
                // The items were just built, so a lesson here always changes the selection and
                // LstLicoes_SelectionChanged shows it with CarregarDetalhe.
                LstLicoes.SelectedItem = toSelect;
                // With nothing to select, the detail panel is replaced by its empty message.
                if (toSelect is null)
                {
                    _selecionada = null;
                    TbDetailEmpty.Visibility = System.Windows.Visibility.Visible;
                    ScrollDetail.Visibility = System.Windows.Visibility.Collapsed;
                }

                // If analytics failed, the summary controls keep their earlier values.
                var analyticsResp = analyticsTask.Result?.Item;
                if (analyticsResp != null)
                    ApplyResumoPresenca(analyticsResp.TotalPresencas, analyticsResp.TotalAusencias, analyticsResp.TotalVisitantes, analyticsResp.MediaGeral, TbMatL1, TbPreL1, TbAusL1, TbVisL1, ArcL1, TbPctL1);
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
            finally
            {
                // The finally block hides the loader even when the error dialog was shown.
                LoadL1.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A closed general report makes the lesson FECHADO; otherwise it keeps its roll-call status
        /// (INICIADA, CONCLUIDA), and a lesson the statuses don't list is PENDENTE.
        /// </summary>
        private static LicaoStatusVM MapLicao(LicaoDto licao, Dictionary<string, string> statuses, Dictionary<string, RelatorioGeralDto> relGerais)
        {
            // Without a report, rel stays null, so RelGeralId is null and the status comes from
            // the roll-call lookup.
            relGerais.TryGetValue(licao.Id, out var rel);
            return new LicaoStatusVM
            {
                NumeroAula = licao.NumeroAula,
                Id = licao.Id,
                LicaoId = licao.Id,
                RelGeralId = rel?.Id!,
                Titulo = licao.Titulo,
                DataAula = licao.DataAula,
                DataFormatada = licao.DataFormatada,
                Status = rel?.Status == "FECHADO" ? "FECHADO" : statuses.GetValueOrDefault(licao.Id, "PENDENTE")
            };
        }
    }
}
