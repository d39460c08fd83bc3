/*
 * Lists the church's users with summary counts, search, status and profile filters, sorting and
 * five-row paging, beside a form that creates, edits, deactivates or reactivates a user, links a
 * professor to one class and uploads or removes a profile photo. Carregar fetches users and
 * classes, builds UsuarioVM rows into _todosUsuarios, then calls AplicarFiltro, which fills
 * _usuariosFiltrados and hands it to AplicarPagina. _selecionado decides whether the form creates
 * or edits, and the pending photo path waits in _fotoTempPath until save. Each save or status
 * change ends with Limpar and then Carregar. Sessions with the TESOUREIRO or PROFESSOR profile get
 * a read-only page.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using EBD_Ixvito.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace EBD_Ixvito.Views.Pages
{
    public partial class ProfessoresPage : Page, IRefreshable
    {
        /// <summary>
        /// Reruns the full load, so code that holds the page as IRefreshable can reload both lists
        /// and the metrics.
        /// </summary>
        public async Task RefreshAsync()
        {
            await Carregar();
        }

        /// <summary>
        /// Every user from the last load, unfiltered; the reference is readonly and Carregar
        /// refills it in place, and the metrics are counted from it.
        /// </summary>
        private readonly List<UsuarioVM> _todosUsuarios = new();
        /// <summary>
        /// Filtered and sorted subset that paging slices; AplicarFiltro replaces it each time it
        /// runs.
        /// </summary>
        private List<UsuarioVM> _usuariosFiltrados = new();
        private List<ClasseDto> _classes = new();
        /// <summary>
        /// User loaded in the form; null means create mode, where a password is required and save
        /// calls CriarUsuario instead of AtualizarUsuario.
        /// </summary>
        private UsuarioVM? _selecionado;
        /// <summary>
        /// Edited photo chosen but not yet sent; save uploads it, and filling, clearing or removing
        /// clears it.
        /// </summary>
        private string? _fotoTempPath;
        /// <summary>
        /// One-based page index; the page buttons may push it out of range and AplicarPagina clamps
        /// it back.
        /// </summary>
        private int _paginaAtual = 1;
        private bool _somenteLeitura;
        private const int PageSize = 5;
        private string _statusFiltro = "todos";
        private string _perfilFiltro = "todos";

        public ProfessoresPage()
        {
            InitializeComponent();
            // Loading waits for Loaded, because AplicarFiltro does nothing while IsLoaded is
            // false; the handler runs each time the page raises Loaded.
            Loaded += async (_, _) => await Carregar();
        }

        private async Task Carregar()
        {
            // The finally block hides the bar again, even when a request throws.
            LoadingBar.Visibility = Visibility.Visible;
            try
            {
                // Depends only on the session, so read-only controls are set before any data
                // arrives.
                AplicarPermissoes();

                // Both requests start before either is awaited, so they run at the same time;
                // WhenAll throws if either fails, and the catch shows the message.
                var usuariosTask = ApiService.Instance.ListarUsuarios("todos");
                var classesTask = ApiService.Instance.ListarClasses();
                await Task.WhenAll(usuariosTask, classesTask);

                // Both tasks are complete here, so Result does not block; a null response or null
                // Itens becomes an empty list.
                _classes = classesTask.Result?.Itens ?? new List<ClasseDto>();
                // The class combo is rebuilt before the rows so it offers the fresh classes.
                PrepararComboClasses();

                // Class membership from the class list wins over the ClasseId and ClasseNome
                // carried by each user DTO.
                var professorClasse = CriarMapaProfessorClasse(_classes);

                var usuarios = usuariosTask.Result?.Itens ?? new List<UsuarioDto>();
                var sessionUser = SessionService.Instance.Usuario;
                var sessionUserId = sessionUser?.Id;
                _todosUsuarios.Clear();
                foreach (var u in usuarios)
                {
                    // With no map entry, classe stays null and the user's own class fields are
                    // kept.
                    professorClasse.TryGetValue(u.Id, out var classe);
                    var fotoPerfil = u.FotoPerfil;
                    var fotoUrl = UsuarioVM.ResolvePhotoUrl(u.FotoPerfilUrl ?? u.FotoPerfil);
                    // For the logged-in user the session's photo fills only fields the API left
                    // null, since ??= assigns only to null.
                    if (u.Id == sessionUserId)
                    {
                        fotoPerfil ??= sessionUser?.FotoPerfil;
                        fotoUrl ??= UsuarioVM.ResolvePhotoUrl(sessionUser?.FotoPerfilUrl ?? sessionUser?.FotoPerfil);
                    }

                    _todosUsuarios.Add(new UsuarioVM
                    {
                        Id = u.Id,
                        Nome = u.Nome,
                        Email = u.Email,
                        Perfil = u.Perfil,
                        ClasseId = classe?.Id ?? u.ClasseId,
                        ClasseNome = classe?.Nome ?? u.ClasseNome,
                        IgrejaId = u.IgrejaId,
                        IgrejaNome = u.IgrejaNome,
                        CriadoEm = u.CriadoEm,
                        DeletadoEm = u.DeletadoEm,
                        FotoPerfil = fotoPerfil,
                        FotoPerfilUrl = fotoUrl,
                        UltimoAcesso = u.UltimoAcesso,
                        IsCurrentUser = u.Id == sessionUserId,
                    });
                }

                // Metrics count the full list, so filters never change them.
                AtualizarMetricas();
                // Every reload returns to page 1.
                AplicarFiltro(resetPage: true);
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
            finally { LoadingBar.Visibility = Visibility.Collapsed; }
        }

        private void PrepararComboClasses()
        {
            // The placeholder has an empty Id at index 0; Limpar selects index 0 and save turns an
            // empty Id into null, meaning no class.
            var itens = new List<ClasseDto>
            {
                new() { Id = "", Nome = "— Nenhuma —" }
            };
            itens.AddRange(_classes);
            // The open form keeps its class across the new list.
            var classeId = (CmbClasse.SelectedItem as ClasseDto)?.Id;
            CmbClasse.ItemsSource = itens;
            // If the previously chosen class is gone from the new list, the placeholder is
            // selected instead.
            CmbClasse.SelectedItem = itens.FirstOrDefault(c => c.Id == classeId) ?? itens[0];
        }

        /// <summary>
        /// Maps professor id to class: a class with a Professores list registers each of them,
        /// otherwise its single ProfessorId. TryAdd keeps the first class seen, so a professor
        /// listed in classes A and then B maps to A.
        /// </summary>
        private static Dictionary<string, ClasseDto> CriarMapaProfessorClasse(IEnumerable<ClasseDto> classes)
        {
            var mapa = new Dictionary<string, ClasseDto>();
            foreach (var classe in classes)
            {
                if (classe.Professores != null && classe.Professores.Count > 0)
                {
                    foreach (var prof in classe.Professores)
                        mapa.TryAdd(prof.Id, classe);
                }
                else if (!string.IsNullOrEmpty(classe.ProfessorId))
                {
                    mapa.TryAdd(classe.ProfessorId, classe);
                }
            }
            return mapa;
        }

        private void AtualizarMetricas()
        {
            var total = _todosUsuarios.Count;
            var ativos = _todosUsuarios.Count(u => u.Ativo);
            // Inactive is derived as total minus active; the two always add up to the total.
            var inativos = total - ativos;
            var admins = _todosUsuarios.Count(u => u.Perfil == "ADMIN");

            TbTotalUsuarios.Text = total.ToString();
            TbAtivos.Text = ativos.ToString();
            TbInativos.Text = inativos.ToString();
            TbAdmins.Text = admins.ToString();

            TbTotalSub.Text = total == 1 ? "Usuário cadastrado" : "Usuários cadastrados";
            TbAtivosSub.Text = PercentText(ativos, total);
            TbInativosSub.Text = PercentText(inativos, total);
            TbAdminsSub.Text = PercentText(admins, total);
        }

        /// <summary>
        /// Rounds to a whole percent, and a total of 0 gives 0% instead of dividing by zero.
        /// Example: 2 of 3 is 66.67, shown as "67% do total"; Math.Round's default banker's
        /// rounding turns 1 of 8 (12.5) into 12.
        /// </summary>
        private static string PercentText(int value, int total)
        {
            var percent = total == 0 ? 0 : (int)Math.Round(value * 100.0 / total);
            return $"{percent}% do total";
        }

        /// <summary>
        /// Search, status and profile conditions are combined with AND, then the result is sorted,
        /// the chips are updated and the page is drawn.
        /// </summary>
        private void AplicarFiltro(bool resetPage = false)
        {
            // Handlers wired in XAML can fire before the page is loaded; returning here leaves the
            // work to the Carregar run from Loaded.
            if (!IsLoaded) return;

            // string.Contains is ordinal and case-sensitive, so the term is trimmed and lowercased
            // before matching SearchBlob.
            var busca = TxtBusca.Text?.Trim().ToLowerInvariant() ?? "";
            _usuariosFiltrados = _todosUsuarios.Where(u =>
                (string.IsNullOrEmpty(busca) || u.SearchBlob.Contains(busca)) &&
                (_statusFiltro == "todos" ||
                    (_statusFiltro == "ativos" && u.Ativo) ||
                    (_statusFiltro == "inativos" && !u.Ativo)) &&
                (_perfilFiltro == "todos" || u.Perfil == _perfilFiltro)
            ).ToList();

            // The sort key is the selected item's Tag; no selection or an unknown tag falls to the
            // default branch, most recent access first.
            var ordenacao = (CmbOrdenacao.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "recentes";
            _usuariosFiltrados = ordenacao switch
            {
                "nome" => _usuariosFiltrados
                    .OrderBy(u => u.Nome)
                    .ToList(),
                "perfil" => _usuariosFiltrados
                    .OrderBy(u => u.PerfilLabel)
                    .ThenBy(u => u.Nome)
                    .ToList(),
                _ => _usuariosFiltrados
                    .OrderByDescending(u => u.UltimoAcessoDate ?? DateTime.MinValue)
                    .ThenBy(u => u.Nome)
                    .ToList()
            };

            // With resetPage false the current page is kept and AplicarPagina clamps it if the
            // list shrank.
            if (resetPage) _paginaAtual = 1;
            AtualizarChipsFiltro();
            AplicarPagina();
        }

        private void AplicarPagina()
        {
            var total = _usuariosFiltrados.Count;
            // At least one page, so an empty list still shows page 1. Example: 12 users give
            // ceil(12 / 5) = 3 pages.
            var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
            // Corrects indexes pushed past either end by the Prev and Next buttons.
            _paginaAtual = Math.Clamp(_paginaAtual, 1, totalPages);

            var pageItems = _usuariosFiltrados
                .Skip((_paginaAtual - 1) * PageSize)
                .Take(PageSize)
                .ToList();

            GridUsuarios.ItemsSource = pageItems;
            TbPaginaAtual.Text = _paginaAtual.ToString();

            // Example: 12 users on page 3 give inicio 11 and fim min(12, 11 + 2 - 1) = 12, shown
            // as "Mostrando 11 a 12 de 12 usuários"; with 5 or fewer only the count is shown, in
            // singular or plural.
            var inicio = total == 0 ? 0 : ((_paginaAtual - 1) * PageSize) + 1;
            var fim = total == 0 ? 0 : Math.Min(total, inicio + pageItems.Count - 1);
            TbTotal.Text = total > PageSize
                ? $"Mostrando {inicio} a {fim} de {total} usuários"
                : $"{total} usuário{(total == 1 ? "" : "s")} encontrado{(total == 1 ? "" : "s")}";

            // Navigation buttons are enabled by position, so one page disables all four.
            BtnFirstPage.IsEnabled = _paginaAtual > 1;
            BtnPrevPage.IsEnabled = _paginaAtual > 1;
            BtnNextPage.IsEnabled = _paginaAtual < totalPages;
            BtnLastPage.IsEnabled = _paginaAtual < totalPages;
        }

        private void AtualizarChipsFiltro()
        {
            TbFiltroStatus.Text = _statusFiltro switch
            {
                "ativos" => "Status: Ativos",
                "inativos" => "Status: Inativos",
                _ => "Status: Todos"
            };

            TbFiltroPerfil.Text = _perfilFiltro switch
            {
                "ADMIN" => "Perfil: Administradores",
                "SECRETARIO" => "Perfil: Secretários",
                "PROFESSOR" => "Perfil: Professores",
                "TESOUREIRO" => "Perfil: Tesoureiros",
                _ => "Perfil: Todos"
            };
        }

        private void AplicarPermissoes()
        {
            var perfil = SessionService.Instance.Usuario?.Perfil;
            // Only these two profiles become read-only; any other profile, or no session user, can
            // edit.
            _somenteLeitura = perfil is "TESOUREIRO" or "PROFESSOR";

            BtnNovoUsuario.Visibility = _somenteLeitura ? Visibility.Collapsed : Visibility.Visible;
            BtnSalvar.Visibility = _somenteLeitura ? Visibility.Collapsed : Visibility.Visible;
            // This only hides the button; PreencherForm shows it for editable sessions and Limpar
            // hides it again.
            if (_somenteLeitura) BtnExcluirBtn.Visibility = Visibility.Collapsed;

            CmbPerfil.IsEnabled = !_somenteLeitura;
            CmbClasse.IsEnabled = !_somenteLeitura;
            TxtNome.IsReadOnly = _somenteLeitura;
            TxtEmail.IsReadOnly = _somenteLeitura;
            PwdSenha.IsEnabled = !_somenteLeitura;
            CbAtivo.IsEnabled = !_somenteLeitura;
            BtnAvatarText.IsEnabled = !_somenteLeitura;
            BtnRemoverFoto.IsEnabled = !_somenteLeitura;
        }

        /// <summary>
        /// Each keystroke refilters and goes back to page 1.
        /// </summary>
        private void TxtBusca_Changed(object sender, TextChangedEventArgs e) => AplicarFiltro(resetPage: true);
        private void Filtro_Changed(object sender, SelectionChangedEventArgs e) => AplicarFiltro(resetPage: true);

        private void BtnFiltros_Click(object sender, RoutedEventArgs e)
        {
            // A new menu is built on every click; headers are added disabled so they cannot be
            // clicked.
            var menu = new ContextMenu
            {
                PlacementTarget = BtnFiltros,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };

            AddHeader(menu, "Status");
            AddFilterItem(menu, "Todos", () => _statusFiltro = "todos");
            AddFilterItem(menu, "Ativos", () => _statusFiltro = "ativos");
            AddFilterItem(menu, "Inativos", () => _statusFiltro = "inativos");
            menu.Items.Add(new Separator());

            AddHeader(menu, "Perfil");
            AddFilterItem(menu, "Todos os perfis", () => _perfilFiltro = "todos");
            AddFilterItem(menu, "Administradores", () => _perfilFiltro = "ADMIN");
            AddFilterItem(menu, "Secretários", () => _perfilFiltro = "SECRETARIO");
            AddFilterItem(menu, "Professores", () => _perfilFiltro = "PROFESSOR");
            AddFilterItem(menu, "Tesoureiros", () => _perfilFiltro = "TESOUREIRO");

            menu.IsOpen = true;
        }

        private static void AddHeader(ContextMenu menu, string text)
        {
            menu.Items.Add(new MenuItem
            {
                Header = text,
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold
            });
        }

        /// <summary>
        /// apply sets the filter field first, then the list is refiltered from page 1.
        /// </summary>
        private void AddFilterItem(ContextMenu menu, string text, Action apply)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) =>
            {
                apply();
                AplicarFiltro(resetPage: true);
            };
            menu.Items.Add(item);
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection is ignored, so the form keeps its values.
            if (GridUsuarios.SelectedItem is UsuarioVM u)
                PreencherForm(u);
        }

        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            // The row's edit button carries its user in Tag.
            if ((sender as Button)?.Tag is UsuarioVM u)
                PreencherForm(u);
        }

        /// <summary>
        /// Switches the form to edit mode; the password box is emptied, and leaving it blank on
        /// save sends Senha as null.
        /// </summary>
        private void PreencherForm(UsuarioVM u)
        {
            _selecionado = u;
            TbFormTitle.Text = "Editar Usuário";
            TbFormSubtitle.Text = "Atualize as informações do usuário.";
            BtnAvatarText.Content = "Alterar foto";
            TxtNome.Text = u.Nome;
            TxtEmail.Text = u.Email;
            PwdSenha.Password = "";
            LbSenha.Text = "Nova Senha (deixe em branco para manter)";
            CbAtivo.IsChecked = u.Ativo;
            StatusPanel.Visibility = Visibility.Visible;

            // Selects the item whose Tag equals Perfil; if none matches, the previous selection
            // stays.
            foreach (ComboBoxItem item in CmbPerfil.Items)
            {
                if (item.Tag?.ToString() == u.Perfil) { CmbPerfil.SelectedItem = item; break; }
            }

            // An empty ClasseId selects the placeholder; a class missing from the list leaves the
            // combo with no selection, which save treats as no class.
            var itens = CmbClasse.ItemsSource as IEnumerable<ClasseDto>;
            CmbClasse.SelectedItem = string.IsNullOrEmpty(u.ClasseId)
                ? CmbClasse.Items[0]
                : itens?.FirstOrDefault(c => c.Id == u.ClasseId);

            // Drops any photo picked while a previous user was in the form.
            _fotoTempPath = null;
            CarregarAvatar(u.Nome, u.FotoPerfilUrl ?? u.FotoPerfil);
            BtnExcluirBtn.Visibility = _somenteLeitura ? Visibility.Collapsed : Visibility.Visible;
            BtnExcluirBtn.Content = u.Ativo ? "Desativar Usuário" : "Reativar Usuário";
            // FindResource throws if either style key is absent from the resources.
            BtnExcluirBtn.Style = (Style)FindResource(u.Ativo ? "BtnDanger" : "BtnPrimary");
            // Runs last so read-only sessions get disabled fields after they have been filled.
            AplicarPermissoes();
        }

        /// <summary>
        /// Order on save: validate, check the status rules, reactivate if asked, create or update,
        /// link the class for professors, upload the photo, deactivate last, then clear and reload.
        /// </summary>
        private async void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (_somenteLeitura)
            {
                EbdDialog.ShowWarning("Seu perfil pode visualizar usuários, mas não editar cadastros.", "Atenção");
                return;
            }

            if (string.IsNullOrWhiteSpace(TxtNome.Text)) { EbdDialog.ShowWarning("Informe o nome.", "Atenção"); return; }
            if (string.IsNullOrWhiteSpace(TxtEmail.Text)) { EbdDialog.ShowWarning("Informe o e-mail.", "Atenção"); return; }
            // A password is required only when creating.
            if (_selecionado == null && string.IsNullOrWhiteSpace(PwdSenha.Password))
            { EbdDialog.ShowWarning("Informe a senha.", "Atenção"); return; }

            var perfil = (CmbPerfil.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            if (string.IsNullOrEmpty(perfil)) { EbdDialog.ShowWarning("Selecione o perfil.", "Atenção"); return; }

            var classeId = (CmbClasse.SelectedItem as ClasseDto)?.Id;
            // The placeholder's empty Id becomes null, meaning no class.
            if (string.IsNullOrEmpty(classeId)) classeId = null;

            // The early returns inside the try still pass through finally, which hides the
            // indicator.
            FormLoading.Visibility = Visibility.Visible;
            var ativo = CbAtivo.IsChecked ?? false;
            try
            {
                // An inactive user left unchecked cannot be edited; Ativo must be ticked, which
                // reactivates first.
                if (_selecionado != null && !_selecionado.Ativo && !ativo)
                {
                    EbdDialog.ShowWarning("Reative o usuário antes de salvar alterações.", "Atenção");
                    return;
                }
                // The logged-in user cannot deactivate themselves here either, as in
                // DesativarUsuarioAsync.
                if (_selecionado != null && _selecionado.Ativo && !ativo && _selecionado.Id == SessionService.Instance.Usuario?.Id)
                {
                    EbdDialog.ShowWarning("Você não pode desativar o próprio usuário logado.", "Atenção");
                    return;
                }
                if (_selecionado != null && !_selecionado.Ativo && ativo)
                {
                    await ApiService.Instance.ReativarUsuario(_selecionado.Id);
                }

                string? usuarioId;
                if (_selecionado != null)
                {
                    await ApiService.Instance.AtualizarUsuario(_selecionado.Id, new UsuarioUpdateRequest
                    {
                        Nome = TxtNome.Text.Trim(),
                        Email = TxtEmail.Text.Trim(),
                        Perfil = perfil,
                        Senha = string.IsNullOrWhiteSpace(PwdSenha.Password) ? null : PwdSenha.Password
                    });
                    usuarioId = _selecionado.Id;
                }
                else
                {
                    var resp = await ApiService.Instance.CriarUsuario(new UsuarioCreateRequest
                    {
                        Nome = TxtNome.Text.Trim(),
                        Email = TxtEmail.Text.Trim(),
                        Senha = PwdSenha.Password,
                        Perfil = perfil
                    });
                    // A missing response or Id leaves an empty string, which triggers a lookup by
                    // email, ignoring case, in the full user list.
                    usuarioId = resp?.Id ?? "";

                    if (string.IsNullOrWhiteSpace(usuarioId))
                    {
                        var lista = await ApiService.Instance.ListarUsuarios("todos");
                        usuarioId = lista?.Itens?.FirstOrDefault(u => u.Email.Equals(TxtEmail.Text.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? "";
                    }
                }

                // The user may already exist on the server when this throws; the catch only shows
                // the message.
                if (string.IsNullOrWhiteSpace(usuarioId))
                    throw new InvalidOperationException("Usuário salvo, mas a API não retornou o ID necessário para vincular classe ou foto.");

                // Vincular classe for PROFESSOR
                if (!string.IsNullOrEmpty(usuarioId) && perfil == "PROFESSOR")
                {
                    // The placeholder sends an empty list, so the professor's class links are
                    // cleared; non-professor profiles skip this call.
                    var classesIds = classeId != null ? new List<string> { classeId } : new List<string>();
                    await ApiService.Instance.AtualizarClassesDoUsuario(usuarioId!, new UsuarioClassesUpdateRequest
                    {
                        ClassesIds = classesIds
                    });
                }

                // Upload foto se selecionada
                if (!string.IsNullOrWhiteSpace(_fotoTempPath))
                {
                    var fotoResponse = await EnviarFotoUsuario(usuarioId, _fotoTempPath);
                    // The upload counts as confirmed only when the response has a Url or a
                    // FotoPerfil.
                    if (fotoResponse == null || (string.IsNullOrWhiteSpace(fotoResponse.Url) && string.IsNullOrWhiteSpace(fotoResponse.FotoPerfil)))
                        throw new InvalidOperationException("A API não confirmou o upload da foto do usuário.");

                    // Changes the session only when the saved user is the logged-in one.
                    AtualizarFotoUsuarioLogado(usuarioId, fotoResponse);
                }

                // Deactivation runs after the other changes have been sent, through the same call
                // the status button uses.
                if (_selecionado != null && _selecionado.Ativo && !ativo)
                {
                    await ApiService.Instance.ExcluirUsuario(_selecionado.Id);
                }

                _fotoTempPath = null;
                // The form is reset before the reload, and success is reported only after the
                // reload finishes.
                Limpar();
                await Carregar();
                EbdDialog.ShowSuccess("Usuário salvo com sucesso!", "Sucesso");
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
            finally { FormLoading.Visibility = Visibility.Collapsed; }
        }

        private async Task<FotoUploadResponse?> EnviarFotoUsuario(string userId, string filePath)
        {
            // The logged-in user's own photo goes through the upload for the current user; anyone
            // else's goes through the per-user upload.
            if (userId == SessionService.Instance.Usuario?.Id)
                return await ApiService.Instance.UploadMinhaFoto(filePath);

            return await ApiService.Instance.UploadFotoUsuario(userId, filePath);
        }

        /// <summary>
        /// Copies only non-blank fields, so a response that fills one of them keeps the other
        /// field's old value, then saves the session user.
        /// </summary>
        private static void AtualizarFotoUsuarioLogado(string userId, FotoUploadResponse? response)
        {
            var sessionUser = SessionService.Instance.Usuario;
            if (sessionUser == null || sessionUser.Id != userId || response == null)
                return;

            if (!string.IsNullOrWhiteSpace(response.FotoPerfil))
                sessionUser.FotoPerfil = response.FotoPerfil;
            if (!string.IsNullOrWhiteSpace(response.Url))
                sessionUser.FotoPerfilUrl = response.Url;

            SessionService.Instance.SalvarUsuario(sessionUser);
        }

        private async void BtnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (_somenteLeitura)
            {
                EbdDialog.ShowWarning("Seu perfil pode visualizar usuários, mas não alterar status.", "Atenção");
                return;
            }

            // Nothing happens in create mode.
            if (_selecionado == null) return;
            await AlternarStatusUsuarioAsync(_selecionado);
        }

        private async Task AlternarStatusUsuarioAsync(UsuarioVM usuario)
        {
            // The current Ativo state picks the action, and both ask for confirmation.
            if (usuario.Ativo)
                await DesativarUsuarioAsync(usuario, confirmar: true);
            else
                await ReativarUsuarioAsync(usuario, confirmar: true);
        }

        private async Task DesativarUsuarioAsync(UsuarioVM usuario, bool confirmar)
        {
            // Self-deactivation is refused before the confirmation dialog opens.
            if (usuario.Id == SessionService.Instance.Usuario?.Id)
            { EbdDialog.ShowWarning("Você não pode desativar o próprio usuário logado.", "Atenção"); return; }
            if (confirmar && !EbdDialog.Confirm($"Desativar '{usuario.Nome}'?", "Confirmar", "Desativar", "Cancelar")) return;

            try
            { await ApiService.Instance.ExcluirUsuario(usuario.Id); Limpar(); await Carregar(); }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
        }

        private async Task ReativarUsuarioAsync(UsuarioVM usuario, bool confirmar)
        {
            if (confirmar && !EbdDialog.Confirm($"Reativar '{usuario.Nome}'?", "Confirmar", "Reativar", "Cancelar")) return;

            try
            { await ApiService.Instance.ReativarUsuario(usuario.Id); Limpar(); await Carregar(); }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
        }

        private void BtnNovo_Click(object sender, RoutedEventArgs e)
        { _selecionado = null; GridUsuarios.SelectedItem = null; Limpar(); FocusAndSelect(TxtNome); }
        private void BtnLimpar_Click(object sender, RoutedEventArgs e) { _selecionado = null; Limpar(); }

        /// <summary>
        /// Create-mode defaults: first profile, placeholder class, Ativo ticked, status panel and
        /// delete button hidden.
        /// </summary>
        private void Limpar()
        {
            _selecionado = null;
            TbFormTitle.Text = "Novo Usuário";
            TbFormSubtitle.Text = "Preencha as informações do usuário.";
            BtnAvatarText.Content = "Adicionar foto";
            TxtNome.Text = ""; TxtEmail.Text = ""; PwdSenha.Password = ""; LbSenha.Text = "Senha *";
            CmbPerfil.SelectedIndex = 0; CmbClasse.SelectedIndex = 0;
            CbAtivo.IsChecked = true;
            StatusPanel.Visibility = Visibility.Collapsed;
            _fotoTempPath = null;
            CarregarAvatar("", null);
            BtnExcluirBtn.Visibility = Visibility.Collapsed;
            AplicarPermissoes();
        }

        private static void FocusAndSelect(TextBox textBox)
        {
            // BeginInvoke queues the focus, so it runs after the click handler has returned.
            textBox.Dispatcher.BeginInvoke(() =>
            {
                textBox.Focus();
                textBox.SelectAll();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void FormField_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter moves focus to the next field; an open ComboBox dropdown keeps Enter for
            // choosing an item, and Handled stops further handling of the key.
            if (e.Key != System.Windows.Input.Key.Enter) return;
            if (sender is ComboBox comboBox && comboBox.IsDropDownOpen) return;
            e.Handled = true;
            (sender as UIElement)?.MoveFocus(new System.Windows.Input.TraversalRequest(
                System.Windows.Input.FocusNavigationDirection.Next));
        }

        private void CmbPerfil_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // RowClasse can still be null while the XAML is loading; the class row shows only for
            // PROFESSOR.
            if (RowClasse == null) return;
            var tag = (CmbPerfil.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            RowClasse.Visibility = tag == "PROFESSOR" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CarregarAvatar(string nome, string? imagePathOrUrl)
        {
            // Initials are the first letters of up to two words, uppercased: "Ana Maria Souza"
            // gives "AM"; a blank name shows "+".
            TbAvatarIniciais.Text = string.IsNullOrWhiteSpace(nome) ? "+" :
                string.Join("", nome.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => p[0].ToString().ToUpper()));
            // The remove button appears whenever a path or URL is given, whether or not the image
            // loads.
            BtnRemoverFoto.Visibility = !string.IsNullOrWhiteSpace(imagePathOrUrl) ? Visibility.Visible : Visibility.Collapsed;
            var image = AvatarCache.Get(imagePathOrUrl);
            // A null image from AvatarCache gives a transparent fill.
            AvatarEllipse.Fill = image == null ? System.Windows.Media.Brushes.Transparent :
                new System.Windows.Media.ImageBrush(image) { Stretch = System.Windows.Media.Stretch.UniformToFill };
        }

        private void AvatarPicker_Click(object sender, RoutedEventArgs e)
        {
            // Abrir file dialog para selecionar foto
            var dialog = new OpenFileDialog
            {
                Title = "Selecionar foto do usuário",
                Filter = "Imagens (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp"
            };
            // Cancelling leaves the pending photo unchanged.
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // The edited copy's path is kept, not the original file; cancelling the editor or
                // getting no path keeps the previous choice.
                var editor = new PhotoEditorDialog(dialog.FileName) { Owner = Window.GetWindow(this) };
                if (editor.ShowDialog() != true || string.IsNullOrWhiteSpace(editor.EditedFilePath))
                    return;

                _fotoTempPath = editor.EditedFilePath;

                // Preview only; the file is uploaded on save.
                CarregarAvatar(TxtNome.Text, _fotoTempPath);
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro ao preparar foto"); }
        }

        private async void BtnRemoverFoto_Click(object sender, RoutedEventArgs e)
        {
            // The pending local photo is dropped at once, even if the confirmation below is
            // cancelled.
            _fotoTempPath = null;
            try
            {
                if (_selecionado != null && EbdDialog.Confirm("Remover a foto deste usuário?", "Remover foto", "Remover", "Cancelar"))
                {
                    if (SessionService.Instance.Usuario is { } eu && _selecionado.Id == eu.Id)
                    {
                        await ApiService.Instance.RemoverMinhaFoto();
                        // The session's photo would fill the gap in the reloaded list, and the shell
                        // shows it: it is cleared as the server's is.
                        eu.FotoPerfil = eu.FotoPerfilUrl = null;
                        SessionService.Instance.SalvarUsuario(eu);
                    }
                    else
                        await ApiService.Instance.RemoverFotoUsuario(_selecionado.Id);
                    // Clearing the row's URL lets the redraw below show no image.
                    _selecionado.FotoPerfilUrl = null;
                }
                CarregarAvatar(_selecionado?.Nome ?? TxtNome.Text, _selecionado?.FotoPerfilUrl);
                // The reload also runs when the dialog was cancelled or the form is in create
                // mode.
                await Carregar();
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
        }

        private void BtnMaisOpcoes_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its user in Tag; the status item is built in either case
            // but added only for editable sessions.
            if (sender is not Button { Tag: UsuarioVM u }) return;
            // Mostrar menu simples
            var menu = new ContextMenu
            {
                PlacementTarget = (UIElement)sender,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };

            var editItem = new MenuItem
            {
                Header = "Editar",
                Icon = MenuIcon("M3,17.25V21H6.75L17.81,9.94L14.06,6.19L3,17.25M20.71,7.04C21.1,6.65 21.1,6 20.71,5.63L18.37,3.29C18,2.9 17.35,2.9 16.96,3.29L15.13,5.12L18.88,8.87L20.71,7.04Z")
            };
            // Edit and history stay available to read-only sessions.
            editItem.Click += (_, _) => PreencherForm(u);

            var historicoItem = new MenuItem
            {
                Header = "Histórico de acesso",
                Icon = MenuIcon("M13,3A9,9 0 0,0 4,12H1L4.89,15.89L4.96,16.03L9,12H6A7,7 0 0,1 13,5A7,7 0 0,1 20,12A7,7 0 0,1 13,19C11.07,19 9.32,18.21 8.06,16.94L6.64,18.36C8.27,20 10.5,21 13,21A9,9 0 0,0 22,12A9,9 0 0,0 13,3M12,8V13L16.28,15.54L17,14.33L13.5,12.25V8H12Z")
            };
            historicoItem.Click += async (_, _) => await MostrarHistoricoAsync(u);

            var statusItem = u.Ativo
                ? new MenuItem
                {
                    Header = "Desativar usuário",
                    Icon = MenuIcon("M12,2A10,10 0 0,1 22,12A10,10 0 0,1 12,22A10,10 0 0,1 2,12A10,10 0 0,1 12,2M12,4A8,8 0 0,0 4,12C4,13.85 4.63,15.55 5.68,16.91L16.91,5.68C15.55,4.63 13.85,4 12,4M12,20A8,8 0 0,0 20,12C20,10.15 19.37,8.45 18.32,7.09L7.09,18.32C8.45,19.37 10.15,20 12,20Z", "DangerBrush")
                }
                : new MenuItem
                {
                    Header = "Reativar usuário",
                    Icon = MenuIcon("M21,10.12H14.22L16.96,7.3C14.23,4.6 9.81,4.5 7.08,7.2C4.35,9.91 4.35,14.28 7.08,17C9.81,19.7 14.23,19.7 16.96,17C18.32,15.65 19,14.08 19,12.1H21C21,14.08 20.12,16.65 18.36,18.39C14.85,21.87 9.15,21.87 5.64,18.39C2.14,14.92 2.11,9.28 5.62,5.81C9.13,2.34 14.76,2.34 18.27,5.81L21,3V10.12Z", "SuccessBrush")
                };
            statusItem.Click += async (_, _) => await AlternarStatusUsuarioAsync(u);

            menu.Items.Add(editItem);
            menu.Items.Add(historicoItem);
            if (!_somenteLeitura)
            {
                menu.Items.Add(new Separator());
                menu.Items.Add(statusItem);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// The path data is parsed into the icon's geometry; FindResource throws if the brush key
        /// is missing.
        /// </summary>
        private object MenuIcon(string pathData, string brushKey = "TextBrush") => new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(pathData),
            Width = 16,
            Height = 16,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Fill = (System.Windows.Media.Brush)FindResource(brushKey)
        };

        private async Task MostrarHistoricoAsync(UsuarioVM usuario)
        {
            try
            {
                LoadingBar.Visibility = Visibility.Visible;
                // Yields once to the dispatcher so the loading bar can render before the modal
                // dialog blocks.
                await Task.Yield();
                var dialog = new HistoricoUsuarioDialog(usuario, null) { Owner = Window.GetWindow(this) };
                // Blocks until the dialog closes, and then finally hides the bar.
                dialog.ShowDialog();
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Histórico de acesso"); }
            finally { LoadingBar.Visibility = Visibility.Collapsed; }
        }

        private void BtnFirstPage_Click(object sender, RoutedEventArgs e) { _paginaAtual = 1; AplicarPagina(); }
        /// <summary>
        /// Prev and Next change the index unchecked; AplicarPagina clamps it, and the buttons are
        /// disabled at either end.
        /// </summary>
        private void BtnPrevPage_Click(object sender, RoutedEventArgs e) { _paginaAtual--; AplicarPagina(); }
        private void BtnNextPage_Click(object sender, RoutedEventArgs e) { _paginaAtual++; AplicarPagina(); }
        /// <summary>
        /// Computes the same page count as AplicarPagina, at least 1.
        /// </summary>
        private void BtnLastPage_Click(object sender, RoutedEventArgs e) { _paginaAtual = Math.Max(1, (int)Math.Ceiling(_usuariosFiltrados.Count / (double)PageSize)); AplicarPagina(); }
    }
}
