/*
 * Shows a message inbox and sent box. CarregarAsync fetches the chosen box from ApiService into
 * _todas, and AplicarFiltroEpaginacao then filters and pages that list locally into _itens and
 * _paginas, which the list controls are bound to. The fields _caixaAtual, _filtro, _paginaAtual
 * and _porPagina are the shared view state: changing the tab or the search text fetches again,
 * while changing the filter, page size or page only redoes the local filtering and paging.
 * Selecting a message shows its details and, for an unread received message, marks it read on the
 * server and resets the notification counter.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Effects;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using EBD_Ixvito.Views.Dialogs;
using NotificacaoService = EBD_Ixvito.Services.NotificacaoService;

namespace EBD_Ixvito.Views.Pages;

public partial class MensagensPage : Page, IRefreshable
{
    /// <summary>
    /// The message shown in the detail panel, or null when the panel is empty; the delete button
    /// acts on it.
    /// </summary>
    private MensagemDto? _mensagemSelecionada;
    /// <summary>
    /// Every message returned by the last load for the current box; filtering and paging read from
    /// here and never from the server.
    /// </summary>
    private readonly List<MensagemDto> _todas = [];
    private readonly ObservableCollection<MensagemVm> _itens = [];
    private readonly ObservableCollection<PaginaVm> _paginas = [];
    private string _caixaAtual = "recebidas";
    private int _paginaAtual = 1;
    private int _porPagina = 10;
    private string _filtro = "Todos";

    public MensagensPage()
    {
        InitializeComponent();
        // The controls are bound once to these collections, so later code only clears and refills
        // them and never reassigns ItemsSource.
        ListaMensagens.ItemsSource = _itens;
        ListaPaginas.ItemsSource = _paginas;

        Loaded += async (_, _) =>
        {
            await CarregarAsync();
            // The counter is re-read only after the list has finished loading.
            NotificacaoService.Instance.ResetarContador();
        };

        NotificacaoService.Instance.ContadorAtualizado += OnContadorAtualizado;
        // The shared notification service holds a reference to this page through the event, so the
        // handler is removed when the page unloads.
        Unloaded += (_, _) => NotificacaoService.Instance.ContadorAtualizado -= OnContadorAtualizado;
    }

    public async Task RefreshAsync() => await CarregarAsync();

    private void OnContadorAtualizado(int count)
    {
        // Runs on the page's UI thread, so the text can be set whichever thread raises the event.
        Dispatcher.Invoke(() =>
        {
            // For example, 1 gives "1 mensagem não lida" and 3 gives "3 mensagens não lidas".
            TbResumoRecebidas.Text = count > 0
                ? $"{count} mensage{(count != 1 ? "ns" : "m")} não lida{(count != 1 ? "s" : "")}"
                : "Nenhuma mensagem não lida";
        });
    }

    // ── Carregamento ──────────────────────────────────────────────────────

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag holds the box name, "recebidas" or "enviadas"; clicking the tab that is
        // already active does nothing.
        if (sender is not Button btn || btn.Tag is not string caixa) return;
        if (caixa == _caixaAtual) return;

        _caixaAtual = caixa;
        AtualizarAbas();
        _paginaAtual = 1;
        // Not awaited, so the detail panel is cleared straight away while the new box is still
        // loading.
        CarregarAsync();
        LimparDetalhe();
    }

    private void AtualizarAbas()
    {
        var activeStyle = (Style)FindResource("TabCardActive");
        var normalStyle  = (Style)FindResource("TabCard");
        TabRecebidas.Style = _caixaAtual == "recebidas" ? activeStyle : normalStyle;
        TabEnviadas.Style  = _caixaAtual == "enviadas"  ? activeStyle : normalStyle;
    }

    /// <summary>
    /// Increases by one for each call to CarregarAsync; a load whose number no longer matches is
    /// out of date.
    /// </summary>
    private int _cargaAtual;

    private async Task CarregarAsync()
    {
        // Only the newest load fills the list, so a slower answer to an older search or tab
        // can't replace it.
        var carga = ++_cargaAtual;
        LoadingPanel.Visibility  = Visibility.Visible;
        EmptyPanel.Visibility    = Visibility.Collapsed;

        try
        {
            var busca = TxtBusca.Text.Trim();
            // Always asks for page 1 and keeps the whole answer, because paging is done locally on
            // _todas.
            var dados = await ApiService.Instance.ListarMensagens(_caixaAtual, busca, 1);
            // A newer tab or search load has started while this one was waiting, so this result is
            // dropped.
            if (carga != _cargaAtual) return;
            _todas.Clear();
            foreach (var m in dados?.Dados ?? []) _todas.Add(m);

            // Atualiza resumo
            int naoLidas = _caixaAtual == "recebidas"
                ? _todas.Count(m => !m.Lida)
                : 0;

            // Only the current box's summary is rewritten; the other box keeps its last text.
            if (_caixaAtual == "recebidas")
                TbResumoRecebidas.Text = naoLidas > 0 ? $"{naoLidas} mensage{(naoLidas != 1 ? "ns" : "m")} não lida{(naoLidas != 1 ? "s" : "")}" : "Nenhuma mensagem não lida";

            if (_caixaAtual == "enviadas")
                TbResumoEnviadas.Text = $"{_todas.Count} mensage{(_todas.Count != 1 ? "ns" : "m")} enviada{(_todas.Count != 1 ? "s" : "")}";

            // Mostra botão compor conforme perfil
            var perfil = SessionService.Instance.Usuario?.Perfil;
            // A null user or profile matches neither value, so the compose button is hidden.
            BtnCompor.Visibility = perfil is "ADMIN" or "SECRETARIO"
                ? Visibility.Visible : Visibility.Collapsed;

            // Keeps the current page number; AplicarFiltroEpaginacao pulls it back into range if
            // the new list is shorter.
            AplicarFiltroEpaginacao();
        }
        catch (Exception ex)
        {
            EbdDialog.ShowError("Erro ao carregar mensagens: " + ex.Message, "Erro");
        }
        finally
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    // ── Filtro e paginação ────────────────────────────────────────────────

    private IEnumerable<MensagemDto> FiltrarMensagens()
    {
        IEnumerable<MensagemDto> q = _todas;

        q = _filtro switch
        {
            "Não lidas"      => q.Where(m => !m.Lida),
            "Lidas"          => q.Where(m => m.Lida),
            "Mensagem direta"=> q.Where(m => CategoriaDe(m) == "Mensagem direta"),
            "Para todos"     => q.Where(m => CategoriaDe(m) == "Para todos"),
            _                => q
        };

        return q;
    }

    private void AplicarFiltroEpaginacao()
    {
        // Can run before these named elements exist, for example when a combo box raises
        // SelectionChanged while InitializeComponent is running; then it does nothing.
        if (TbPagInfo == null || EmptyPanel == null || ListaPaginas == null) return;

        var lista = FiltrarMensagens().ToList();
        int total = lista.Count;
        // With 23 messages and 10 per page, this gives Ceiling(2.3) = 3 pages; an empty list still
        // counts as one page.
        int totalPaginas = Math.Max(1, (int)Math.Ceiling((double)total / _porPagina));

        // Page changes from the buttons or a shorter list are clamped here, so any page number set
        // by callers ends up between 1 and totalPaginas.
        if (_paginaAtual > totalPaginas) _paginaAtual = totalPaginas;
        if (_paginaAtual < 1) _paginaAtual = 1;

        // On page 3 of 23 messages, start is 20 and end is 23, so the text shows "Mostrando 21 a
        // 23 de 23 mensagens".
        int start = (_paginaAtual - 1) * _porPagina;
        int end   = Math.Min(start + _porPagina, total);

        // Itens da página atual
        _itens.Clear();
        // The second argument is true only in the received box.
        for (int i = start; i < end; i++)
            _itens.Add(new MensagemVm(lista[i], _caixaAtual == "recebidas"));

        // Info de paginação
        var label = _caixaAtual == "recebidas" ? "recebidas" : "enviadas";
        TbPagInfo.Text = total == 0
            ? $"Nenhuma mensagem {label}"
            : $"Mostrando {start + 1} a {end} de {total} mensagens";

        // Botões de página (janela de ±2)
        _paginas.Clear();
        // Shows up to five page buttons around the current page. With 10 pages on page 9,
        // windowStart is 7, windowEnd is Min(10, 11) = 10, and windowStart is moved back to 6,
        // giving pages 6 to 10. With 3 pages on page 1, the window is 1 to 3.
        int windowStart = Math.Max(1, _paginaAtual - 2);
        int windowEnd   = Math.Min(totalPaginas, windowStart + 4);
        windowStart     = Math.Max(1, windowEnd - 4);

        for (int p = windowStart; p <= windowEnd; p++)
            _paginas.Add(new PaginaVm(p, p == _paginaAtual));

        BtnPagPrev.IsEnabled = _paginaAtual > 1;
        BtnPagNext.IsEnabled = _paginaAtual < totalPaginas;

        // Empty state
        EmptyPanel.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
        TbEmptyMsg.Text  = $"Nenhuma mensagem {label}";
        TbEmptyDesc.Text = _caixaAtual == "recebidas"
            ? "Você não recebeu nenhuma mensagem ainda."
            : "Você ainda não enviou nenhuma mensagem.";
    }

    /// <summary>
    /// Each keystroke starts a new load; the _cargaAtual check lets only the latest one fill the
    /// list.
    /// </summary>
    private void TxtBusca_Changed(object sender, TextChangedEventArgs e) => CarregarAsync();

    private void CmbFiltro_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CmbFiltro.SelectedItem is ComboBoxItem item && item.Content is string val)
        {
            _filtro = val;
            _paginaAtual = 1;
            AplicarFiltroEpaginacao();
        }
    }

    private void CmbPorPagina_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CmbPorPagina.SelectedItem is ComboBoxItem item && item.Content is string val)
        {
            // Keeps only the digits of the item text, so "20 por página" becomes 20; text with no
            // digits or a zero is ignored.
            var digits = new string(val.Where(char.IsDigit).ToArray());
            if (int.TryParse(digits, out int parsed) && parsed > 0)
            {
                _porPagina = parsed;
                _paginaAtual = 1;
                AplicarFiltroEpaginacao();
            }
        }
    }

    private void BtnPagPrev_Click(object sender, RoutedEventArgs e)
    {
        if (_paginaAtual > 1) { _paginaAtual--; AplicarFiltroEpaginacao(); }
    }

    private void BtnPagNext_Click(object sender, RoutedEventArgs e)
    {
        // Has no upper bound check of its own; the button is disabled on the last page, and
        // AplicarFiltroEpaginacao clamps the number.
        _paginaAtual++; AplicarFiltroEpaginacao();
    }

    private void BtnPagina_Click(object sender, RoutedEventArgs e)
    {
        // The page button Tag must be a boxed int from PaginaVm; otherwise the click is ignored.
        if (sender is Button btn && btn.Tag is int p)
        {
            _paginaAtual = p;
            AplicarFiltroEpaginacao();
        }
    }

    // ── Selecionar mensagem e exibir detalhe ──────────────────────────────

    private async void ListaMensagens_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing _itens or setting SelectedItem to null raises this event with no selection, and
        // it returns here, so the detail panel stays as it was.
        if (ListaMensagens.SelectedItem is not MensagemVm vm) return;

        var msg = vm.Mensagem;
        _mensagemSelecionada = msg;
        ExibirDetalhe(msg);

        // Only unread messages in the received box are marked; the local flag is set only after
        // the server call succeeds.
        if (!msg.Lida && _caixaAtual == "recebidas")
        {
            try
            {
                await ApiService.Instance.MarcarMensagemLida(msg.Id);
                msg.Lida = true;
                // Redraws the row, updates the unread counter, and pages again so that a "Não
                // lidas" filter drops the message that was just read.
                ListaMensagens.Items.Refresh();
                NotificacaoService.Instance.ResetarContador();
                AplicarFiltroEpaginacao();
            }
            catch { }
        }
    }

    private void ExibirDetalhe(MensagemDto msg)
    {
        PainelVazio.Visibility       = Visibility.Collapsed;
        DetalheHeaderVazio.Visibility= Visibility.Collapsed;
        DetalheHeader.Visibility     = Visibility.Visible;
        DetalheConteudo.Visibility   = Visibility.Visible;

        TbDetalheIniciais.Text = msg.Iniciais;
        TbDetalheRemetente.Text= msg.RemetenteDisplay;
        TbDetalheEmail.Text    = msg.RemetenteEmail ?? "";
        TbDetalheData.Text     = msg.DataFormatada;
        TbDetalheTitulo.Text   = msg.Titulo;
        TbDetalheCorpo.Text    = msg.Corpo;
        DetalheAvatarBrush.ImageSource = AvatarCache.Get(msg.RemetenteFotoPerfilUrl);

        // Categoria
        var cat = CategoriaDe(msg);
        TbDetalheCategoria.Text = cat;
        var (bgColor, fgColor) = ColoresDaCategoria(cat);
        TbDetalheCategoria.Foreground = new SolidColorBrush(fgColor);
        BdCategoria.Background        = new SolidColorBrush(bgColor);

        // Meta
        TbDetalheMeta.Text = _caixaAtual == "enviadas" && msg.TotalDestinatarios > 0
            ? $"Enviada em {msg.DataCompleta} · {msg.TotalDestinatarios} destinatário(s) · {msg.TotalLidas} lida(s)"
            : $"Recebida em {msg.DataCompleta}";

        // Botão excluir: ADMIN pode excluir qualquer mensagem; outros só as próprias
        var perfil = SessionService.Instance.Usuario?.Perfil;
        // In the sent box delete is always offered; in the received box only the ADMIN profile
        // sees it.
        bool podeExcluir = _caixaAtual == "enviadas" || perfil == "ADMIN";
        BtnExcluirMsg.Visibility = podeExcluir ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LimparDetalhe()
    {
        _mensagemSelecionada = null;
        PainelVazio.Visibility        = Visibility.Visible;
        DetalheHeaderVazio.Visibility = Visibility.Visible;
        DetalheHeader.Visibility      = Visibility.Collapsed;
        DetalheConteudo.Visibility    = Visibility.Collapsed;
        // Also clears the list selection; the SelectionChanged handler returns early on null.
        ListaMensagens.SelectedItem   = null;
    }

    // ── Excluir ───────────────────────────────────────────────────────────

    private async void BtnExcluirMsg_Click(object sender, RoutedEventArgs e)
    {
        if (_mensagemSelecionada == null) return;
        await ExcluirMensagemAsync(_mensagemSelecionada);
    }

    private async void MenuExcluirMensagem_Click(object sender, RoutedEventArgs e)
    {
        // The context menu's DataContext is the clicked row's MensagemVm, so a message can be
        // deleted without selecting it first.
        if (sender is MenuItem mi && mi.DataContext is MensagemVm vm) await ExcluirMensagemAsync(vm.Mensagem);
    }

    private async Task ExcluirMensagemAsync(MensagemDto mensagem)
    {
        // Nothing is sent to the server unless the user confirms.
        var ok = await EbdDialog.ConfirmAsync(
            "Deseja excluir esta mensagem? Esta ação não pode ser desfeita.",
            "Excluir mensagem", "Confirmar", "Cancelar");

        if (!ok) return;

        try
        {
            await ApiService.Instance.ExcluirMensagem(mensagem.Id);
            // The detail panel is cleared only if it is showing the deleted message.
            if (_mensagemSelecionada?.Id == mensagem.Id)
                LimparDetalhe();
            // Reloads from the server instead of removing the item locally, so counts and
            // summaries are rebuilt as well.
            await CarregarAsync();
        }
        catch (Exception ex)
        {
            EbdDialog.ShowError("Erro ao excluir: " + ex.Message, "Erro");
        }
    }

    // ── Compor ────────────────────────────────────────────────────────────

    private void BtnCompor_Click(object sender, RoutedEventArgs e)
    {
        // A null argument opens the dialog with no preset recipient; Owner ties the modal dialog
        // to this page's window.
        var dialog = new ComporMensagemDialog(null) { Owner = Window.GetWindow(this) };
        // The list is reloaded only when the dialog closes with true.
        if (dialog.ShowDialog() == true)
            _ = CarregarAsync();
    }

    private void MenuEnviarMensagem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.DataContext is not MensagemVm vm) return;
        var remetenteId = vm.Mensagem.RemetenteId;
        // Replying needs the sender's id; without one, a warning is shown and no dialog opens.
        if (string.IsNullOrWhiteSpace(remetenteId))
        {
            EbdDialog.ShowWarning("Não foi possível identificar o remetente desta mensagem.", "Remetente");
            return;
        }
        var dialog = new ComporMensagemDialog(remetenteId) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
            _ = CarregarAsync();
    }

    // ── Helpers estáticos ─────────────────────────────────────────────────

    public static string CategoriaDe(MensagemDto m)
    {
        if (m.TotalDestinatarios >= 50) return "Para todos";
        if (m.TotalDestinatarios > 1)  return "Para membros";
        return "Mensagem direta";
    }

    public static (System.Windows.Media.Color bg, System.Windows.Media.Color fg) ColoresDaCategoria(string cat) => cat switch
    {
        "Mensagem direta" => (
            System.Windows.Media.Color.FromArgb(31,16,185,129),
            System.Windows.Media.Color.FromRgb(16,185,129)),
        "Para membros" => (
            System.Windows.Media.Color.FromArgb(31,168,85,247),
            System.Windows.Media.Color.FromRgb(168,85,247)),
        "Para professores" => (
            System.Windows.Media.Color.FromArgb(31,139,92,246),
            System.Windows.Media.Color.FromRgb(139,92,246)),
        "Para secretaria" => (
            System.Windows.Media.Color.FromArgb(31,245,158,11),
            System.Windows.Media.Color.FromRgb(245,158,11)),
        _ => (
            System.Windows.Media.Color.FromArgb(31,107,114,128),
            System.Windows.Media.Color.FromRgb(107,114,128))
    };
}
