/*
 * Lesson list page. CarregarAsync loads lessons and their call statuses in parallel, fills the
 * year combo, and then MostrarAno builds the LicaoVM rows shown for that year. The same form both
 * creates and edits lessons, with _editando telling the two cases apart. Every save, delete or
 * plan creation ends by calling CarregarAsync again. The quarter planner fills _plano with the
 * free Sundays, and each one given a title is sent as a new lesson.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages
{
    /// <summary>
    /// Lições do ano (LicaoVM: situação da chamada e posição no tempo), com formulário para criar,
    /// editar e excluir, e o planejamento de um trimestre: os domingos livres viram lições.
    /// </summary>
    public partial class LicoesPage : Page, IRefreshable
    {
        /// <summary>Todas as lições, de todos os anos; o ano escolhido filtra a tabela.</summary>
        private List<LicaoDto> _licoes = new();
        /// <summary>
        /// Lesson Id to call status text, one entry per lesson, used by MostrarAno to build
        /// StatusLabel.
        /// </summary>
        private Dictionary<string, string> _status = new();

        /// <summary>Lição em edição; null quando o formulário cria uma nova.</summary>
        private LicaoDto? _editando;

        /// <summary>Domingos livres do trimestre; cada lição criada sai da lista.</summary>
        private readonly ObservableCollection<TrimestreLicaoItemVM> _plano = new();

        public LicoesPage()
        {
            InitializeComponent();
            ListaPlano.ItemsSource = _plano;
            // Starts on the current quarter: for example May gives (5-1)/3 = 1, the second item.
            CmbTrimestre.SelectedIndex = (DateTime.Today.Month - 1) / 3;
            // The first load runs when the page is shown, and RefreshAsync repeats it later.
            Loaded += async (_, _) => await CarregarAsync();
        }

        public async Task RefreshAsync() => await CarregarAsync();

        /// <summary>
        /// Keeps only the date part, so lessons compare by day; a DataAula that does not parse
        /// gives null, and such lessons drop out of the year filter, the next-lesson search and the
        /// occupied Sundays.
        /// </summary>
        private static DateTime? Data(LicaoDto l) => DateTime.TryParse(l.DataAula, out var d) ? d.Date : null;

        private async Task CarregarAsync()
        {
            LoadingBar.Visibility = Visibility.Visible;
            try
            {
                var licoesTask = ApiService.Instance.ListarLicoes();
                var statusTask = ApiService.Instance.ListarLicoesStatus();
                // Both requests run at the same time; if either fails, the catch shows the error
                // and the previous lists stay.
                await Task.WhenAll(licoesTask, statusTask);
                _licoes = licoesTask.Result?.Itens ?? new();
                // GroupBy keeps one status per lesson, the first one, so repeated LicaoId values
                // cannot make ToDictionary throw.
                _status = (statusTask.Result?.Itens ?? new())
                    .GroupBy(s => s.LicaoId).ToDictionary(g => g.Key, g => g.First().Status);

                // Anos com lição e o atual, mais recente primeiro; o ano escolhido fica.
                var ano = CmbAno.SelectedItem as int? ?? DateTime.Today.Year;
                var anos = _licoes.Select(Data).OfType<DateTime>().Select(d => d.Year)
                    .Append(DateTime.Today.Year).Distinct().OrderByDescending(a => a).ToList();
                // The handler is detached while the items are replaced, so setting ItemsSource and
                // SelectedItem does not rebuild the table twice; MostrarAno then runs once by
                // hand.
                CmbAno.SelectionChanged -= CmbAno_SelectionChanged;
                CmbAno.ItemsSource = anos;
                // If the chosen year no longer has lessons and is not the current year, the
                // selection falls back to today's year.
                CmbAno.SelectedItem = anos.Contains(ano) ? ano : DateTime.Today.Year;
                CmbAno.SelectionChanged += CmbAno_SelectionChanged;
                MostrarAno();
            }
            catch (Exception ex)
            {
                EbdDialog.ShowError("Erro ao carregar as lições: " + ex.Message, "Erro");
            }
            finally
            {
                LoadingBar.Visibility = Visibility.Collapsed;
            }
        }

        private void CmbAno_SelectionChanged(object sender, SelectionChangedEventArgs e) => MostrarAno();

        private void MostrarAno()
        {
            var ano = CmbAno.SelectedItem as int? ?? DateTime.Today.Year;
            var hoje = DateTime.Today;
            // A próxima é a primeira lição de hoje em diante; as que vêm depois dela são futuras.
            var proxima = _licoes.Where(l => Data(l) >= hoje).OrderBy(Data).ThenBy(l => l.NumeroAula).FirstOrDefault();

            // If two lessons fall on the same day, NumeroAula orders them. A lesson on the same
            // day as proxima with a higher number is labelled FUTURA.
            var itens = _licoes.Where(l => Data(l)?.Year == ano)
                .OrderBy(Data).ThenBy(l => l.NumeroAula)
                .Select(l => new LicaoVM
                {
                    Id = l.Id,
                    NumeroAula = l.NumeroAula,
                    Titulo = l.Titulo,
                    DataAula = l.DataAula,
                    DataFormatada = l.DataFormatada,
                    StatusLabel = (_status.GetValueOrDefault(l.Id) ?? "").ToUpperInvariant() switch
                    {
                        "CONCLUIDA" or "CONCLUÍDA" => "CONCLUÍDA",
                        "INICIADA" => "EM ANDAMENTO",
                        _ => "PENDENTE"
                    },
                    TemporalLabel = Data(l) < hoje ? "PASSADA" : l == proxima ? "PRÓXIMA" : "FUTURA"
                }).ToList();

            GridLicoes.ItemsSource = itens;
            TbVazio.Visibility = itens.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------- Formulário ----------

        private void BtnNova_Click(object sender, RoutedEventArgs e) => PreencherFormulario(null);

        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the row's LicaoVM, but the form is filled from the matching
            // LicaoDto, which also carries Descricao. If that Id is no longer in _licoes, nothing
            // happens.
            if ((sender as FrameworkElement)?.Tag is LicaoVM vm && _licoes.FirstOrDefault(l => l.Id == vm.Id) is { } licao)
                PreencherFormulario(licao);
        }

        private void PreencherFormulario(LicaoDto? licao)
        {
            _editando = licao;
            TbFormTitulo.Text = licao == null ? "Nova lição" : "Editar lição";
            TxtNumero.Text = licao?.NumeroAula.ToString() ?? "";
            TxtTitulo.Text = licao?.Titulo ?? "";
            // A lesson whose date does not parse opens with an empty date picker, and it cannot be
            // saved until a date is chosen.
            DpData.SelectedDate = licao == null ? null : Data(licao);
            TxtDescricao.Text = licao?.Descricao ?? "";
            // Cancelling only makes sense while editing, so the button is hidden for a new lesson.
            BtnCancelar.Visibility = licao == null ? Visibility.Collapsed : Visibility.Visible;
            TxtTitulo.Focus();
        }

        private async void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Only a positive whole number is accepted: "0", "-3" or "abc" stop the save.
            if (!int.TryParse(TxtNumero.Text.Trim(), out var numero) || numero <= 0)
            {
                EbdDialog.ShowWarning("Informe o número da lição.", "Lição");
                return;
            }
            if (string.IsNullOrWhiteSpace(TxtTitulo.Text))
            {
                EbdDialog.ShowWarning("Informe o título da lição.", "Lição");
                return;
            }
            if (DpData.SelectedDate is not DateTime data)
            {
                EbdDialog.ShowWarning("Informe a data da aula.", "Lição");
                return;
            }

            // The server receives the date as yyyy-MM-dd, and a blank description is sent as null
            // instead of an empty string.
            var req = new LicaoCreateRequest
            {
                NumeroAula = numero,
                Titulo = TxtTitulo.Text.Trim(),
                DataAula = data.ToString("yyyy-MM-dd"),
                Descricao = string.IsNullOrWhiteSpace(TxtDescricao.Text) ? null : TxtDescricao.Text.Trim()
            };

            // The button is disabled while the request is pending, so a second click cannot send
            // it twice.
            BtnSalvar.IsEnabled = false;
            try
            {
                if (_editando == null) await ApiService.Instance.CriarLicao(req);
                else await ApiService.Instance.AtualizarLicao(_editando.Id, req);
                // The message reads _editando before PreencherFormulario(null) clears it; in the
                // other order, an update would be reported as a creation.
                EbdDialog.ShowSuccess(_editando == null ? "Lição criada." : "Lição atualizada.", "Lição");
                PreencherFormulario(null);
                await CarregarAsync();
            }
            catch (Exception ex)
            {
                EbdDialog.ShowError(ex.Message, "Erro ao salvar a lição");
            }
            finally
            {
                BtnSalvar.IsEnabled = true;
            }
        }

        private async void BtnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not LicaoVM vm) return;
            if (!EbdDialog.ConfirmDelete($"Excluir a lição {vm.NumeroAula} — {vm.Titulo} ({vm.DataFormatada})?",
                    "Excluir lição", "Excluir")) return;
            try
            {
                await ApiService.Instance.ExcluirLicao(vm.Id);
                // If the deleted lesson was open in the form, the form goes back to creating, so a
                // later save cannot send an update for a removed Id.
                if (_editando?.Id == vm.Id) PreencherFormulario(null);
                await CarregarAsync();
            }
            catch (Exception ex)
            {
                EbdDialog.ShowError(ex.Message, "Erro ao excluir a lição");
            }
        }

        // ---------- Planejar trimestre ----------

        /// <summary>
        /// Os domingos do trimestre escolhido (no ano da tabela), numerados na ordem do trimestre;
        /// os que já têm lição ficam de fora.
        /// </summary>
        private void BtnPlanejar_Click(object sender, RoutedEventArgs e)
        {
            var ano = CmbAno.SelectedItem as int? ?? DateTime.Today.Year;
            // The quarter's first month comes from the combo index: index 2 gives month 7, so the
            // quarter starts on 1 July of the table's year.
            var inicio = new DateTime(ano, CmbTrimestre.SelectedIndex * 3 + 1, 1);
            // Moves to the first Sunday on or after the quarter start. For example, if that day is
            // a Wednesday (3), (0 - 3 + 7) % 7 = 4 days later; if it is already a Sunday, the
            // offset is 0.
            var primeiro = inicio.AddDays(((int)DayOfWeek.Sunday - (int)inicio.DayOfWeek + 7) % 7);
            // Lessons of every year count here, and since Data returns dates at midnight, they
            // match the Sundays built from the quarter start.
            var ocupados = _licoes.Select(Data).OfType<DateTime>().ToHashSet();

            _plano.Clear();
            // The loop stops at the first Sunday on or after the start of the next quarter. i
            // counts every Sunday, including occupied ones, so the numbers keep their place in the
            // quarter: if the third Sunday already has a lesson, the list reads 1, 2, 4, and so
            // on.
            for (int i = 0; primeiro.AddDays(7 * i) < inicio.AddMonths(3); i++)
            {
                var dia = primeiro.AddDays(7 * i);
                if (!ocupados.Contains(dia))
                    _plano.Add(new TrimestreLicaoItemVM { Numero = i + 1, DataYmd = dia.ToString("yyyy-MM-dd"), DataFormatada = dia.ToString("dd/MM/yyyy") });
            }
            BtnCriarPlano.Visibility = _plano.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_plano.Count == 0) EbdDialog.ShowInfo("Todos os domingos deste trimestre já têm lição.", "Planejar trimestre");
        }

        private async void BtnCriarPlano_Click(object sender, RoutedEventArgs e)
        {
            // Sundays left without a title are skipped and stay in the plan.
            var novas = _plano.Where(i => !string.IsNullOrWhiteSpace(i.Titulo)).ToList();
            if (novas.Count == 0)
            {
                EbdDialog.ShowWarning("Escreva o título de ao menos uma lição.", "Planejar trimestre");
                return;
            }

            BtnCriarPlano.IsEnabled = false;
            var criadas = 0;
            try
            {
                // Lessons are created one at a time. Each success leaves _plano and adds to
                // criadas, so after a failure the error tells how many went through, and only the
                // remaining items stay to be retried.
                foreach (var item in novas)
                {
                    await ApiService.Instance.CriarLicao(new LicaoCreateRequest
                    {
                        NumeroAula = item.Numero, Titulo = item.Titulo.Trim(), DataAula = item.DataYmd
                    });
                    _plano.Remove(item);
                    criadas++;
                }
                EbdDialog.ShowSuccess($"{criadas} lições criadas.", "Planejar trimestre");
            }
            catch (Exception ex)
            {
                EbdDialog.ShowError($"{criadas} de {novas.Count} lições criadas. {ex.Message}", "Erro ao criar as lições");
            }
            finally
            {
                BtnCriarPlano.IsEnabled = true;
                // After any outcome, the create button is hidden once nothing is left to plan, and
                // the lessons are reloaded, so the created ones appear in the table.
                BtnCriarPlano.Visibility = _plano.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                await CarregarAsync();
            }
        }
    }
}
