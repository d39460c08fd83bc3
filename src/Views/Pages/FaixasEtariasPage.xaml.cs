/*
 * Lists the age ranges fetched from the API, filters them by a name search, and runs a side form
 * that switches between creating and editing. The constructor reads the session profile: PROFESSOR
 * is sent back to the Dashboard, and only ADMIN gets editing rights, which each item VM also
 * receives. CarregarAsync is the one reload path. It rebuilds the observable collection bound to
 * ListaFaixas and runs on Loaded, on refresh, after search changes, and after each successful
 * save, delete or visibility change. The _editando field carries the form's mode from the edit
 * button to the save handler.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages
{
    /// <summary>
    /// Faixas etárias (cards + formulário lateral).
    /// Admin: criar, editar, excluir. Todos: visibilidade por igreja.
    /// </summary>
    public partial class FaixasEtariasPage : Page, IRefreshable
    {
        /// <summary>
        /// Null means the form creates a new range. Otherwise it holds the item whose Id the save
        /// handler updates.
        /// </summary>
        private FaixaEtariaVm? _editando;

        private readonly ObservableCollection<FaixaEtariaVm> _itens = new();
        private bool _isAdmin;
        /// <summary>
        /// Always equals _isAdmin. It gates the new, edit and delete actions and is passed into
        /// every FaixaEtariaVm.
        /// </summary>
        private bool _podeEditar;

        // Ícones
        private const string IconPlus = "M19,13H13V19H11V13H5V11H11V5H13V11H19V13Z";
        /// <summary>
        /// Path-markup strings parsed into FormHeaderIcon, so the form header shows which mode is
        /// active.
        /// </summary>
        private const string IconPencil = "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z";

        public FaixasEtariasPage()
        {
            InitializeComponent();

            ListaFaixas.ItemsSource = _itens;

            var usuario = SessionService.Instance.Usuario;
            // With no logged-in user, both checks compare null, so the page opens read-only and is
            // not redirected.
            _isAdmin = usuario?.Perfil == "ADMIN";
            _podeEditar = _isAdmin;

            if (usuario?.Perfil == "PROFESSOR")
            {
                EbdDialog.ShowWarning("Você não tem permissão para acessar esta área.", "Acesso negado");
                // Navigation is queued at ContextIdle so it runs after the page finishes
                // constructing and the warning has been shown.
                Dispatcher.BeginInvoke(() =>
                {
                    if (Application.Current.MainWindow is MainShell shell) shell.NavigateToPage("Dashboard");
                }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                // Returning here skips the button, the placeholder wiring and the Loaded handler,
                // so nothing is loaded for this profile.
                return;
            }

            BtnNova.Visibility = _podeEditar ? Visibility.Visible : Visibility.Collapsed;

            // Placeholder
            TxtBusca.TextChanged += (_, _) => AtualizarPlaceholder();
            AtualizarPlaceholder();

            // Loading waits for Loaded because CarregarAsync touches LoadingPanel, EmptyPanel and
            // TxtBusca, which must exist in the visual tree.
            Loaded += async (_, _) => await CarregarAsync();
        }

        private void AtualizarPlaceholder()
        {
            // Guards against the handler firing before the placeholder element exists.
            if (TxtBuscaPlaceholder != null)
                TxtBuscaPlaceholder.Visibility = string.IsNullOrEmpty(TxtBusca.Text)
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        public async Task RefreshAsync() => await CarregarAsync();

        // ══════════════════════════════════════════════════════════════════
        // CARREGAR
        // ══════════════════════════════════════════════════════════════════
        private async Task CarregarAsync()
        {
            LoadingPanel.Visibility = Visibility.Visible;
            EmptyPanel.Visibility = Visibility.Collapsed;
            try
            {
                var lista = await ApiService.Instance.ListarFaixasEtarias();
                // Clearing happens after the await, so if the request throws, the items already
                // shown stay on screen.
                _itens.Clear();

                // A null response is treated as an empty list, which ends with EmptyPanel shown.
                var itens = lista?.Itens ?? new();
                // The search is trimmed and lower-cased once, and each name is lower-cased too.
                // For example, " ADU " matches "Adultos" as a substring.
                var busca = TxtBusca.Text.Trim().ToLowerInvariant();

                foreach (var f in itens)
                {
                    if (!string.IsNullOrEmpty(busca) &&
                        !f.Nome.ToLowerInvariant().Contains(busca))
                        continue;
                    _itens.Add(new FaixaEtariaVm(f, _podeEditar));
                }

                // Reflects the filtered count, so a search with no matches also shows the empty
                // panel.
                EmptyPanel.Visibility = _itens.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                EbdDialog.ShowError("Erro ao carregar faixas: " + ex.Message, "Erro");
            }
            finally
            {
                // Runs on success and on error, so the loading indicator never stays visible.
                LoadingPanel.Visibility = Visibility.Collapsed;
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // BUSCA
        // ══════════════════════════════════════════════════════════════════
        private void TxtBusca_Changed(object sender, TextChangedEventArgs e)
        {
            // Marks each current item visible or not right away. The CarregarAsync call below then
            // replaces the collection with a fresh, filtered load.
            var busca = TxtBusca.Text.Trim().ToLowerInvariant();
            foreach (var vm in _itens)
                vm.Visivel = string.IsNullOrEmpty(busca) ||
                             vm.Faixa.Nome.ToLowerInvariant().Contains(busca);
            ListaFaixas.Items.Refresh();
            // Fire-and-forget: typing does not wait for the reload. CarregarAsync catches its own
            // errors and shows them in a dialog.
            _ = CarregarAsync();
        }

        // ══════════════════════════════════════════════════════════════════
        // FORMULÁRIO
        // ══════════════════════════════════════════════════════════════════
        private void BtnNova_Click(object sender, RoutedEventArgs e)
        {
            // Clearing _editando switches the save handler to the create call.
            _editando = null;
            TxtNome.Text = "";
            TxtIdadeMin.Text = "";
            TxtIdadeMax.Text = "";

            TbFormTitulo.Text = "Nova Faixa Etária";
            BtnCancelar.Visibility = Visibility.Collapsed;
            TbSalvarText.Text = "Salvar Faixa";
            FormHeaderIcon.Data = Geometry.Parse(IconPlus);
            TxtNome.Focus();
        }

        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag must carry the item VM. Any other sender is ignored.
            if ((sender as Button)?.Tag is not FaixaEtariaVm vm) return;
            if (!_podeEditar)
            {
                EbdDialog.ShowWarning("Apenas administradores podem editar faixas.", "Sem permissão");
                return;
            }

            _editando = vm;
            TxtNome.Text = vm.Faixa.Nome;
            // Missing ages become empty boxes, which TryParseInt turns back into null on save.
            TxtIdadeMin.Text = vm.Faixa.IdadeMin?.ToString() ?? "";
            TxtIdadeMax.Text = vm.Faixa.IdadeMax?.ToString() ?? "";

            TbFormTitulo.Text = "Editar Faixa Etária";
            BtnCancelar.Visibility = Visibility.Visible;
            TbSalvarText.Text = "Atualizar Faixa";
            FormHeaderIcon.Data = Geometry.Parse(IconPencil);
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            _editando = null;
            TxtNome.Text = "";
            TxtIdadeMin.Text = "";
            TxtIdadeMax.Text = "";
            TbFormTitulo.Text = "Nova Faixa Etária";
            BtnCancelar.Visibility = Visibility.Collapsed;
            TbSalvarText.Text = "Salvar Faixa";
            FormHeaderIcon.Data = Geometry.Parse(IconPlus);
        }

        private async void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            var nome = TxtNome.Text.Trim();
            if (string.IsNullOrEmpty(nome))
            {
                EbdDialog.ShowWarning("Informe o nome da faixa etária.", "Campo obrigatório");
                return;
            }

            // Text that is empty or not an integer becomes null, so each age limit is optional.
            var idadeMin = TryParseInt(TxtIdadeMin.Text);
            var idadeMax = TryParseInt(TxtIdadeMax.Text);
            // Checked only when both limits are present. Min 10 with max 5 is rejected, while min
            // 10 with no max passes.
            if (idadeMin.HasValue && idadeMax.HasValue && idadeMin.Value > idadeMax.Value)
            {
                EbdDialog.ShowWarning("A idade mínima não pode ser maior que a máxima.", "Dados inválidos");
                return;
            }

            var request = new FaixaEtariaRequest
            {
                Nome = nome, IdadeMin = idadeMin, IdadeMax = idadeMax
            };

            // Disabled while the request runs, so repeated clicks cannot send duplicate requests.
            // The finally block turns it back on even after an error.
            BtnSalvar.IsEnabled = false;
            try
            {
                if (_editando == null)
                {
                    await ApiService.Instance.CriarFaixaEtaria(request);
                    EbdDialog.ShowSuccess("Faixa etária criada com sucesso!", "Criada");
                }
                else
                {
                    await ApiService.Instance.AtualizarFaixaEtaria(_editando.Faixa.Id, request);
                    EbdDialog.ShowSuccess("Faixa etária atualizada!", "Atualizada");
                }

                // Reuses the cancel handler to clear the fields and return the form to create mode
                // before reloading.
                BtnCancelar_Click(sender, e);
                await CarregarAsync();
            }
            catch (Exception ex)
            {
                EbdDialog.ShowError("Erro ao salvar: " + ex.Message, "Erro");
            }
            finally
            {
                BtnSalvar.IsEnabled = true;
            }
        }

        private async void BtnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not FaixaEtariaVm vm) return;

            if (!_podeEditar)
            {
                EbdDialog.ShowWarning("Apenas administradores podem excluir faixas.", "Sem permissão");
                return;
            }

            // Universal ranges are blocked here, before confirmation. Hiding them goes through
            // BtnVisibilidade_Click instead.
            if (vm.Faixa.Universal)
            {
                EbdDialog.ShowWarning(
                    "Faixas universais não podem ser excluídas. Use ocultar.",
                    "Operação não permitida");
                return;
            }

            var confirmar = await EbdDialog.ConfirmAsync(
                $"Deseja excluir a faixa \"{vm.Faixa.Nome}\"?\nEsta ação não pode ser desfeita.",
                "Confirmar exclusão", "Confirmar", "Cancelar");
            if (!confirmar) return;

            try
            {
                await ApiService.Instance.ExcluirFaixaEtaria(vm.Faixa.Id);
                await CarregarAsync();
            }
            catch (Exception ex)
            {
                EbdDialog.ShowError("Erro ao excluir: " + ex.Message, "Erro");
            }
        }

        private async void BtnVisibilidade_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not FaixaEtariaVm vm) return;

            // Requests the opposite of the current state, so each click toggles the item. The
            // success message follows the same flag.
            var ocultar = !vm.Faixa.Oculta;
            try
            {
                await ApiService.Instance.AlternarVisibilidadeFaixa(vm.Faixa.Id,
                    new VisibilidadeRequest { Ocultar = ocultar });

                EbdDialog.ShowSuccess(
                    ocultar ? "Faixa ocultada para esta igreja." : "Faixa visível para esta igreja.",
                    "Visibilidade alterada");
                await CarregarAsync();
            }
            catch (Exception ex)
            {
                EbdDialog.ShowError("Erro ao alterar visibilidade: " + ex.Message, "Erro");
            }
        }

        /// <summary>
        /// Returns null for null, empty or non-numeric text. For example, " 7 " gives 7 and "abc"
        /// gives null.
        /// </summary>
        private static int? TryParseInt(string s)
        {
            s = s?.Trim() ?? "";
            return int.TryParse(s, out var v) ? v : null;
        }
    }
}
