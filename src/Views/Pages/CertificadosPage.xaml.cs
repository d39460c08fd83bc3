/*
 * Manages certificate templates stored as files and generates one PDF of certificates for chosen
 * recipients. The constructor binds the recipient preview and lists the templates. When the page
 * loads, classes, students and the session's church are fetched together. Selecting a template
 * makes it _currentTemplate, rebuilds the input fields for the tokens it uses, and refreshes the
 * recipient preview. Editing swaps to the designer panel with a clone of the template. Generation
 * validates those inputs, builds the recipients for the chosen mode, merges the fixed, church and
 * custom variables, and hands everything to CertificadoPdfService.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EBD_Ixvito.Data;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Microsoft.Win32;

namespace EBD_Ixvito.Views.Pages;

public partial class CertificadosPage : Page
{
    /// <summary>
    /// The template that generation reads and the designer edits. Editing replaces it with a Clone,
    /// so designer changes go to that clone until BtnSalvarModelo_Click writes it to a file.
    /// </summary>
    private CertificateTemplate? _currentTemplate;
    private CertificateElement? _selectedElement;
    private List<CertificateElement> _selectedElements = new();
    private readonly Stack<string> _undoStack = new();
    private readonly Stack<string> _redoStack = new();
    private string? _stableJson;
    private bool _editPending;
    private DispatcherTimer? _editTimer;
    private string? _pendingDragSnapshot;
    private string? _pendingResizeSnapshot;
    private bool _updatingProps;
    private double _zoom = 0.6;
    private const double MinZoom = 0.2;
    private const int MaxHistory = 50;
    private IgrejaDto? _igreja;
    private List<AlunoDto> _alunos = new();
    private List<ClasseDto> _classes = new();
    /// <summary>
    /// Keyed by the full token including braces, ignoring case. ConfigureRequiredVariableFields
    /// rebuilds it, and ValidateGenerationInputs reads every entry.
    /// </summary>
    private readonly Dictionary<string, TextBox> _customVariableInputs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bound to ListDestinatarios in the constructor. Because it is an ObservableCollection, the
    /// Clear and Add calls in UpdateRecipientsPreview show up without rebinding.
    /// </summary>
    private readonly ObservableCollection<string> _recipientPreview = new();
    /// <summary>
    /// Group 1 of each match is the variable name. ExtractTemplateTokens trims it and wraps it back
    /// in double braces.
    /// </summary>
    private static readonly Regex VariableRegex = CertificateService.VariableRegex;

    public CertificadosPage()
    {
        InitializeComponent();
        ListDestinatarios.ItemsSource = _recipientPreview;
        // Each pair is the text shown, then the value stored, as with (c.Nome, c.Id) in
        // CarregarDadosAsync.
        SetCombo(PropAlign, ("Esquerda", "Left"), ("Centro", "Center"), ("Direita", "Right"));
        // Passing null selects nothing, so _currentTemplate stays null until the user picks a
        // template.
        LoadTemplates(null);
        // Until this finishes, _classes and _alunos are empty lists, so BuildRecipients finds no
        // students.
        Loaded += async (_, _) => await CarregarDadosAsync();
    }

    /// <summary>
    /// Classes e alunos (ativos) para os destinatários, e a igreja da sessão para as variáveis
    /// {{igreja_*}}. As três consultas correm juntas.
    /// </summary>
    private async Task CarregarDadosAsync()
    {
        try
        {
            // A missing user or a blank IgrejaId replaces the church request with a completed null
            // task. This keeps WhenAll at three tasks and leaves _igreja null.
            var igrejaId = SessionService.Instance.Usuario?.IgrejaId;
            var tarefaClasses = ApiService.Instance.ListarClasses();
            var tarefaAlunos = ApiService.Instance.ListarAlunos();
            var tarefaIgreja = string.IsNullOrWhiteSpace(igrejaId) ? Task.FromResult<IgrejaResponse?>(null) : ApiService.Instance.ObterIgreja(igrejaId);
            // If any request fails, WhenAll throws, and the catch shows a single error. None of
            // the three fields is assigned in that case, so any earlier lists remain.
            await Task.WhenAll(tarefaClasses, tarefaAlunos, tarefaIgreja);
            // Each task has already completed here, so .Result does not block. A null response or
            // a null Itens falls back to an empty list.
            _classes = tarefaClasses.Result?.Itens ?? new();
            _alunos = tarefaAlunos.Result?.Itens ?? new();
            _igreja = tarefaIgreja.Result?.Dados;
            // The empty first entry means "none chosen": ComboValue gives "" for it.
            SetCombo(CmbClasseDestino, new[] { ("Selecione a classe", "") }.Concat(_classes.OrderBy(c => c.Nome).Select(c => (c.Nome, c.Id))).ToArray());
            SetCombo(CmbAlunoDestino, new[] { ("Selecione o aluno", "") }.Concat(_alunos.Select(a => (a.Nome, a.Id))).ToArray());
            UpdateRecipientsPreview();
        }
        catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Certificados"); }
    }

    /// <summary>
    /// Lists the templates of ModelsDir and selects the one at selectPath, if any.
    /// </summary>
    private void LoadTemplates(string? selectPath)
    {
        // Every listed template is used through its FilePath, which the code treats as always set.
        // The last write time and thumbnail path come from that file.
        var modelos = CertificateService.ListTemplates()
            .Select(t => new CertificateTemplateInfo(t.Name, t.Description, t.FilePath!, File.GetLastWriteTime(t.FilePath!), CertificateService.ThumbnailPath(t.FilePath!)))
            .ToList();
        ListModelos.ItemsSource = modelos;
        // Setting SelectedItem raises SelectionChanged, which loads the matching template. A null
        // or unmatched selectPath leaves nothing selected.
        ListModelos.SelectedItem = modelos.FirstOrDefault(m => m.Path == selectPath);
    }

    private void ModeloItem_Loaded(object sender, RoutedEventArgs e)
    {
        // The menu is built per row as the row loads, from the CertificateTemplateInfo that the
        // row is bound to.
        if (sender is FrameworkElement item && item.DataContext is CertificateTemplateInfo info)
            item.ContextMenu = BuildModeloContextMenu(info);
    }

    /// <summary>
    /// Picking a template loads it for generation and shows the fields its tokens need. The
    /// template already loaded from that file is kept, so a list reload after saving leaves the
    /// designer's copy alone.
    /// </summary>
    private void ListModelos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection also returns here, so clearing the list does not clear
        // _currentTemplate; ExcluirModelo resets it itself.
        if (ListModelos.SelectedItem is not CertificateTemplateInfo info || info.Path == _currentTemplate?.FilePath) return;
        _currentTemplate = CertificateService.LoadTemplate(info.Path);
        TbModeloSelecionado.Text = $"Modelo: {info.Name}";
        ConfigureRequiredVariableFields();
        UpdateRecipientsPreview();
    }

    private ContextMenu BuildModeloContextMenu(CertificateTemplateInfo info)
    {
        var menu = new ContextMenu { MinWidth = 190 };
        menu.Items.Add(MenuAction("Editar modelo", "M3,17.25V21H6.75L17.81,9.94L14.06,6.19L3,17.25M20.71,7.04C21.1,6.65 21.1,6 20.71,5.63L18.37,3.29C18,2.9 17.35,2.9 16.96,3.29L15.13,5.12L18.88,8.87L20.71,7.04Z", () => EditarModelo(info)));
        menu.Items.Add(MenuAction("Duplicar modelo", "M19,21H8V7H19M19,5H8A2,2 0 0,0 6,7V21A2,2 0 0,0 8,23H19A2,2 0 0,0 21,21V7A2,2 0 0,0 19,5M16,1H4A2,2 0 0,0 2,3V17H4V3H16V1Z", () => DuplicarModelo(info)));
        menu.Items.Add(new Separator { Style = (Style)Application.Current.FindResource("TileMenuSeparator") });
        // The delete item takes its icon fill from a different brush resource than the other
        // items.
        menu.Items.Add(MenuAction("Excluir modelo", "M9,3V4H4V6H5V19A2,2 0 0,0 7,21H17A2,2 0 0,0 19,19V6H20V4H15V3H9M7,6H17V19H7V6M9,8V17H11V8H9M13,8V17H15V8H13Z", () => ExcluirModelo(info), "DangerBrush"));
        return menu;
    }

    /// <summary>
    /// brushKey must name an application resource, because FindResource throws when the key is
    /// missing.
    /// </summary>
    private MenuItem MenuAction(string text, string iconPath, Action action, string brushKey = "TextSecondaryBrush")
    {
        var icon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(iconPath),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            Fill = (Brush)Application.Current.FindResource(brushKey)
        };
        var item = new MenuItem { Header = text, Icon = icon };
        // The lambda captures the action, which in turn captured the row's info, so each menu acts
        // on its own template.
        item.Click += (_, _) => action();
        return item;
    }

    private void EditarModelo(CertificateTemplateInfo info)
    {
        // Selecting may load the template through SelectionChanged. The next line then reloads it
        // from the file and clones it, so the designer always starts from the saved version.
        ListModelos.SelectedItem = info;
        _currentTemplate = CertificateService.LoadTemplate(info.Path).Clone();
        // Selects the first element, or nothing when the template has no elements.
        SetSelection(_currentTemplate.Elements.FirstOrDefault());
        ShowDesigner();
    }

    private void DuplicarModelo(CertificateTemplateInfo info)
    {
        var source = CertificateService.LoadTemplate(info.Path).Clone();
        // The copy gets a new Id and no FilePath, so SaveTemplate writes it only to the new path
        // built below.
        source.Id = Guid.NewGuid().ToString("N");
        source.Name += " - copia";
        source.FilePath = null;
        // The file name is SafeName of the new name plus a yyyyMMddHHmmss timestamp and the
        // .ebdcert.json extension.
        var path = Path.Combine(CertificateService.ModelsDir, $"{SafeName(source.Name)}-{DateTime.Now:yyyyMMddHHmmss}.ebdcert.json");
        CertificateService.SaveTemplate(source, path);
        // Reloading with the new path selects the copy, which SelectionChanged then loads as the
        // current template.
        LoadTemplates(path);
    }

    private void ExcluirModelo(CertificateTemplateInfo info)
    {
        if (!EbdDialog.ConfirmDelete($"Excluir o modelo \"{info.Name}\"?", "Excluir modelo", "Excluir")) return;
        try
        {
            // If deletion throws, the state reset below is skipped and the current template stays
            // loaded.
            CertificateService.DeleteTemplate(info.Path);
            _currentTemplate = null;
            SetSelection(null);
            LoadTemplates(null);
            TbModeloSelecionado.Text = "Selecione um modelo para liberar as acoes.";
        }
        catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Certificados"); }
    }

    private void BtnEditarModelo_Click(object sender, RoutedEventArgs e)
    {
        // With nothing loaded, the list selection is loaded instead; LoadSelectedTemplate warns
        // when nothing is selected.
        if (_currentTemplate == null && !LoadSelectedTemplate())
        {
            return;
        }

        // An existing _currentTemplate is cloned as it is. A designer copy left by BtnVoltar_Click
        // therefore comes back with its unsaved changes.
        _currentTemplate = _currentTemplate!.Clone();
        SetSelection(_currentTemplate.Elements.FirstOrDefault());
        ShowDesigner();
    }

    private void BtnImportarModelo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Modelo EBD (*.ebdcert.json)|*.ebdcert.json|JSON (*.json)|*.json" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The chosen file is only read. A copy is saved into ModelsDir, and the list selects
            // that copy.
            var template = CertificateService.LoadTemplate(dialog.FileName);
            var path = Path.Combine(CertificateService.ModelsDir, $"{SafeName(template.Name)}-{DateTime.Now:yyyyMMddHHmm}.ebdcert.json");
            CertificateService.SaveTemplate(template, path);
            LoadTemplates(path);
        }
        catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Certificados"); }
    }

    private void BtnDuplicarModelo_Click(object sender, RoutedEventArgs e)
    {
        if (!LoadSelectedTemplate())
        {
            return;
        }

        // The cast holds because LoadSelectedTemplate returns true only for a
        // CertificateTemplateInfo selection. Note that LoadSelectedTemplate also reloads
        // _currentTemplate from the file, replacing any designer copy.
        DuplicarModelo((CertificateTemplateInfo)ListModelos.SelectedItem);
    }

    private bool LoadSelectedTemplate()
    {
        if (ListModelos.SelectedItem is not CertificateTemplateInfo info)
        {
            EbdDialog.ShowWarning("Selecione um modelo primeiro.", "Certificados");
            return false;
        }

        // Always reads the file again, so any in-memory template, edited or not, is replaced.
        _currentTemplate = CertificateService.LoadTemplate(info.Path);
        return true;
    }

    private void BtnVoltar_Click(object sender, RoutedEventArgs e) => ShowHome();

    private void ShowHome()
    {
        DesignerPanel.Visibility = Visibility.Collapsed;
        HomePanel.Visibility = Visibility.Visible;
        // The template may have gained or lost tokens in the designer.
        ConfigureRequiredVariableFields();
        UpdateRecipientsPreview();
    }

    /// <summary>
    /// EditarModelo and BtnEditarModelo_Click both set _currentTemplate to a clone and choose the
    /// selected element before calling this.
    /// </summary>
    private void ShowDesigner()
    {
        HomePanel.Visibility = Visibility.Collapsed;
        DesignerPanel.Visibility = Visibility.Visible;
        InitUndoTracking();
        RenderDesigner();
        UpdateLayersPanel();
        UpdateBackgroundSwatch();
    }

    private void BtnSalvarModelo_Click(object sender, RoutedEventArgs e)
    {
        if (_currentTemplate == null) return;
        try
        {
            // A template with no FilePath gets a path from its name alone. Two names with the same
            // SafeName therefore resolve to the same file.
            var path = _currentTemplate.FilePath ?? Path.Combine(CertificateService.ModelsDir, SafeName(_currentTemplate.Name) + ".ebdcert.json");
            CertificateService.SaveTemplate(_currentTemplate, path);
            LoadTemplates(path);
            EbdDialog.ShowSuccess("Modelo salvo.", "Certificados");
        }
        catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Certificados"); }
    }

    private void Destino_Changed(object sender, RoutedEventArgs e)
    {
        // These named controls are null until InitializeComponent has created them, and the
        // handler can fire before then.
        if (CmbAlunoDestino == null || CmbClasseDestino == null || RbAluno == null || RbClasse == null || RbTurma == null)
        {
            return;
        }

        // Picking a student switches to single-student mode. Picking a class switches to class
        // mode only when neither student nor turma mode is on. In those modes, a class pick
        // supplies the free name's class or the turma.
        if (sender == CmbAlunoDestino && !string.IsNullOrWhiteSpace(ComboValue(CmbAlunoDestino)))
        {
            RbAluno.IsChecked = true;
        }
        else if (sender == CmbClasseDestino && !string.IsNullOrWhiteSpace(ComboValue(CmbClasseDestino)) && RbAluno?.IsChecked != true && RbTurma?.IsChecked != true)
        {
            RbClasse.IsChecked = true;
        }

        ConfigureRecipientFieldVisibility();
        UpdateRecipientsPreview();
    }

    private void UpdateRecipientsPreview()
    {
        if (ListDestinatarios == null || TbResumoGeracao == null)
        {
            return;
        }

        var recipients = BuildRecipients();
        _recipientPreview.Clear();
        // The list shows at most 120 lines, while the summary counts every recipient. For example,
        // 300 students show 120 lines and "300 certificado(s)".
        foreach (var recipient in recipients.Take(120))
        {
            _recipientPreview.Add($"{recipient.Nome}  -  {recipient.Classe}");
        }

        TbResumoGeracao.Text = $"{recipients.Count} certificado(s) selecionado(s)";
    }

    private void ConfigureRequiredVariableFields()
    {
        if (_currentTemplate == null || PanelCamposVariaveis == null) return;

        var tokens = ExtractTemplateTokens(_currentTemplate);
        var tokenSet = tokens.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The three fixed input groups are visible only when the template uses their token.
        GroupPeriodo.Visibility = tokenSet.Contains("{{periodo}}") ? Visibility.Visible : Visibility.Collapsed;
        GroupAssinatura1.Visibility = tokenSet.Contains("{{assinatura_1}}") ? Visibility.Visible : Visibility.Collapsed;
        GroupAssinatura2.Visibility = tokenSet.Contains("{{assinatura_2}}") ? Visibility.Visible : Visibility.Collapsed;
        ConfigureRecipientFieldVisibility(tokenSet);

        // Clearing the dictionary and the panel together keeps them in step. Values typed in
        // earlier custom fields are dropped on every call, including the one in ShowHome.
        _customVariableInputs.Clear();
        PanelCamposVariaveis.Children.Clear();

        var known = KnownVariableTokens();
        // Only tokens outside CertificateService.Variables get a field. For example, a template
        // using {{curso}} and a known {{nome_aluno}} gets a single {{curso}} field.
        var custom = tokens.Where(t => !known.Contains(t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (custom.Count == 0)
        {
            PanelCamposVariaveis.Visibility = Visibility.Collapsed;
            return;
        }

        PanelCamposVariaveis.Visibility = Visibility.Visible;
        PanelCamposVariaveis.Children.Add(new TextBlock
        {
            Text = "Campos personalizados do modelo",
            Foreground = BrushFrom("#334155"),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 6)
        });

        foreach (var token in custom)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var label = new TextBlock
            {
                Text = FriendlyVariableName(token) + ":",
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            grid.Children.Add(label);

            var box = new TextBox
            {
                Style = FindResource("TextInput") as Style,
                Height = 40,
                Tag = FriendlyVariableName(token)
            };
            Grid.SetColumn(box, 1);
            grid.Children.Add(box);
            _customVariableInputs[token] = box;
            PanelCamposVariaveis.Children.Add(grid);
        }
    }

    /// <summary>
    /// Callers that already hold the token set pass it in; otherwise the set is extracted from
    /// _currentTemplate, or left empty when there is none.
    /// </summary>
    private void ConfigureRecipientFieldVisibility(ISet<string>? tokens = null)
    {
        if (CmbAlunoDestino == null || GroupAlunoDestino == null || GroupNomeLivre == null)
        {
            return;
        }

        tokens ??= _currentTemplate == null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : ExtractTemplateTokens(_currentTemplate).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var usesStudentName = tokens.Contains("{{nome_aluno}}");
        // Without {{nome_aluno}} in the template, both groups hide in every mode. The student
        // combo also hides in turma mode, and the free name shows only in student mode.
        GroupAlunoDestino.Visibility = usesStudentName && RbTurma?.IsChecked != true ? Visibility.Visible : Visibility.Collapsed;
        GroupNomeLivre.Visibility = usesStudentName && RbAluno?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only the text of TEXT and SIGNATURE elements is scanned. Names are trimmed, so "{{ periodo
    /// }}" becomes "{{periodo}}". Duplicates that differ only in case collapse, and the result is
    /// sorted with the default string comparer.
    /// </summary>
    private static List<string> ExtractTemplateTokens(CertificateTemplate template)
        => template.Elements
            .Where(e => e.Type == "TEXT" || e.Type == "SIGNATURE")
            .SelectMany(e => VariableRegex.Matches(e.Text ?? "").Cast<Match>())
            .Select(m => "{{" + m.Groups[1].Value.Trim() + "}}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t)
            .ToList();

    private static HashSet<string> KnownVariableTokens()
        => CertificateService.Variables.Select(v => v.Token).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static string FriendlyVariableName(string token)
    {
        // Trim removes every leading and trailing brace. For example, "{{assinatura_1}}" becomes
        // "assinatura 1", then "Assinatura 1". A name that ends up empty returns the raw token.
        var value = token.Trim('{', '}').Replace("_", " ").Replace("-", " ").Trim();
        return string.IsNullOrWhiteSpace(value) ? token : char.ToUpper(value[0]) + value[1..];
    }

    private List<CertificateRecipient> BuildRecipients()
    {
        if (RbAluno == null || RbClasse == null || RbTurma == null || CmbAlunoDestino == null || CmbClasseDestino == null || TxtNomeLivre == null)
        {
            return new List<CertificateRecipient>();
        }

        // In student mode, a student chosen in the combo wins; otherwise the free name is used;
        // otherwise the list is empty. The free-name recipient takes its class and professor from
        // the class combo and has no Aluno.
        if (RbAluno.IsChecked == true)
        {
            var aluno = _alunos.FirstOrDefault(a => a.Id == ComboValue(CmbAlunoDestino));
            return aluno != null
                ? new List<CertificateRecipient> { RecipientFromAluno(aluno) }
                : string.IsNullOrWhiteSpace(TxtNomeLivre?.Text)
                    ? new List<CertificateRecipient>()
                    : new List<CertificateRecipient>
                    {
                        new()
                        {
                            Nome = TxtNomeLivre.Text.Trim(),
                            Classe = ClasseNomeSelecionada(),
                            Professor = ProfessorNome(ComboValue(CmbClasseDestino))
                        }
                    };
        }

        var query = _alunos.AsEnumerable();
        var classeId = ComboValue(CmbClasseDestino);
        // Turma mode yields exactly one recipient named after the class itself, so the PDF gets a
        // single page for the whole class. A class id missing from _classes gives empty strings.
        if (RbTurma.IsChecked == true)
        {
            if (string.IsNullOrWhiteSpace(classeId))
            {
                return new List<CertificateRecipient>();
            }

            var classe = _classes.FirstOrDefault(c => c.Id == classeId);
            return new List<CertificateRecipient>
            {
                new()
                {
                    Nome = classe?.Nome ?? "",
                    Classe = classe?.Nome ?? "",
                    Professor = classe?.PrimeiroProfessorNome ?? ""
                }
            };
        }

        // Class mode filters students by ClasseId. When no mode radio is checked, every loaded
        // student becomes a recipient.
        if (RbClasse.IsChecked == true)
        {
            if (string.IsNullOrWhiteSpace(classeId))
            {
                return new List<CertificateRecipient>();
            }

            query = query.Where(a => a.ClasseId == classeId);
        }

        // Recipients are ordered by class name, then by student name.
        return query
            .OrderBy(a => a.ClasseNome)
            .ThenBy(a => a.Nome)
            .Select(RecipientFromAluno)
            .ToList();
    }

    /// <summary>
    /// Converte o aluno em destinatário; o aluno inteiro vai junto.
    /// </summary>
    private CertificateRecipient RecipientFromAluno(AlunoDto aluno)
    {
        // The class name stored on the student wins. The class lookup supplies the fallback name
        // and the professor.
        var classe = _classes.FirstOrDefault(c => c.Id == aluno.ClasseId);
        return new CertificateRecipient
        {
            Nome = aluno.Nome,
            Classe = aluno.ClasseNome ?? classe?.Nome ?? "",
            Professor = classe?.PrimeiroProfessorNome ?? "",
            Aluno = aluno
        };
    }

    /// <summary>
    /// Both helpers return "" when no loaded class matches the id.
    /// </summary>
    private string ClasseNomeSelecionada() => _classes.FirstOrDefault(c => c.Id == ComboValue(CmbClasseDestino))?.Nome ?? "";
    private string ProfessorNome(string classeId) => _classes.FirstOrDefault(c => c.Id == classeId)?.PrimeiroProfessorNome ?? "";

    /// <summary>
    /// Checks run in a fixed order: class for batch modes, student or free name, período, the two
    /// signatures, then custom fields. The first failure shows a warning, focuses its input and
    /// returns false, so customVariables may be partly filled.
    /// </summary>
    private bool ValidateGenerationInputs(out Dictionary<string, string> customVariables, bool previewMode = false)
    {
        customVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_currentTemplate == null)
        {
            return false;
        }

        var tokens = ExtractTemplateTokens(_currentTemplate).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var generatingBatch = RbClasse?.IsChecked == true || RbTurma?.IsChecked == true;

        if (generatingBatch && string.IsNullOrWhiteSpace(ComboValue(CmbClasseDestino)))
        {
            EbdDialog.ShowWarning("Selecione a classe antes de gerar o certificado.", "Certificados");
            CmbClasseDestino.Focus();
            return false;
        }

        // previewMode skips only this student or free-name check.
        if (!previewMode && RbAluno?.IsChecked == true && tokens.Contains("{{nome_aluno}}"))
        {
            var hasAluno = !string.IsNullOrWhiteSpace(ComboValue(CmbAlunoDestino));
            var hasNomeLivre = !string.IsNullOrWhiteSpace(TxtNomeLivre.Text);
            if (!hasAluno && !hasNomeLivre)
            {
                EbdDialog.ShowWarning("Selecione um aluno ou informe um nome livre antes de gerar.", "Certificados");
                CmbAlunoDestino.Focus();
                return false;
            }
        }

        if (tokens.Contains("{{periodo}}") && string.IsNullOrWhiteSpace(TxtPeriodo.Text))
        {
            EbdDialog.ShowWarning("Informe o período/trimestre usado pelo modelo.", "Certificados");
            TxtPeriodo.Focus();
            return false;
        }

        if (tokens.Contains("{{assinatura_1}}") && string.IsNullOrWhiteSpace(TxtAssinatura1.Text))
        {
            EbdDialog.ShowWarning("Informe a assinatura 1 usada pelo modelo.", "Certificados");
            TxtAssinatura1.Focus();
            return false;
        }

        if (tokens.Contains("{{assinatura_2}}") && string.IsNullOrWhiteSpace(TxtAssinatura2.Text))
        {
            EbdDialog.ShowWarning("Informe a assinatura 2 usada pelo modelo.", "Certificados");
            TxtAssinatura2.Focus();
            return false;
        }

        // The first blank custom field stops validation. Only these trimmed custom values go into
        // customVariables.
        foreach (var (token, box) in _customVariableInputs)
        {
            if (string.IsNullOrWhiteSpace(box.Text))
            {
                EbdDialog.ShowWarning($"Informe o campo \"{FriendlyVariableName(token)}\" antes de gerar.", "Certificados");
                box.Focus();
                return false;
            }

            customVariables[token] = box.Text.Trim();
        }

        return true;
    }

    /// <summary>
    /// One PDF with a page per recipient, every token replaced, opened once written.
    /// </summary>
    private void BtnGerarCertificados_Click(object sender, RoutedEventArgs e)
    {
        // Like editing, this loads the list's selection when no template is current.
        if (_currentTemplate == null && !LoadSelectedTemplate()) return;
        if (!ValidateGenerationInputs(out var customVariables)) return;
        var recipients = BuildRecipients();
        // This is reached when, for example, class mode picks a class with no loaded students.
        if (recipients.Count == 0)
        {
            EbdDialog.ShowWarning("Nenhum destinatário para gerar.", "Certificados");
            return;
        }

        var dialog = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = $"Certificados - {SafeName(_currentTemplate!.Name)}.pdf" };
        if (dialog.ShowDialog() != true) return;

        // The recipient's own tokens ({{nome_aluno}}, {{classe}}, {{professor}}) are added per page.
        var variables = new Dictionary<string, string>(customVariables, StringComparer.OrdinalIgnoreCase)
        {
            ["{{periodo}}"] = TxtPeriodo.Text.Trim(),
            ["{{assinatura_1}}"] = TxtAssinatura1.Text.Trim(),
            ["{{assinatura_2}}"] = TxtAssinatura2.Text.Trim(),
            ["{{igreja_nome}}"] = _igreja?.Nome ?? "",
            ["{{igreja_endereco}}"] = string.Join(", ", new[] { _igreja?.Endereco, _igreja?.Numero, _igreja?.Complemento, _igreja?.Bairro, _igreja?.Cidade, _igreja?.Estado }
                .Where(p => !string.IsNullOrWhiteSpace(p))),
            ["{{igreja_telefone}}"] = _igreja?.Telefone ?? "",
            ["{{igreja_email}}"] = _igreja?.Email ?? ""
        };
        try
        {
            CertificadoPdfService.Gerar(dialog.FileName, _currentTemplate, recipients, variables);
            // UseShellExecute lets the shell open the PDF with its default application. If opening
            // fails, the written file stays and the same error dialog is shown.
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Certificados"); }
    }
}
