/*
 * Shows a page of classes with a side form for creating, editing and deactivating them. Classes,
 * age groups and active teachers are loaded from ApiService in parallel and kept in page fields.
 * Every search or filter change runs AplicarFiltro and then AplicarPagina, which shows eight rows
 * at a time in the grid. The session user's profile sets a read-only mode that hides the editing
 * controls. The save and deactivate handlers check that mode again. After a save or a
 * deactivation, the form is cleared and all lists are reloaded.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace EBD_Ixvito.Views.Pages;

public partial class ClassesPage : Page, IRefreshable
{
    /// <summary>
    /// Reloads the same way the Loaded handler does, by running Carregar again.
    /// </summary>
    public async Task RefreshAsync() => await Carregar();

    private List<FaixaEtariaDto>  _faixas  = new();
    private List<ClasseDto>       _classes = new();
    /// <summary>
    /// Holds the search and menu-filter result in display order. Pagination only slices this list
    /// and never reads _classes directly.
    /// </summary>
    private List<ClasseDto>       _classesFiltradas = new();
    private List<UsuarioDto>      _professores = new();
    /// <summary>
    /// Null means the form is creating a new class. Otherwise a save updates the class with this
    /// Id.
    /// </summary>
    private ClasseDto?            _selecionada;
    private bool                  _somenteLeitura;
    /// <summary>
    /// An empty string means no filter. The professor filter also accepts "__sem_professor", which
    /// selects classes without a first teacher.
    /// </summary>
    private string                _filtroFaixaId = "";
    private string                _filtroProfessorId = "";
    private int                   _paginaAtual = 1;
    private const int             PageSize = 8;

    public ClassesPage()
    {
        InitializeComponent();
        // Data loads each time the page raises Loaded, not in the constructor.
        Loaded += async (_, _) => await Carregar();
    }

    private async Task Carregar()
    {
        LoadingBar.Visibility = Visibility.Visible;
        try
        {
            // Permissions are applied before the requests, so read-only mode is set even if
            // loading fails.
            AplicarPermissoes();
            // All three requests start before any await, so they run at the same time. If any of
            // them fails, Task.WhenAll throws into the catch below and the previous lists stay
            // unchanged.
            var tarefaClasses = ApiService.Instance.ListarClasses();
            var tarefaFaixas = ApiService.Instance.ListarFaixasEtarias();
            var tarefaProfessores = ApiService.Instance.ListarUsuarios("ativos");
            await Task.WhenAll(tarefaClasses, tarefaFaixas, tarefaProfessores);
            _classes = tarefaClasses.Result?.Itens ?? new();
            _faixas  = tarefaFaixas.Result?.Itens ?? new();
            // Only active users with profile PROFESSOR are kept, sorted by name. The teacher combo
            // box and the filter menu both use this list. A null result becomes an empty list.
            _professores = tarefaProfessores.Result?.Itens
                .Where(u => u.Perfil == "PROFESSOR" && u.Ativo)
                .OrderBy(u => u.Nome)
                .ToList() ?? new();
            // The open form keeps its age group and teacher across the new lists.
            var faixaId = CmbFaixa.SelectedValue;
            var professorId = (CmbProfessor.SelectedItem as UsuarioDto)?.Id;
            // Only active, non-hidden age groups are offered, in their display order.
            CmbFaixa.ItemsSource  = _faixas.Where(f => f.Ativo && !f.Oculta).OrderBy(f => f.OrdemExibicao).ToList();
            CmbProfessor.ItemsSource = _professores;
            CmbFaixa.SelectedValue = faixaId;
            // The teacher is matched again by Id, not by reference. A teacher missing from the new
            // list leaves the combo box empty.
            CmbProfessor.SelectedItem = _professores.FirstOrDefault(p => p.Id == professorId);
            // A reload always returns to the first page.
            AplicarFiltro(resetPage: true);
        }
        catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
        finally { LoadingBar.Visibility = Visibility.Collapsed; }
    }

    private void AplicarFiltro(bool resetPage = false)
    {
        // The search is trimmed and lowercased. An empty search matches every class. Null
        // descriptions and names are compared as empty strings.
        var busca = (TxtBuscaClasse.Text ?? "").Trim().ToLowerInvariant();
        _classesFiltradas = _classes
            .Where(c =>
                string.IsNullOrWhiteSpace(busca) ||
                c.Nome.ToLowerInvariant().Contains(busca) ||
                (c.Descricao ?? "").ToLowerInvariant().Contains(busca) ||
                (c.PrimeiroProfessorNome ?? "").ToLowerInvariant().Contains(busca) ||
                (c.FaixaEtariaNome ?? "").ToLowerInvariant().Contains(busca))
            .Where(c => string.IsNullOrEmpty(_filtroFaixaId) || c.FaixaEtariaId == _filtroFaixaId)
            .Where(c => _filtroProfessorId switch
            {
                "" => true,
                "__sem_professor" => string.IsNullOrEmpty(c.PrimeiroProfessorId),
                _ => c.PrimeiroProfessorId == _filtroProfessorId
            })
            .OrderBy(c => c.FaixaEtariaNome)
            .ThenBy(c => c.Nome)
            .ToList();

        if (resetPage) _paginaAtual = 1;
        AplicarPagina();
    }

    private void AplicarPagina()
    {
        var total = _classesFiltradas.Count;
        // 17 classes give ceil(17/8) = 3 pages. With 0 classes, Math.Max still gives 1, so page 1
        // is always valid.
        var totalPaginas = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
        // The clamp corrects a page pushed out of range by the Prev or Next buttons, or left
        // behind when a filter shrinks the list.
        _paginaAtual = Math.Clamp(_paginaAtual, 1, totalPaginas);

        var itens = _classesFiltradas
            .Skip((_paginaAtual - 1) * PageSize)
            .Take(PageSize)
            .ToList();

        GridClasses.ItemsSource = itens;
        TbPaginaAtual.Text = _paginaAtual.ToString();
        // Example with 17 classes: on page 2, inicio = 9 and fim = min(17, 9 + 8 - 1) = 16. On
        // page 3, inicio = 17 and fim = 17.
        var inicio = total == 0 ? 0 : ((_paginaAtual - 1) * PageSize) + 1;
        var fim = total == 0 ? 0 : Math.Min(total, inicio + itens.Count - 1);
        // Up to eight classes only the count is shown, with a Portuguese plural ending unless the
        // count is exactly 1. Above eight the visible range is shown.
        TbClassesTotal.Text = total > PageSize
            ? $"Mostrando {inicio} a {fim} de {total} classes"
            : $"{total} classe{(total == 1 ? "" : "s")} encontrada{(total == 1 ? "" : "s")}";

        BtnFirstPage.IsEnabled = _paginaAtual > 1;
        BtnPrevPage.IsEnabled = _paginaAtual > 1;
        BtnNextPage.IsEnabled = _paginaAtual < totalPaginas;
        BtnLastPage.IsEnabled = _paginaAtual < totalPaginas;
    }

    private void TxtBuscaClasse_Changed(object sender, TextChangedEventArgs e)
    {
        // Text changes before the page has loaded are ignored, because Carregar applies the filter
        // itself.
        if (IsLoaded) AplicarFiltro(resetPage: true);
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GridClasses.SelectedItem is ClasseDto c) PreencherForm(c);
    }

    private void AplicarPermissoes()
    {
        var perfil = SessionService.Instance.Usuario?.Perfil;
        // TESOUREIRO and PROFESSOR can only view. Any other profile, including a missing session
        // user, can edit.
        _somenteLeitura = perfil == "TESOUREIRO" || perfil == "PROFESSOR";
        BtnNovaClasse.Visibility = _somenteLeitura ? Visibility.Collapsed : Visibility.Visible;
        BtnSalvarClasse.Visibility = _somenteLeitura ? Visibility.Collapsed : Visibility.Visible;
        // This only hides the delete button. PreencherForm shows it for an editable class and
        // Limpar hides it again.
        if (_somenteLeitura) BtnExcluirBtn.Visibility = Visibility.Collapsed;
        TxtNome.IsReadOnly = _somenteLeitura;
        TxtDescricao.IsReadOnly = _somenteLeitura;
        CmbFaixa.IsEnabled = !_somenteLeitura;
        CmbProfessor.IsEnabled = !_somenteLeitura;
    }

    private void BtnEditar_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is ClasseDto c) PreencherForm(c);
    }

    private void BtnMaisOpcoes_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag holds a ClasseDto opens the menu.
        if (sender is not Button { Tag: ClasseDto c } button) return;

        var menu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        var editItem = new MenuItem { Header = "Editar", Icon = MenuIcon("M3,17.25V21H6.75L17.81,9.94L14.06,6.19L3,17.25M20.71,7.04C21.1,6.65 21.1,6 20.71,5.63L18.37,3.29C18,2.9 17.35,2.9 16.96,3.29L15.13,5.12L18.88,8.87L20.71,7.04Z") };
        editItem.Click += (_, _) => PreencherForm(c);

        var deleteItem = new MenuItem { Header = "Desativar classe", Icon = MenuIcon("M12,2A10,10 0,1 0,12 22A10,10 0,0 0,12 2M7,11H17V13H7V11Z") };
        // The handler is attached even when the item is not shown. DesativarClasseAsync checks
        // read-only mode again anyway.
        deleteItem.Click += async (_, _) => await DesativarClasseAsync(c);

        menu.Items.Add(editItem);
        if (!_somenteLeitura)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(deleteItem);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds a 16×16 gray icon from SVG-style path data for a menu item.
    /// </summary>
    private static Path MenuIcon(string data) => new()
    {
        Data = Geometry.Parse(data),
        Width = 16,
        Height = 16,
        Stretch = Stretch.Uniform,
        Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B")),
        Margin = new Thickness(0, 0, 6, 0)
    };

    private void PreencherForm(ClasseDto c)
    {
        _selecionada = c;
        TbFormTitle.Text       = "Editar Classe";
        TxtNome.Text           = c.Nome;
        CmbFaixa.SelectedValue = c.FaixaEtariaId;
        // The teacher is found by Id among active professors. If the class's first teacher is not
        // in that list, the combo box stays empty and a save sends no ProfessorId.
        CmbProfessor.SelectedItem = _professores.FirstOrDefault(p => p.Id == c.PrimeiroProfessorId);
        TxtDescricao.Text      = c.Descricao ?? "";
        // Delete visibility is set before AplicarPermissoes, which can only collapse it.
        BtnExcluirBtn.Visibility = _somenteLeitura ? Visibility.Collapsed : Visibility.Visible;
        AplicarPermissoes();
    }

    private void BtnNova_Click(object sender, RoutedEventArgs e)
    {
        _selecionada = null;
        // Clearing the grid selection lets the same row raise SelectionChanged again when it is
        // picked next time.
        GridClasses.SelectedItem = null;
        Limpar();
        FocusAndSelect(TxtNome);
    }

    private void BtnLimpar_Click(object sender, RoutedEventArgs e)
    {
        _selecionada = null;
        Limpar();
    }

    private void Limpar()
    {
        _selecionada = null;
        TbFormTitle.Text       = "Nova Classe";
        TxtNome.Text           = "";
        TxtDescricao.Text      = "";
        // An index of -1 clears the selection, so the save check on the age group fails until one
        // is chosen.
        CmbFaixa.SelectedIndex = -1;
        CmbProfessor.SelectedIndex = -1;
        BtnExcluirBtn.Visibility = Visibility.Collapsed;
        AplicarPermissoes();
    }

    private static void FocusAndSelect(TextBox textBox)
    {
        // Focus is deferred to Input priority so it runs after the pending form changes have been
        // processed.
        textBox.Dispatcher.BeginInvoke(new Action(() =>
        {
            textBox.Focus();
            textBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void FormField_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter inside an open dropdown is left to the combo box so it can commit the choice.
        if (sender is ComboBox combo && combo.IsDropDownOpen) return;

        // Enter moves focus to the next control, like Tab, and is marked handled so nothing else
        // acts on it.
        e.Handled = true;
        if (sender is UIElement element)
            element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }

    private void BtnFiltroClasses_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each click from the current lists, so it reflects the latest
        // reload.
        var menu = new ContextMenu
        {
            PlacementTarget = BtnFiltroClasses,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        AddHeader(menu, "Faixa etária");
        AddFilterItem(menu, "Todas as faixas", () => _filtroFaixaId = "");
        foreach (var faixa in _faixas.Where(f => f.Ativo && !f.Oculta).OrderBy(f => f.OrdemExibicao))
        {
            // The Id is read now, so each item's closure holds its own value.
            var id = faixa.Id;
            AddFilterItem(menu, faixa.Nome, () => _filtroFaixaId = id);
        }

        menu.Items.Add(new Separator());
        AddHeader(menu, "Professor");
        AddFilterItem(menu, "Todos os professores", () => _filtroProfessorId = "");
        AddFilterItem(menu, "Sem professor", () => _filtroProfessorId = "__sem_professor");
        foreach (var professor in _professores)
        {
            var id = professor.Id;
            AddFilterItem(menu, professor.Nome, () => _filtroProfessorId = id);
        }

        menu.IsOpen = true;
    }

    private static void AddHeader(ContextMenu menu, string text)
    {
        // A disabled item serves as a bold section label that cannot be clicked.
        menu.Items.Add(new MenuItem
        {
            Header = text,
            IsEnabled = false,
            FontWeight = System.Windows.FontWeights.SemiBold
        });
    }

    private void AddFilterItem(ContextMenu menu, string text, Action apply)
    {
        var item = new MenuItem { Header = text };
        item.Click += (_, _) =>
        {
            // The action only sets a filter field. The list is then refiltered from page 1.
            apply();
            AplicarFiltro(resetPage: true);
        };
        menu.Items.Add(item);
    }

    private async void BtnSalvar_Click(object sender, RoutedEventArgs e)
    {
        // Read-only mode is checked again here, not left only to the hidden button.
        if (_somenteLeitura)
        {
            EbdDialog.ShowWarning("Seu perfil pode visualizar classes, mas não editar cadastros.", "Atenção"); return;
        }
        if (string.IsNullOrWhiteSpace(TxtNome.Text))
        {
            EbdDialog.ShowWarning("Informe o nome.", "Atenção"); return;
        }
        // The age group is required. The teacher is optional and becomes a null ProfessorId.
        if (CmbFaixa.SelectedItem is not FaixaEtariaDto faixa)
        {
            EbdDialog.ShowWarning("Selecione a faixa etária.", "Atenção"); return;
        }

        LoadingBar.Visibility = Visibility.Visible;
        try
        {
            // The name is trimmed. A blank description is sent as null through NullIfEmpty.
            var req = new ClasseCreateRequest
            {
                Nome             = TxtNome.Text.Trim(),
                FaixaEtariaId    = faixa.Id,
                ProfessorId      = (CmbProfessor.SelectedItem as UsuarioDto)?.Id,
                Descricao        = NullIfEmpty(TxtDescricao.Text),
            };

            if (_selecionada == null)
                await ApiService.Instance.CriarClasse(req);
            else
                await ApiService.Instance.AtualizarClasse(_selecionada.Id, req);

            // The form is cleared before reloading, so Carregar has no combo selection to restore.
            // Carregar handles its own errors, so the success message still appears if only the
            // reload fails.
            Limpar();
            await Carregar();
            EbdDialog.ShowSuccess("Salvo com sucesso!", "Sucesso");
        }
        catch (Exception ex)
        {
            EbdDialog.ShowError(ex.Message, "Erro");
        }
        finally { LoadingBar.Visibility = Visibility.Collapsed; }
    }

    private async void BtnExcluir_Click(object sender, RoutedEventArgs e)
    {
        if (_somenteLeitura)
        {
            EbdDialog.ShowWarning("Seu perfil pode visualizar classes, mas não alterar status.", "Atenção"); return;
        }
        // Without a selected class there is nothing to deactivate.
        if (_selecionada == null) return;
        await DesativarClasseAsync(_selecionada);
    }

    private async Task DesativarClasseAsync(ClasseDto classe)
    {
        if (_somenteLeitura)
        {
            EbdDialog.ShowWarning("Seu perfil pode visualizar classes, mas não alterar status.", "Atenção"); return;
        }

        // Cancelling returns without any request.
        if (!EbdDialog.Confirm($"Desativar classe '{classe.Nome}'?", "Confirmar", "Desativar", "Cancelar"))
            return;

        try
        {
            // The deletion endpoint is what deactivates the class. No loading bar is shown during
            // this call.
            await ApiService.Instance.ExcluirClasse(classe.Id);
            Limpar();
            await Carregar();
        }
        catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
    }

    private void BtnFirstPage_Click(object sender, RoutedEventArgs e)
    {
        _paginaAtual = 1;
        AplicarPagina();
    }

    private void BtnPrevPage_Click(object sender, RoutedEventArgs e)
    {
        // The page may drop to 0 here. AplicarPagina clamps it back to 1.
        _paginaAtual--;
        AplicarPagina();
    }

    private void BtnNextPage_Click(object sender, RoutedEventArgs e)
    {
        _paginaAtual++;
        AplicarPagina();
    }

    private void BtnLastPage_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same page-count formula as AplicarPagina, with a minimum of 1.
        _paginaAtual = Math.Max(1, (int)Math.Ceiling(_classesFiltradas.Count / (double)PageSize));
        AplicarPagina();
    }

    /// <summary>
    /// Whitespace-only or null text becomes null. Any other text is trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
