/*
 * Shows one user's access history as a paged, filterable list inside a draggable dialog. The
 * constructor fills the user header, selects the first item of each filter combo, seeds the list
 * with any history passed in, and on Loaded animates the card and calls CarregarAsync. Every
 * filter, search, page-size and pager action sets _paginaAtual and goes through CarregarAsync,
 * which queries ApiService with the current filters and overwrites the paging fields from the
 * response before rebuilding the summary and pager. The _ready flag keeps events raised during
 * construction from starting loads.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using EBD_Ixvito.Views.Pages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EBD_Ixvito.Views.Dialogs;

public partial class HistoricoUsuarioDialog
{
    private readonly UsuarioVM _usuario;
    /// <summary>
    /// Bound once as the list's ItemsSource, then cleared and refilled in place, so the source is
    /// never reassigned.
    /// </summary>
    private readonly ObservableCollection<HistoricoEventoVM> _eventos = new();
    /// <summary>
    /// Debounces typing in the search box; created after the combos are set, but _ready still
    /// blocks early handlers.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _searchTimer;
    private bool _ready;
    /// <summary>
    /// Paging state sent to the API; after each load these are replaced by the server's values,
    /// clamped to sane minimums.
    /// </summary>
    private int _paginaAtual = 1;
    private int _porPagina = 10;
    private int _total;
    private int _totalPaginas = 1;

    public HistoricoUsuarioDialog(UsuarioVM usuario, List<HistoricoDto>? historico = null)
    {
        _usuario = usuario;
        InitializeComponent();
        ListHistorico.ItemsSource = _eventos;
        PrepararUsuario();

        // These selections happen while _ready is false, so any selection handlers return without
        // loading.
        CmbTipo.SelectedIndex = 0;
        CmbModulo.SelectedIndex = 0;
        CmbOrdem.SelectedIndex = 0;
        CmbPorPagina.SelectedIndex = 0;
        CmbPeriodo.SelectedIndex = 0;

        _searchTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(350)
        };
        // Stopping first makes the tick fire once per pause: a load starts 350 ms after the last
        // keystroke, on page 1.
        _searchTimer.Tick += async (_, _) =>
        {
            _searchTimer.Stop();
            _paginaAtual = 1;
            await CarregarAsync();
        };

        // A passed-in history appears at once, but the load run on Loaded replaces it with the
        // server's first page.
        if (historico != null && historico.Count > 0)
            foreach (var item in historico)
                _eventos.Add(new HistoricoEventoVM(item));

        _ready = true;
        Loaded += async (_, _) =>
        {
            UiScaleService.Instance.ApplyDialog(this);
            RunOpenAnimation();
            await CarregarAsync();
        };
    }

    private void RunOpenAnimation()
    {
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        DialogCard.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
        // Scale and slide only run if the card's RenderTransform is a TransformGroup; otherwise
        // only the 220 ms fade plays.
        if (DialogCard.RenderTransform is System.Windows.Media.TransformGroup group)
        {
            var scale = group.Children.OfType<System.Windows.Media.ScaleTransform>().FirstOrDefault();
            if (scale != null)
            {
                scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
                scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
            }
            var translate = group.Children.OfType<System.Windows.Media.TranslateTransform>().FirstOrDefault();
            translate?.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        }
    }

    private void PrepararUsuario()
    {
        TbUsuarioNome.Text = _usuario.Nome;
        TbUsuarioEmail.Text = _usuario.Email;
        TbUsuarioPerfil.Text = _usuario.PerfilLabel;
        // Initials come from the first letter of up to two words, e.g. "Ana Maria Souza" gives
        // "AM"; a blank name gives "?".
        TbIniciais.Text = string.IsNullOrWhiteSpace(_usuario.Nome) ? "?" : string.Join("", _usuario.Nome.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => p[0].ToString().ToUpper()));
        // FotoPerfilUrl is used when not null, else FotoPerfil; a cached image replaces the
        // initials, a miss shows them.
        if (AvatarCache.Get(_usuario.FotoPerfilUrl ?? _usuario.FotoPerfil) is { } cached)
        {
            AvatarEllipse.Fill = new System.Windows.Media.ImageBrush(cached) { Stretch = System.Windows.Media.Stretch.UniformToFill };
            TbIniciais.Visibility = Visibility.Collapsed;
        }
        else TbIniciais.Visibility = Visibility.Visible;
    }

    private async Task CarregarAsync()
    {
        // Ignores calls made before construction has finished.
        if (!_ready) return;
        LoadingBar.Visibility = Visibility.Visible;
        try
        {
            var (inicio, fim) = PeriodoSelecionado();
            var result = await ApiService.Instance.ListarHistorico(
                _paginaAtual,
                _porPagina,
                ComboTag(CmbModulo),
                ComboTag(CmbTipo),
                _usuario.Id,
                string.IsNullOrWhiteSpace(TxtBusca.Text) ? null : TxtBusca.Text.Trim(),
                inicio,
                fim,
                ComboTag(CmbOrdem) ?? "desc");

            // If the result or its Dados is null, page and size keep their current values, the
            // total becomes 0 and the page count 1.
            var dados = result?.Dados;
            // Clamping keeps page and size at least 1, so the range maths in AtualizarResumo and
            // the pager never see zero.
            _paginaAtual = Math.Max(1, dados?.Pagina ?? _paginaAtual);
            _porPagina = Math.Max(1, dados?.PorPagina ?? _porPagina);
            _total = Math.Max(0, dados?.Total ?? 0);
            _totalPaginas = Math.Max(1, dados?.TotalPaginas ?? 1);

            // The list is emptied only after a reply arrives; on an exception the previous rows
            // stay on screen.
            _eventos.Clear();
            foreach (var item in dados?.Historico ?? new List<HistoricoDto>())
                _eventos.Add(new HistoricoEventoVM(item));

            AtualizarResumo();
            AtualizarPaginacao();
        }
        catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Histórico de acesso"); }
        finally { LoadingBar.Visibility = Visibility.Collapsed; }
    }

    private void AtualizarResumo()
    {
        // Singular label only for exactly one event.
        TbTotalEventos.Text = _total == 1 ? "1 evento" : $"{_total} eventos";
        TbVazio.Visibility = _eventos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (_total == 0)
        {
            TbMostrando.Text = "Mostrando 0 eventos";
            return;
        }

        // Example: page 3, 10 per page, 25 events gives inicio 21 and fim min(30, 25) = 25,
        // "Mostrando 21 a 25 de 25 eventos".
        var inicio = ((_paginaAtual - 1) * _porPagina) + 1;
        var fim = Math.Min(_paginaAtual * _porPagina, _total);
        TbMostrando.Text = $"Mostrando {inicio} a {fim} de {_total} eventos";
    }

    private void AtualizarPaginacao()
    {
        PagerPanel.Children.Clear();
        // First and previous are disabled on page 1, next and last on the final page; targets are
        // clamped to the page range.
        AddPagerButton("«", 1, _paginaAtual > 1);
        AddPagerButton("‹", Math.Max(1, _paginaAtual - 1), _paginaAtual > 1);

        foreach (var page in VisiblePages())
        {
            // A 0 from VisiblePages marks a gap and is drawn as an ellipsis, not a button.
            if (page == 0)
            {
                PagerPanel.Children.Add(new TextBlock { Text = "...", Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush") });
                continue;
            }
            AddPagerButton(page.ToString(), page, true, page == _paginaAtual);
        }

        AddPagerButton("›", Math.Min(_totalPaginas, _paginaAtual + 1), _paginaAtual < _totalPaginas);
        AddPagerButton("»", _totalPaginas, _paginaAtual < _totalPaginas);
    }

    /// <summary>
    /// Up to 7 pages are all listed; beyond that it yields page 1, the current page with one
    /// neighbour each side, and the last page, with 0 where pages are skipped. Example: 20 pages,
    /// current 10 gives 1, 0, 9, 10, 11, 0, 20; current 1 gives 1, 2, 0, 20.
    /// </summary>
    private IEnumerable<int> VisiblePages()
    {
        if (_totalPaginas <= 7)
        {
            for (var i = 1; i <= _totalPaginas; i++) yield return i;
            yield break;
        }

        yield return 1;
        var start = Math.Max(2, _paginaAtual - 1);
        var end = Math.Min(_totalPaginas - 1, _paginaAtual + 1);
        if (start > 2) yield return 0;
        for (var i = start; i <= end; i++) yield return i;
        if (end < _totalPaginas - 1) yield return 0;
        yield return _totalPaginas;
    }

    private void AddPagerButton(string text, int page, bool enabled, bool active = false)
    {
        // Tag holds either the page number or the string "active" for the current page.
        var btn = new System.Windows.Controls.Button
        {
            Content = text,
            Tag = active ? "active" : page,
            Style = (Style)FindResource("PagerButton"),
            IsEnabled = enabled
        };

        btn.Click += async (_, _) =>
        {
            // Clicking the page already shown does nothing.
            if (btn.Tag as string == "active") return;
            _paginaAtual = page;
            await CarregarAsync();
        };

        PagerPanel.Children.Add(btn);
    }

    /// <summary>
    /// Returns null when nothing is selected, the selection is not a ComboBoxItem, or it has no
    /// Tag.
    /// </summary>
    private static string? ComboTag(System.Windows.Controls.ComboBox combo)
        => (combo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();

    /// <summary>
    /// Shared handler for filter changes; any change returns to page 1.
    /// </summary>
    private async void Filtro_Changed(object sender, EventArgs e)
    {
        if (!_ready) return;
        _paginaAtual = 1;
        await CarregarAsync();
    }

    private async void CmbPorPagina_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // A tag that is not a number leaves the previous page size in place.
        if (int.TryParse(ComboTag(CmbPorPagina), out var porPagina)) _porPagina = porPagina;
        _paginaAtual = 1;
        await CarregarAsync();
    }

    private void TxtBusca_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_ready) return;
        // Restarting the timer pushes the pending search back by a full interval on every
        // keystroke.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async void TxtBusca_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter searches at once; stopping the timer keeps a pending tick from loading a second
        // time.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        _searchTimer.Stop();
        _paginaAtual = 1;
        await CarregarAsync();
    }

    private async void BtnLimparFiltros_Click(object sender, RoutedEventArgs e)
    {
        // Resets search and filters but leaves the page-size choice as it was.
        TxtBusca.Text = "";
        CmbTipo.SelectedIndex = 0;
        CmbModulo.SelectedIndex = 0;
        CmbOrdem.SelectedIndex = 0;
        CmbPeriodo.SelectedIndex = 0;
        _paginaAtual = 1;
        await CarregarAsync();
    }

    private (DateTime? inicio, DateTime? fim) PeriodoSelecionado()
    {
        // Ranges are whole dates from DateTime.Today: "7" spans today minus 6 days to today, seven
        // days counting today; any other tag means the first of the current month to today.
        var hoje = DateTime.Today;
        return ComboTag(CmbPeriodo) switch
        {
            "hoje" => (hoje, hoje),
            "7" => (hoje.AddDays(-6), hoje),
            "30" => (hoje.AddDays(-29), hoje),
            "todos" => (null, null),
            _ => (new DateTime(hoje.Year, hoje.Month, 1), hoje)
        };
    }

    private void BtnEventoOpcoes_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag must carry the event row; otherwise nothing is shown.
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not HistoricoEventoVM item) return;
        EbdDialog.ShowInfo(
            $"Ação: {item.AcaoLabel}\nMódulo: {item.EntidadeLabel}\nData: {item.DataLabel}\nDispositivo: {item.Dispositivo}\nIP: {item.Ip}\n\n{item.Descricao}",
            "Detalhes do evento");
    }

    private void DragHeader_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the left button is not actually down;
        // that case is ignored.
        if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
        try { DragMove(); }
        catch (InvalidOperationException) { }
    }

    private void BtnEventoMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not HistoricoEventoVM item) return;
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = fe };
        var ver = new System.Windows.Controls.MenuItem { Header = "Ver detalhes" };
        ver.Icon = MenuIcon("M11,17H13V11H11V17M11,9H13V7H11V9M12,2A10,10 0 1,0 22,12A10,10 0 0,0 12,2Z");
        ver.Click += (_, _) => MostrarDetalhesEvento(item);
        menu.Items.Add(ver);
        // The delete entry is added only when the session user's Perfil is exactly "ADMIN".
        if (SessionService.Instance.Usuario?.Perfil == "ADMIN")
        {
            var excluir = new System.Windows.Controls.MenuItem { Header = "Excluir registro" };
            excluir.Icon = MenuIcon("M9,3V4H4V6H5V19A2,2 0 0,0 7,21H17A2,2 0 0,0 19,19V6H20V4H15V3H9M7,6H17V19H7V6M9,8V17H11V8H9M13,8V17H15V8H13Z", "#E11D48");
            excluir.Click += async (_, _) => await ExcluirEventoAsync(item);
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(excluir);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Without a colour the icon uses the application's TextSecondaryBrush; otherwise the string is
    /// parsed by ColorConverter.
    /// </summary>
    private static System.Windows.Shapes.Path MenuIcon(string data, string? color = null) => new()
    {
        Data = System.Windows.Media.Geometry.Parse(data),
        Width = 15,
        Height = 15,
        Stretch = System.Windows.Media.Stretch.Uniform,
        Fill = color == null
            ? (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("TextSecondaryBrush")
            : new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color))
    };

    private static void MostrarDetalhesEvento(HistoricoEventoVM item)
    {
        EbdDialog.ShowInfo(
            $"Ação: {item.AcaoLabel}\nMódulo: {item.EntidadeLabel}\nData: {item.DataLabel}\nDispositivo: {item.Dispositivo}\nIP: {item.Ip}\n\n{item.Descricao}",
            "Detalhes do evento");
    }

    /// <summary>
    /// Nothing is deleted unless the user confirms; after deletion the current page is reloaded
    /// with the same filters.
    /// </summary>
    private async Task ExcluirEventoAsync(HistoricoEventoVM item)
    {
        if (!EbdDialog.ConfirmDelete("Deseja excluir este registro do histórico? Essa ação não pode ser desfeita.", "Excluir registro", "Excluir")) return;
        try
        {
            // Deletes by the underlying DTO's Id; a failure from the delete or the reload shows
            // its message.
            await ApiService.Instance.ExcluirHistorico(item.Source.Id);
            await CarregarAsync();
        }
        catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Excluir registro"); }
    }

    private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();
}
