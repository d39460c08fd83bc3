/*
 * Runs the student page: it loads students for the current status filter and the class list from
 * the API at the same time, then filters by name search and class on the client and shows ten rows
 * per page. The full list lives in _todosAlunos, the filtered list in _alunosFiltrados and the
 * page number in _paginaAtual. SelecionarClasseFiltro keeps the chips, the class-filter combo and
 * the grid in step, and _sincronizandoFiltro stops the combo's own event from calling it again. A
 * side form creates or updates a student, holds a photo to upload on save, and deactivates or
 * reactivates students. Every change made on the server is followed by a full Carregar, and the
 * session profile decides what the user can change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using EBD_Ixvito.Views.Dialogs;

namespace EBD_Ixvito.Views.Pages
{
    public partial class AlunosPage : Page, IRefreshable
    {
        /// <summary>
        /// Reruns the full load. The status filter, the class filter and the search text sit in
        /// fields and controls that Carregar does not reset, so they survive a refresh.
        /// </summary>
        public async System.Threading.Tasks.Task RefreshAsync() => await Carregar();
        /// <summary>
        /// Unfiltered result of the last load, already limited by _statusFiltro. Chip counts and
        /// AplicarFiltro both read from it, and it is replaced as a whole on each load.
        /// </summary>
        private List<AlunoDto> _todosAlunos = new();
        private List<ClasseDto> _classes = new();
        /// <summary>
        /// The first chip is "Todas" with a null ClasseId; the rest follow _classes in order.
        /// </summary>
        private List<ClasseChipVM> _chips = new();
        /// <summary>
        /// True while code sets CmbFiltroClasse itself, so CmbFiltro_Changed ignores that change
        /// instead of calling SelecionarClasseFiltro again.
        /// </summary>
        private bool _sincronizandoFiltro;
        /// <summary>
        /// An empty string means no class filter. A null ClasseId from the "Todas" chip is turned
        /// into "" in SelecionarClasseFiltro.
        /// </summary>
        private string _filtroClasseId = "";
        private string _statusFiltro = "ativos";
        /// <summary>
        /// Null puts the form in new-student mode. Otherwise Salvar updates this student's Id and
        /// the status button acts on it.
        /// </summary>
        private AlunoDto? _alunoSelecionado;
        /// <summary>
        /// Local path of an edited photo, uploaded only after the next successful save. Filling or
        /// clearing the form drops it.
        /// </summary>
        private string? _fotoTempPath;

        // Paginação client-side
        private List<AlunoDto> _alunosFiltrados = new();
        /// <summary>
        /// Starts at 1. The paging buttons may push it out of range, and AplicarPagina clamps it
        /// back.
        /// </summary>
        private int _paginaAtual = 1;
        private const int PageSize = 10;
        /// <summary>
        /// True only for the TESOUREIRO profile. It makes the form fields read-only.
        /// </summary>
        private bool _somenteLeitura;
        /// <summary>
        /// ADMIN, SECRETARIO and PROFESSOR may create and edit students and their photos.
        /// </summary>
        private bool _podeSalvarAluno;
        /// <summary>
        /// Only ADMIN and SECRETARIO may deactivate or reactivate.
        /// </summary>
        private bool _podeAlterarStatusAluno;

        public AlunosPage()
        {
            InitializeComponent();

            // The callback runs when Enter is pressed in the field, as the comment on the
            // Responsáveis wiring shows. Here it moves focus to the next control.
            MaskHelper.Wire(TxtNome, MaskKind.None, () => MoveFocusFrom(TxtNome));
            // Formatação visual do telefone conforme digita.
            MaskHelper.Wire(TxtTelefone, MaskKind.Phone, () => MoveFocusFrom(TxtTelefone));
            MaskHelper.Wire(TxtEmail, MaskKind.None, () => MoveFocusFrom(TxtEmail));

            // Enter no último campo (Responsáveis) → Salvar.
            MaskHelper.Wire(TxtResponsaveis, MaskKind.None, () => BtnSalvar_Click(BtnSalvar, new RoutedEventArgs()));

            // Data loads on Loaded, not in the constructor. WPF can raise Loaded again when the
            // page is shown again, and each time it reloads.
            Loaded += async (_, _) => await Carregar();
        }

        private static void MoveFocusFrom(TextBox? tb)
        {
            // Does nothing when tb is null.
            tb?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        /// <summary>
        /// Fetches the data, then rebuilds both class combos and the chips, and last reapplies the
        /// kept class filter and search. If a call fails, the error is shown and the earlier lists
        /// stay, because the fields are only assigned after both awaits succeed.
        /// </summary>
        private async System.Threading.Tasks.Task Carregar()
        {
            LoadingBar.Visibility = Visibility.Visible;
            try
            {
                // Paraleliza as duas consultas — em vez de uma esperar a outra.
                var alunosTask  = ApiService.Instance.ListarAlunos(null, _statusFiltro);
                var classesTask = ApiService.Instance.ListarClasses();
                // WhenAll rethrows a failure of either call. After it completes, .Result does not
                // block.
                await System.Threading.Tasks.Task.WhenAll(alunosTask, classesTask);

                // A null response gives an empty list, so the page shows zero students instead of
                // failing.
                _todosAlunos = alunosTask.Result?.Itens ?? new List<AlunoDto>();
                _classes     = classesTask.Result?.Itens ?? new List<ClasseDto>();
                // The profile is read again on every load, so permission changes in the session
                // apply on the next refresh.
                AplicarPermissoes();

                // Sincroniza o ComboBox "Filtrar por classe" ao filtro atual (chips).
                var filtroItens = new List<object> { new ClasseDto { Id = "", Nome = "Todas as classes" } };
                filtroItens.AddRange(_classes.Cast<object>());
                // Without the flag, setting ItemsSource and index 0 would fire CmbFiltro_Changed
                // with "". That would overwrite _filtroClasseId before SelecionarClasseFiltro
                // reapplies it below.
                _sincronizandoFiltro = true;
                CmbFiltroClasse.ItemsSource = filtroItens;
                // Index 0 is only temporary; SelecionarClasseFiltro at the end selects the real
                // filter.
                CmbFiltroClasse.SelectedIndex = 0; // nenhum filtro por padrão
                _sincronizandoFiltro = false;

                // ComboBox do form: lista simples de classes
                // The open form keeps its class. The list is swapped with the handler off, so the
                // swap doesn't clear Responsáveis.
                var classeDoForm = (CmbClasse.SelectedItem as ClasseDto)?.Id;
                CmbClasse.SelectionChanged -= CmbClasse_SelectionChanged;
                CmbClasse.ItemsSource = _classes;
                // If the form's class is no longer in the list, FirstOrDefault returns null and
                // the form's class combo is left with no selection.
                CmbClasse.SelectedItem = _classes.FirstOrDefault(c => c.Id == classeDoForm);
                CmbClasse.SelectionChanged += CmbClasse_SelectionChanged;

                // Chips de classe (filtro por classe)
                _chips = new List<ClasseChipVM> {
                    new() { ClasseId = null, Nome = "Todas", Count = _todosAlunos.Count, IsSelected = true }
                };
                // Counts come from the status-filtered list. With "ativos", a class with 3 active
                // and 2 inactive students shows 3, and "Todas" shows the list's total.
                _chips.AddRange(_classes.Select(c => new ClasseChipVM
                {
                    ClasseId   = c.Id,
                    Nome       = c.Nome,
                    Count      = _todosAlunos.Count(a => a.ClasseId == c.Id)
                }));
                ChipsClasses.ItemsSource = _chips;

                // A reload keeps the class filter and the search text, and applies both again.
                SelecionarClasseFiltro(_filtroClasseId, selecionarNoForm: false);
            }
            catch (System.Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
            finally { LoadingBar.Visibility = Visibility.Collapsed; }
        }

        // ------------------ FILTROS + PAGINAÇÃO ------------------
        private void AplicarFiltro(bool resetPage = false)
        {
            // Lower-cased substring match: a search of "ana" matches "Mariana". An empty search
            // lets every student through.
            var busca = (TxtBusca.Text ?? "").Trim().ToLower();
            var classeId = _filtroClasseId;

            // The name test and the class test must both pass. An empty classeId skips the class
            // test.
            _alunosFiltrados = _todosAlunos.Where(a =>
                (string.IsNullOrEmpty(busca) || a.Nome.ToLower().Contains(busca)) &&
                (string.IsNullOrEmpty(classeId) || a.ClasseId == classeId)
            ).ToList();

            // New filters start at page 1. Without resetPage the current page is kept and clamped
            // in AplicarPagina.
            if (resetPage) _paginaAtual = 1;
            AplicarPagina();
        }

        private void AplicarPagina()
        {
            var total = _alunosFiltrados.Count;
            // The page count is at least 1, so an empty result still shows page 1. Example: 23
            // students give ceil(2.3) = 3 pages.
            var totalPaginas = System.Math.Max(1, (int)System.Math.Ceiling(total / (double)PageSize));
            // Brings back a page number that the buttons or a smaller result pushed out of range.
            // Page 5 with 3 pages becomes 3.
            _paginaAtual = System.Math.Clamp(_paginaAtual, 1, totalPaginas);

            var pagina = _alunosFiltrados
                .Skip((_paginaAtual - 1) * PageSize)
                .Take(PageSize)
                .ToList();

            GridAlunos.ItemsSource = pagina;

            TbPaginaAtual.Text = _paginaAtual.ToString();
            // Example: 23 students on page 3 give inicio = 21 and fim = min(23, 21 + 3 - 1) = 23,
            // so the text reads "Mostrando 21 a 23 de 23 alunos".
            int inicio = total == 0 ? 0 : (_paginaAtual - 1) * PageSize + 1;
            int fim    = total == 0 ? 0 : System.Math.Min(total, inicio + pagina.Count - 1);
            // The range text appears only when there is more than one page's worth. Otherwise the
            // count is pluralised: 1 gives "1 aluno encontrado" and 0 gives "0 alunos
            // encontrados".
            TbTotal.Text = total > PageSize
                ? $"Mostrando {inicio} a {fim} de {total} alunos"
                : $"{total} aluno{(total != 1 ? "s" : "")} encontrado{(total != 1 ? "s" : "")}";

            // First and Prev are disabled on page 1, and Next and Last on the final page.
            BtnFirstPage.IsEnabled = _paginaAtual > 1;
            BtnPrevPage.IsEnabled  = _paginaAtual > 1;
            BtnNextPage.IsEnabled  = _paginaAtual < totalPaginas;
            BtnLastPage.IsEnabled  = _paginaAtual < totalPaginas;
        }

        // Centraliza o filtro de classe: usado pelos chips e pelo combo.
        // selecionarNoForm: true = também seleciona a classe no combo do form (se nenhum aluno aberto); false = só filtra.
        private void SelecionarClasseFiltro(string? classeId, bool selecionarNoForm)
        {
            // Null and "" both mean no filter from here on.
            _filtroClasseId = classeId ?? "";

            // Chips: destaca o selecionado
            foreach (var chip in _chips)
                chip.IsSelected = (chip.ClasseId ?? "") == _filtroClasseId;

            // Combo "Filtrar por classe" reflete o mesmo filtro
            _sincronizandoFiltro = true;
            // Index 0 is the "Todas as classes" entry added in Carregar.
            if (string.IsNullOrEmpty(_filtroClasseId))
                CmbFiltroClasse.SelectedIndex = 0;
            else
                CmbFiltroClasse.SelectedItem = _classes.FirstOrDefault(c => c.Id == _filtroClasseId);
            _sincronizandoFiltro = false;

            // Combo "Selecionar classe" do form: só muda quando nenhum aluno está aberto
            if (selecionarNoForm && !string.IsNullOrEmpty(_filtroClasseId) && _alunoSelecionado == null)
                CmbClasse.SelectedItem = _classes.FirstOrDefault(c => c.Id == _filtroClasseId);

            // Every change of class filter goes back to page 1.
            AplicarFiltro(resetPage: true);
        }

        private void Chip_Click(object sender, MouseButtonEventArgs e)
        {
            // Each chip's DataContext is its ClasseChipVM. With selecionarNoForm true, the form's
            // class is also set when no student is open.
            if ((sender as FrameworkElement)?.DataContext is ClasseChipVM chip)
                SelecionarClasseFiltro(chip.ClasseId, selecionarNoForm: true);
        }

        private void TxtBusca_Changed(object sender, TextChangedEventArgs e)
        {
            // Skips changes before the page is loaded. Carregar applies the search text anyway
            // through SelecionarClasseFiltro.
            if (!IsLoaded) return;
            AplicarFiltro(resetPage: true);
        }

        private void CmbFiltro_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A change made by SelecionarClasseFiltro or Carregar has already been applied.
            if (_sincronizandoFiltro) return;
            var selId = (CmbFiltroClasse.SelectedItem as ClasseDto)?.Id ?? ""; // "" = "Todas as classes"
            SelecionarClasseFiltro(selId, selecionarNoForm: false);
        }

        private void GridAlunos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection, such as after the grid's ItemsSource is replaced, leaves the
            // form as it is.
            if (GridAlunos.SelectedItem is AlunoDto aluno)
                PreencherForm(aluno);
        }

        private void BtnNovo_Click(object sender, RoutedEventArgs e)
        {
            // Users without save permission never reach new-student mode.
            if (!_podeSalvarAluno)
            {
                EbdDialog.ShowWarning("Seu perfil pode visualizar alunos, mas não editar cadastros.", "Atenção");
                return;
            }
            _alunoSelecionado = null;
            LimparForm();
            TbFormTitle.Text = "Novo Aluno";
            BtnExcluirDetalhe.Visibility = Visibility.Collapsed;
        }

        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            // The row button's Tag holds that row's AlunoDto.
            if ((sender as Button)?.Tag is AlunoDto aluno)
                PreencherForm(aluno);
        }

        /// <summary>
        /// Has no permission check, so any user can open a student to view it. AplicarPermissoes at
        /// the end makes the fields read-only where the profile requires it.
        /// </summary>
        private void PreencherForm(AlunoDto aluno)
        {
            _alunoSelecionado = aluno;
            TbFormTitle.Text = "Editar Aluno";
            TxtNome.Text     = aluno.Nome;
            // DataNascimento arrives as a string. If it can't be parsed, the date picker is left
            // empty.
            DpNascimento.SelectedDate = System.DateTime.TryParse(aluno.DataNascimento, out var d) ? d : (System.DateTime?)null;
            TxtTelefone.Text = aluno.Telefone ?? "";
            TxtEmail.Text    = aluno.Email ?? "";
            TxtResponsaveis.Text = aluno.Responsaveis ?? "";
            AtualizarAvatar(aluno.Nome, aluno.FotoPerfilUrl);
            _fotoTempPath = null;
            // Anything other than "F", including null, selects the first item.
            CmbSexo.SelectedIndex = aluno.Sexo == "F" ? 1 : 0;
            // TxtResponsaveis was filled above, so if the new class is not a children's class the
            // SelectionChanged handler clears it. The explicit call below covers a class equal to
            // the previous one, where no event fires.
            CmbClasse.SelectedItem = _classes.FirstOrDefault(c => c.Id == aluno.ClasseId);
            AtualizarResponsaveisVisibilidade();
            // Escolaridade is matched by the item's display text; none, or a value with no
            // matching text, selects the blank item instead of keeping the previous student's.
            CmbEscolaridade.SelectedIndex = 0;
            // Items are compared by their Content text, so the request's Escolaridade must match
            // that text exactly.
            foreach (ComboBoxItem it in CmbEscolaridade.Items)
                if (it.Content?.ToString() == (aluno.Escolaridade ?? "")) { CmbEscolaridade.SelectedItem = it; break; }
            // Shown only to users who may change status. The text and style follow the student's
            // current Ativo value.
            BtnExcluirDetalhe.Visibility = _podeAlterarStatusAluno ? Visibility.Visible : Visibility.Collapsed;
            BtnExcluirDetalhe.Content = aluno.Ativo ? "Desativar Aluno" : "Reativar Aluno";
            BtnExcluirDetalhe.Style = (Style)FindResource(aluno.Ativo ? "BtnDanger" : "BtnPrimary");
            // Runs again so read-only state and the status button's visibility match the profile
            // after the changes above.
            AplicarPermissoes();
        }

        private void LimparForm()
        {
            TxtNome.Text = "";
            DpNascimento.SelectedDate = null;
            TxtTelefone.Text = "";
            TxtEmail.Text = "";
            TxtResponsaveis.Text = "";
            CmbSexo.SelectedIndex = 0;
            // Index -1 clears the class and fires SelectionChanged. The explicit call at the end
            // covers the case where no class was selected before.
            CmbClasse.SelectedIndex = -1;
            CmbEscolaridade.SelectedIndex = 0;
            _fotoTempPath = null;
            // An empty name shows "+" and hides the remove-photo button.
            AtualizarAvatar("", null);
            AtualizarResponsaveisVisibilidade();
        }

        /// <summary>
        /// Checks permission, name and class first, then creates or updates the student, uploads
        /// any pending photo and reloads. Any API error is shown and the form keeps its contents.
        /// </summary>
        private async void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (!_podeSalvarAluno)
            {
                EbdDialog.ShowWarning("Seu perfil pode visualizar alunos, mas não editar cadastros.", "Atenção");
                return;
            }
            if (string.IsNullOrWhiteSpace(TxtNome.Text)) { EbdDialog.ShowWarning("Informe o nome.", "Atenção"); return; }
            if (CmbClasse.SelectedItem is not ClasseDto classe) { EbdDialog.ShowWarning("Selecione uma classe.", "Atenção"); return; }

            LoadingBar.Visibility = Visibility.Visible;
            try
            {
                // The sex code comes from the selected item's Tag and falls back to "M" when
                // nothing is selected.
                var sexo = (CmbSexo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "M";
                var req = new AlunoCreateRequest
                {
                    Nome           = TxtNome.Text.Trim(),
                    Sexo           = sexo,
                    DataNascimento = DpNascimento.SelectedDate?.ToString("yyyy-MM-dd"),
                    Telefone       = NullIfEmpty(TxtTelefone.Text),
                    Email          = NullIfEmpty(TxtEmail.Text),
                    Responsaveis   = ResponsaveisPanel.Visibility == Visibility.Visible ? NullIfEmpty(TxtResponsaveis.Text) : null,
                    Escolaridade   = (CmbEscolaridade.SelectedItem as ComboBoxItem)?.Content?.ToString() is { Length: > 0 } esc ? esc : null,
                    ClasseId       = classe.Id
                };

                string alunoId;
                // Whether to update or create depends only on whether a student is open.
                if (_alunoSelecionado != null)
                {
                    await ApiService.Instance.AtualizarAluno(_alunoSelecionado.Id, req);
                    alunoId = _alunoSelecionado.Id;
                }
                else
                {
                    var resp = await ApiService.Instance.CriarAluno(req);
                    // A null response or a response without an Id gives "", and the photo upload
                    // below is skipped.
                    alunoId = resp?.Id ?? "";
                }

                if (!string.IsNullOrWhiteSpace(alunoId) && !string.IsNullOrWhiteSpace(_fotoTempPath))
                    await ApiService.Instance.UploadFotoAluno(alunoId, _fotoTempPath);

                // The reload keeps the form open. _alunoSelecionado still points at the object
                // from before the reload.
                await Carregar();
                _fotoTempPath = null;
                EbdDialog.ShowSuccess("Salvo com sucesso!", "Sucesso");
            }
            catch (System.Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
            finally { LoadingBar.Visibility = Visibility.Collapsed; }
        }

        private async void BtnExcluirDetalhe_Click(object sender, RoutedEventArgs e)
        {
            if (!_podeAlterarStatusAluno)
            {
                EbdDialog.ShowWarning("Seu perfil pode editar alunos permitidos, mas não alterar status.", "Atenção");
                return;
            }
            // With no open student, the button has nothing to act on.
            if (_alunoSelecionado == null) return;
            if (_alunoSelecionado.Ativo)
                await DesativarAlunoAsync(_alunoSelecionado);
            else
                await ReativarAlunoAsync(_alunoSelecionado);
        }

        // ------------------ FOTO ------------------
        private void BtnSelecionarFoto_Click(object sender, RoutedEventArgs e)
        {
            if (!_podeSalvarAluno)
            {
                EbdDialog.ShowWarning("Seu perfil pode visualizar alunos, mas não alterar foto.", "Atenção");
                return;
            }
            var dlg = new OpenFileDialog
            {
                Title = "Selecionar foto do aluno",
                Filter = "Imagens (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
                Multiselect = false
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                var fileInfo = new System.IO.FileInfo(dlg.FileName);
                // 20 × 1024 × 1024 = 20,971,520 bytes, checked on the original file before the
                // editor opens.
                if (fileInfo.Length > 20 * 1024 * 1024)
                {
                    EbdDialog.ShowWarning("A imagem original deve ter no máximo 20 MB.", "Atenção");
                    return;
                }

                var editor = new PhotoEditorDialog(dlg.FileName) { Owner = Window.GetWindow(this) };
                // Cancelling, or getting no output path, keeps the current avatar and any earlier
                // pending photo.
                if (editor.ShowDialog() != true || string.IsNullOrWhiteSpace(editor.EditedFilePath)) return;

                // The edited file is only held locally until Salvar uploads it.
                _fotoTempPath = editor.EditedFilePath;
                AtualizarAvatar(TxtNome.Text, _fotoTempPath);
                BtnRemoverFoto.Visibility = Visibility.Visible;
            }
            catch (System.Exception ex) { EbdDialog.ShowError(ex.Message, "Erro ao preparar foto"); }
        }

        private void AvatarPicker_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Goes through the same handler, so the permission check and size limit still apply.
            BtnSelecionarFoto_Click(sender, e);
        }

        // ------------------ RESPONSÁVEIS (condicional à classe Criança) ------------------
        private void CmbClasse_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarResponsaveisVisibilidade();
        }

        private void AtualizarResponsaveisVisibilidade()
        {
            var classe = CmbClasse.SelectedItem as ClasseDto;
            // Joins class name and age-group name and lower-cases them. For example, "Juniores"
            // contains "junior" and "Criança" contains "crian", so the Responsáveis panel appears.
            var nome = ((classe?.Nome ?? "") + " " + (classe?.FaixaEtariaNome ?? "")).ToLowerInvariant();
            var isCrianca = nome.Contains("crian") || nome.Contains("infantil") || nome.Contains("junior");
            ResponsaveisPanel.Visibility = isCrianca ? Visibility.Visible : Visibility.Collapsed;
            // Hiding the panel discards any typed Responsáveis, so switching to an adult class and
            // back loses that text.
            if (!isCrianca) TxtResponsaveis.Text = "";
        }

        // ------------------ PAGINAÇÃO ------------------
        private void BtnFirstPage_Click(object sender, RoutedEventArgs e)  { _paginaAtual = 1; AplicarPagina(); }
        /// <summary>
        /// May drop to 0 if called on page 1; AplicarPagina clamps it back to 1.
        /// </summary>
        private void BtnPrevPage_Click(object sender, RoutedEventArgs e)   { _paginaAtual--; AplicarPagina(); }
        private void BtnNextPage_Click(object sender, RoutedEventArgs e)   { _paginaAtual++; AplicarPagina(); }
        /// <summary>
        /// Same page-count formula as AplicarPagina. For 23 students this gives page 3.
        /// </summary>
        private void BtnLastPage_Click(object sender, RoutedEventArgs e)   { _paginaAtual = System.Math.Max(1, (int)System.Math.Ceiling(_alunosFiltrados.Count / (double)PageSize)); AplicarPagina(); }

        /// <summary>
        /// Always drops the pending photo. For an open student it also asks, then deletes the
        /// server photo. Either way the avatar falls back to the stored photo or to initials.
        /// </summary>
        private async void BtnRemoverFoto_Click(object sender, RoutedEventArgs e)
        {
            if (!_podeSalvarAluno)
            {
                EbdDialog.ShowWarning("Seu perfil pode visualizar alunos, mas não alterar foto.", "Atenção");
                return;
            }
            try
            {
                _fotoTempPath = null;
                if (_alunoSelecionado != null && EbdDialog.Confirm("Remover a foto de perfil deste aluno?", "Remover foto", "Remover", "Cancelar"))
                {
                    await ApiService.Instance.RemoverFotoAluno(_alunoSelecionado.Id);
                    // Updating the local object lets the avatar and a later PreencherForm reflect
                    // the removal without a reload.
                    _alunoSelecionado.FotoPerfilUrl = null;
                }
                AtualizarAvatar(_alunoSelecionado?.Nome ?? TxtNome.Text, _alunoSelecionado?.FotoPerfilUrl);
            }
            catch (System.Exception ex) { EbdDialog.ShowError(ex.Message, "Erro ao remover foto"); }
        }

        private void AtualizarAvatar(string? nome, string? imagePathOrUrl)
        {
            // Initials are set every time. The fill is reset first, so a failed load leaves no
            // image from the previous call.
            TbAvatarIniciais.Text = GerarIniciais(nome);
            var temFoto = !string.IsNullOrWhiteSpace(imagePathOrUrl);
            BtnRemoverFoto.Visibility = temFoto ? Visibility.Visible : Visibility.Collapsed;
            AvatarEllipse.Fill = Brushes.Transparent;
            if (!temFoto) return;
            try
            {
                // A path that exists on disk is loaded as a file; anything else is treated as a
                // URI.
                var isLocal = System.IO.File.Exists(imagePathOrUrl);
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // Bypasses WPF's image cache, so a file re-edited at the same path shows its new
                // content.
                bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                if (isLocal)
                {
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards, and this is what allows Freeze below.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.UriSource = new System.Uri(System.IO.Path.GetFullPath(imagePathOrUrl!), System.UriKind.Absolute);
                }
                else
                {
                    bmp.UriSource = new System.Uri(imagePathOrUrl!, System.UriKind.RelativeOrAbsolute);
                    // A remote download that fails later clears the fill through
                    // Dispatcher.Invoke.
                    bmp.DownloadFailed += (_, _) => Dispatcher.Invoke(() => AvatarEllipse.Fill = Brushes.Transparent);
                }
                bmp.EndInit();
                if (isLocal) bmp.Freeze();
                AvatarEllipse.Fill = new System.Windows.Media.ImageBrush(bmp) { Stretch = System.Windows.Media.Stretch.UniformToFill };
            }
            catch { AvatarEllipse.Fill = Brushes.Transparent; }
        }

        // ------------------ 3 PONTINHOS (estilo Classes/Professores) ------------------
        private void BtnMaisOpcoes_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must carry the row's AlunoDto, or no menu opens.
            if (sender is not Button btn || btn.Tag is not AlunoDto aluno) return;
            var menu = new ContextMenu { PlacementTarget = btn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var itemEditar = new MenuItem { Header = "Editar", Icon = MenuIcon("M3,17.25V21H6.75L17.81,9.94L14.06,6.19L3,17.25M20.71,7.04C21.1,6.65 21.1,6 20.71,5.63L18.37,3.29C18,2.9 17.35,2.9 16.96,3.29L15.13,5.12L18.88,8.87L20.71,7.04Z", "TextBrush") };
            itemEditar.Click += (_, _) => PreencherForm(aluno);
            menu.Items.Add(itemEditar);
            // Users who may not change status get a menu with only "Editar".
            if (!_podeAlterarStatusAluno)
            {
                menu.IsOpen = true;
                return;
            }
            menu.Items.Add(new Separator());
            // Only the action that fits the student's current status is offered.
            if (aluno.Ativo)
            {
                var itemInativar = new MenuItem { Header = "Desativar", Icon = MenuIcon("M12,2A10,10 0 0,1 22,12A10,10 0 0,1 12,22A10,10 0 0,1 2,12A10,10 0 0,1 12,2M12,4A8,8 0 0,0 4,12C4,13.85 4.63,15.55 5.68,16.91L16.91,5.68C15.55,4.63 13.85,4 12,4M12,20A8,8 0 0,0 20,12C20,10.15 19.37,8.45 18.32,7.09L7.09,18.32C8.45,19.37 10.15,20 12,20Z", "DangerBrush") };
                itemInativar.Click += async (_, _) => await DesativarAlunoAsync(aluno);
                menu.Items.Add(itemInativar);
            }
            else
            {
                var itemAtivar = new MenuItem { Header = "Reativar", Icon = MenuIcon("M21,10.12H14.22L16.96,7.3C14.23,4.6 9.81,4.5 7.08,7.2C4.35,9.91 4.35,14.28 7.08,17C9.81,19.7 14.23,19.7 16.96,17C18.32,15.65 19,14.08 19,12.1H21C21,14.08 20.12,16.65 18.36,18.39C14.85,21.87 9.15,21.87 5.64,18.39C2.14,14.92 2.11,9.28 5.62,5.81C9.13,2.34 14.76,2.34 18.27,5.81L21,3V10.12Z", "SuccessBrush") };
                itemAtivar.Click += async (_, _) => await ReativarAlunoAsync(aluno);
                menu.Items.Add(itemAtivar);
            }
            menu.IsOpen = true;
        }

        /// <summary>Ícone vetorial para itens do menu de contexto.</summary>
        private object MenuIcon(string pathData, string brushKey = "TextBrush")
        {
            // Builds a 16×16 vector icon from path markup, with a brush looked up in resources by
            // key.
            return new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(pathData),
                Width = 16,
                Height = 16,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Fill = (System.Windows.Media.Brush)FindResource(brushKey)
            };
        }

        /// <summary>
        /// Asks for confirmation, calls ExcluirAluno, resets the form if this student was open,
        /// then reloads. With the "ativos" filter the student drops out of the list.
        /// </summary>
        private async System.Threading.Tasks.Task DesativarAlunoAsync(AlunoDto aluno)
        {
            if (!_podeAlterarStatusAluno)
            {
                EbdDialog.ShowWarning("Seu perfil não pode desativar alunos.", "Atenção");
                return;
            }
            if (!EbdDialog.Confirm($"Desativar '{aluno.Nome}'? Ele deixa de aparecer nas listas, mas pode ser reativado depois.", "Desativar aluno", "Desativar", "Cancelar")) return;
            try
            {
                await ApiService.Instance.ExcluirAluno(aluno.Id);
                // Users who may change status are also in the save list, so NovoFormulario does
                // clear the form here.
                if (_alunoSelecionado?.Id == aluno.Id) NovoFormulario();
                await Carregar();
            }
            catch (System.Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
        }

        /// <summary>
        /// Reactivates without asking for confirmation and reports success only after the reload
        /// finishes.
        /// </summary>
        private async System.Threading.Tasks.Task ReativarAlunoAsync(AlunoDto aluno)
        {
            if (!_podeAlterarStatusAluno)
            {
                EbdDialog.ShowWarning("Seu perfil não pode reativar alunos.", "Atenção");
                return;
            }
            try
            {
                await ApiService.Instance.ReativarAluno(aluno.Id);
                await Carregar();
                EbdDialog.ShowSuccess($"'{aluno.Nome}' reativado.", "Sucesso");
            }
            catch (System.Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
        }

        private void NovoFormulario()
        {
            // Without save permission the form is left as it is.
            if (!_podeSalvarAluno)
                return;
            _alunoSelecionado = null;
            LimparForm();
            BtnExcluirDetalhe.Visibility = Visibility.Collapsed;
            TbFormTitle.Text = "Novo Aluno";
        }

        // ------------------ FILTRO (status: ativos / inativos / todos) ------------------
        private void BtnFiltro_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            var menu = new ContextMenu { PlacementTarget = btn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            AddFiltroItem(menu, "Ativos", "ativos");
            AddFiltroItem(menu, "Inativos (desativados)", "inativos");
            AddFiltroItem(menu, "Todos", "todos");
            menu.IsOpen = true;
        }

        private void AddFiltroItem(ContextMenu menu, string titulo, string status)
        {
            // The current status gets a check mark.
            var item = new MenuItem { Header = titulo, IsCheckable = true, IsChecked = _statusFiltro == status };
            // Changing status reloads from the API; the class filter and search text are kept.
            item.Click += async (_, _) => { _statusFiltro = status; await Carregar(); };
            menu.Items.Add(item);
        }

        private static string GerarIniciais(string? nome)
        {
            // "+" stands in when there is no name.
            if (string.IsNullOrWhiteSpace(nome)) return "+";
            // Uses the first letter of the first two words, upper-cased: "maria da silva" gives
            // "MD" and "Ana" gives "A".
            return string.Join("", nome.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => p[0].ToString().ToUpper()));
        }

        /// <summary>
        /// Blank or whitespace-only input becomes null, and anything else is trimmed.
        /// </summary>
        private static string? NullIfEmpty(string? s) =>
            string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        private void AplicarPermissoes()
        {
            // A missing user or profile gives "", which grants no save or status rights but leaves
            // the fields editable.
            var perfil = SessionService.Instance.Usuario?.Perfil ?? "";
            _somenteLeitura = perfil == "TESOUREIRO";
            _podeSalvarAluno = perfil == "ADMIN" || perfil == "SECRETARIO" || perfil == "PROFESSOR";
            _podeAlterarStatusAluno = perfil == "ADMIN" || perfil == "SECRETARIO";

            if (BtnNovoAluno != null)
                BtnNovoAluno.Visibility = _podeSalvarAluno ? Visibility.Visible : Visibility.Collapsed;

            if (BtnSalvar != null)
                BtnSalvar.Visibility = _podeSalvarAluno ? Visibility.Visible : Visibility.Collapsed;

            if (BtnLimpar != null)
                BtnLimpar.Visibility = _podeSalvarAluno ? Visibility.Visible : Visibility.Collapsed;

            // This only hides the button. PreencherForm decides when it is shown.
            if (BtnExcluirDetalhe != null && !_podeAlterarStatusAluno)
                BtnExcluirDetalhe.Visibility = Visibility.Collapsed;

            if (TxtNome != null) TxtNome.IsReadOnly = _somenteLeitura;
            if (TxtTelefone != null) TxtTelefone.IsReadOnly = _somenteLeitura;
            if (TxtEmail != null) TxtEmail.IsReadOnly = _somenteLeitura;
            if (TxtResponsaveis != null) TxtResponsaveis.IsReadOnly = _somenteLeitura;
            if (CmbSexo != null) CmbSexo.IsEnabled = !_somenteLeitura;
            if (DpNascimento != null) DpNascimento.IsEnabled = !_somenteLeitura;
            if (CmbClasse != null) CmbClasse.IsEnabled = !_somenteLeitura;
            if (CmbEscolaridade != null) CmbEscolaridade.IsEnabled = !_somenteLeitura;
            if (BtnSelecionarFoto != null) BtnSelecionarFoto.IsEnabled = !_somenteLeitura;
            if (AvatarPicker != null) AvatarPicker.IsEnabled = !_somenteLeitura;
            if (BtnRemoverFoto != null) BtnRemoverFoto.IsEnabled = !_somenteLeitura;
        }
    }
}
