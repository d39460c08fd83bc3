/*
 * Builds a borderless modal WPF window entirely in code for adding a magazine: an optional preset
 * combo filled from the caller's catalog, then title, description, type, a money-masked price and
 * a quantity. Choosing a catalog preset copies that entry's values into the editable fields, and
 * "manual" leaves them as they are. Confirm validates title and price, falls back to quantity 1,
 * stores a ResultadoAdicionar and sets the result to true. Close and Cancel set it to false.
 * ShowDialog shows the window modally and returns that stored value, which stays null if the
 * window closes by any other route.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EBD_Ixvito.Views.Pages;

/// <summary>
/// Diálogo para adicionar uma revista.
/// O usuário pode escolher um preset (catálogo fixo) OU preencher manualmente.
/// </summary>
public class AdicionarRevistaDialog
{
    /// <summary>
    /// Created once in the constructor. The event lambdas close over it, and ShowDialog shows it.
    /// </summary>
    private readonly Window _window;
    /// <summary>
    /// Tracked here instead of Window.DialogResult. It is false from close or cancel, true only
    /// after confirm validation passes, and null otherwise.
    /// </summary>
    private bool? _dialogResult;

    /// <summary>
    /// Stays null until a confirm succeeds, so callers should read it only when ShowDialog returned
    /// true.
    /// </summary>
    public ResultadoAdicionar? Resultado { get; private set; }

    /// <summary>Catálogo de presets passado pelo chamador (tipo, título, descrição, preço).</summary>
    public AdicionarRevistaDialog(
        (string tipo, string titulo, string descricao, decimal precoUnitario)[] catalogo)
    {
        // Owner is the first active application window, or null when none is active, in which case
        // CenterOwner has nothing to center on. AllowsTransparency requires WindowStyle.None, and
        // together with the transparent background it lets the rounded, shadowed Border below be
        // the visible frame.
        _window = new Window
        {
            Title = "Adicionar Revista",
            Width = 560,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        };

        // The outer margin leaves transparent space inside the window so the drop shadow is not
        // clipped.
        var root = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(24),
            Margin = new Thickness(20),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 28,
                ShadowDepth = 6,
                Direction = 270,
                Color = (Color)ColorConverter.ConvertFromString("#000000"),
                Opacity = 0.28
            }
        };
        // A dynamic resource reference, so a theme change that replaces "SurfaceBrush" repaints
        // the dialog live.
        root.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");

        var panel = new StackPanel();

        // ── Cabeçalho arrastável ─────────────────────────────────────
        var header = new Grid
        {
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 0, 16)
        };
        // Walks up the visual tree from the clicked element. If any ancestor is a Button, it
        // returns without dragging, because DragMove would otherwise capture the mouse and swallow
        // the close button's click.
        header.MouseLeftButtonDown += (s, e) =>
        {
            if (e.OriginalSource is DependencyObject dep)
            {
                for (DependencyObject? cur = dep; cur != null; cur = VisualTreeHelper.GetParent(cur))
                {
                    if (cur is Button) return;
                }
            }
            if (e.ChangedButton == MouseButton.Left)
                _window.DragMove();
        };
        header.Cursor = Cursors.SizeAll;

        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock
        {
            Text = "Adicionar Revista",
            FontWeight = FontWeights.Bold,
            FontSize = 18,
            Margin = new Thickness(0, 0, 0, 4)
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var subtitle = new TextBlock
        {
            Text = "Escolha do catálogo ou cadastre uma revista personalizada.",
            FontSize = 12
        };
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        titleStack.Children.Add(title);
        titleStack.Children.Add(subtitle);
        header.Children.Add(titleStack);

        var closeBtn = new Button
        {
            Style = (Style)Application.Current.FindResource("BtnGhost"),
            Width = 32, Height = 32,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Content = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z"),
                Width = 14, Height = 14,
                Stretch = Stretch.Uniform,
            }
        };
        ((System.Windows.Shapes.Path)closeBtn.Content).SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TextSecondaryBrush");
        // Same outcome as Cancel: a false result and no Resultado.
        closeBtn.Click += (_, _) => { _dialogResult = false; _window.Close(); };
        header.Children.Add(closeBtn);

        panel.Children.Add(header);

        // ── Preset (combo) ───────────────────────────────────────────
        panel.Children.Add(Label("Preset (opcional)"));
        var cmbPreset = new ComboBox
        {
            Style = (Style)Application.Current.FindResource("ComboInput"),
            Height = 42,
            Margin = new Thickness(0, 0, 0, 14),
            DisplayMemberPath = "Text",
            SelectedValuePath = "Value"
        };
        // A primeira opção é uma marker especial "MANUAL" — significa preencher na mão.
        var items = new List<ComboOption>
        {
            new("(Preencher manualmente)", "MANUAL")
        };
        // Each catalog entry gets the value "CAT:i" from its array position, so the selection
        // handler can index back into catalogo. For example, the third entry becomes "CAT:2". Any
        // tipo other than "PROFESSOR" is labeled Aluno. The {preco:N2} in the label uses the
        // current culture, not PtBr.
        for (int i = 0; i < catalogo.Length; i++)
        {
            var (tipo, titulo, _, preco) = catalogo[i];
            items.Add(new ComboOption($"{titulo} ({(tipo == "PROFESSOR" ? "Professor" : "Aluno")}) — R$ {preco:N2}", $"CAT:{i}"));
        }
        cmbPreset.ItemsSource = items;
        // Selected before the SelectionChanged handler is attached further down, so this initial
        // "MANUAL" selection fills nothing.
        cmbPreset.SelectedIndex = 0;
        panel.Children.Add(cmbPreset);

        // ── Título ──────────────────────────────────────────────────
        panel.Children.Add(Label("Título *"));
        var tituloBox = new TextBox
        {
            Style = (Style)Application.Current.FindResource("TextInput"),
            Height = 42,
            Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(tituloBox);

        // ── Descrição ────────────────────────────────────────────────
        panel.Children.Add(Label("Descrição (opcional)"));
        var descricaoBox = new TextBox
        {
            Style = (Style)Application.Current.FindResource("TextInput"),
            Height = 42,
            Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(descricaoBox);

        // ── Tipo + Preço ──────────────────────────────────────────────
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // The values "ALUNO" and "PROFESSOR" must match the catalog's tipo strings so that setting
        // SelectedValue from a preset selects the right item. If nothing is selected, confirm
        // falls back to "ALUNO".
        var tipoCmb = new ComboBox
        {
            Style = (Style)Application.Current.FindResource("ComboInput"),
            Height = 42,
            DisplayMemberPath = "Text",
            SelectedValuePath = "Value",
            ItemsSource = new[]
            {
                new ComboOption("Aluno", "ALUNO"),
                new ComboOption("Professor", "PROFESSOR")
            }
        };
        tipoCmb.SelectedIndex = 0;

        var tipoCol = new StackPanel();
        tipoCol.Children.Add(Label("Tipo *"));
        tipoCol.Children.Add(tipoCmb);
        grid.Children.Add(tipoCol);

        // Campo de preço com máscara monetária.
        var precoTb = new TextBox
        {
            Text = "0,00",
            BorderThickness = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(10, 0, 12, 0),
            Background = Brushes.Transparent,
            FontSize = 13,
        };
        precoTb.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        // Attaching the mask runs Format once immediately, which rewrites the initial "0,00" in
        // the pt-BR format.
        ApplyMoneyMask(precoTb);

        var prefix = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(14, 0, 14, 0),
        };
        prefix.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        prefix.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        var prefixText = new TextBlock
        {
            Text = "R$",
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13
        };
        prefixText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        prefix.Child = prefixText;

        var precoGrid = new Grid();
        precoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        precoGrid.ColumnDefinitions.Add(new ColumnDefinition());
        precoGrid.Children.Add(prefix);
        Grid.SetColumn(precoTb, 1);
        precoGrid.Children.Add(precoTb);

        var precoBorda = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Height = 42,
            Child = precoGrid
        };
        precoBorda.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        precoBorda.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");

        var precoCol = new StackPanel();
        precoCol.Children.Add(Label("Preço unitário *"));
        precoCol.Children.Add(precoBorda);
        Grid.SetColumn(precoCol, 2);
        grid.Children.Add(precoCol);

        panel.Children.Add(grid);

        // ── Quantidade ───────────────────────────────────────────────
        panel.Children.Add(Label("Quantidade *"));
        var qtdBox = new TextBox
        {
            Style = (Style)Application.Current.FindResource("TextInput"),
            Height = 42,
            Margin = new Thickness(0, 0, 0, 22),
            Text = "1"
        };
        // Apenas números inteiros positivos.
        qtdBox.PreviewTextInput += (_, e) =>
        {
            // Rejects typed text whose first character is not a digit. Empty, zero or unparsable
            // quantities are replaced by 1 on confirm.
            if (e.Text.Length > 0 && !char.IsDigit(e.Text[0])) e.Handled = true;
        };
        panel.Children.Add(qtdBox);

        // ── Sincroniza: ao escolher um preset, preenche os campos ────
        cmbPreset.SelectionChanged += (_, _) =>
        {
            // A null selection becomes "", which, like "MANUAL", does not start with "CAT:", so
            // the fields keep whatever the user typed.
            var sel = (cmbPreset.SelectedItem as ComboOption)?.Value ?? "";
            if (sel.StartsWith("CAT:"))
            {
                // Substring(4) strips the "CAT:" prefix, so "CAT:2" gives index 2 into catalogo.
                int idx = int.Parse(sel.Substring(4));
                var p = catalogo[idx];
                tituloBox.Text = p.titulo;
                descricaoBox.Text = p.descricao;
                tipoCmb.SelectedValue = p.tipo;
                // Setting Text fires the mask's TextChanged, which reformats stably. For example,
                // 12.5m gives "12,50", whose digits "1250" parse back to 12.50 and format to
                // "12,50".
                precoTb.Text = p.precoUnitario.ToString("N2", PtBr);
            }
        };

        // ── Botões inferiores ─────────────────────────────────────────
        var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancelBtn = new Button
        {
            Style = (Style)Application.Current.FindResource("BtnGhost"),
            Content = "Cancelar",
            Width = 120, Height = 40,
            Margin = new Thickness(0, 0, 8, 0)
        };
        cancelBtn.Click += (_, _) => { _dialogResult = false; _window.Close(); };

        var confirmBtn = new Button
        {
            Style = (Style)Application.Current.FindResource("BtnPrimary"),
            Content = "Adicionar",
            Width = 150, Height = 40,
        };
        confirmBtn.Click += (_, _) =>
        {
            try
            {
                // Validation failures are thrown so that they all land in the catch below, which
                // shows the message and leaves the window open for correction.
                if (string.IsNullOrWhiteSpace(tituloBox.Text))
                    throw new InvalidOperationException("Informe o título da revista.");
                // Parsed with PtBr and NumberStyles.Number, so masked text such as "1.234,56" (dot
                // for thousands, comma for decimals) reads as 1234.56.
                if (!decimal.TryParse(precoTb.Text, NumberStyles.Number, PtBr, out decimal preco) || preco < 0)
                    throw new InvalidOperationException("Informe um preço válido.");
                // A quantity of "", "0" or an overflowing value silently becomes 1 rather than an
                // error.
                if (!int.TryParse(qtdBox.Text, out int qtd) || qtd <= 0) qtd = 1;

                var tipoSel = (tipoCmb.SelectedItem as ComboOption)?.Value ?? "ALUNO";
                // Title and description are trimmed, and a blank description is stored as "".
                Resultado = new ResultadoAdicionar(
                    tipoSel,
                    tituloBox.Text.Trim(),
                    string.IsNullOrWhiteSpace(descricaoBox.Text) ? "" : descricaoBox.Text.Trim(),
                    preco, qtd);
                _dialogResult = true;
                _window.Close();
            }
            catch (Exception ex)
            {
                Services.EbdDialog.ShowError(ex.Message, "Adicionar Revista");
            }
        };

        bottom.Children.Add(cancelBtn);
        bottom.Children.Add(confirmBtn);
        panel.Children.Add(bottom);

        root.Child = panel;
        _window.Content = root;
    }

    /// <summary>
    /// Builds the small secondary-colored caption placed above each input.
    /// </summary>
    private static TextBlock Label(string text)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        return t;
    }

    /// <summary>Máscara de dinheiro (auto-formata
    /// dígitos como centavos, ex: "5899" => "58,99").</summary>
    private static void ApplyMoneyMask(TextBox tb)
    {
        // Format assigns tb.Text, which raises TextChanged again. This flag makes that nested call
        // return at once instead of recursing.
        bool updating = false;
        void Format()
        {
            if (updating) return;
            updating = true;
            try
            {
                // Keeps only digits and treats them as cents. For example, typing "1" after
                // "58,99" gives "58,991", whose digits 58991 divide by 100 to 589.91 and show as
                // "589,91". A backspace on "58,99" leaves "58,9", which becomes 5.89 and shows as
                // "5,89".
                var digits = new string((tb.Text ?? "").Where(char.IsDigit).ToArray());
                // Clearing the box yields "0", which displays as "0,00".
                if (digits.Length == 0) digits = "0";
                if (digits.Length > 14) digits = digits.Substring(0, 14);
                decimal v = decimal.Parse(digits, CultureInfo.InvariantCulture) / 100m;
                tb.Text = v.ToString("N2", PtBr);
                // Moves the caret to the end so the next typed digit becomes the new lowest cent.
                tb.CaretIndex = tb.Text.Length;
            }
            finally { updating = false; }
        }
        tb.TextChanged += (_, _) => Format();
        tb.PreviewTextInput += (_, e) =>
        {
            if (e.Text.Length > 0 && !char.IsDigit(e.Text[0])) e.Handled = true;
        };
        // Normalizes whatever text the box already holds before the user types.
        Format();
    }

    public bool? ShowDialog()
    {
        // Applies UI scaling once the window has loaded. ShowDialog then blocks until one of the
        // handlers closes the window.
        _window.Loaded += (_, _) => Services.UiScaleService.Instance.ApplyDialog(_window);
        _window.ShowDialog();
        return _dialogResult;
    }

    /// <summary>
    /// Culture used for every price display and for parsing on confirm, so the mask output and the
    /// parser agree on separators.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Resultado retornado ao confirmar o diálogo.</summary>
    public record ResultadoAdicionar(
        string Tipo,
        string Titulo,
        string Descricao,
        decimal PrecoUnitario,
        int Quantidade);
}
