/*
 * A modal overlay dialog sizes itself to its owner window, loads the active users other than the
 * signed-in one, and lets the author send a titled message to everyone or to a chosen set of
 * recipients. Loading aligns the overlay, hooks the owner's move and resize events, draws the
 * recipient mode, runs the entry animation and then awaits the user request, which may preselect
 * an initial recipient. The mode flag and the selection set are shared by the card handlers, the
 * checkmark refresh and the send handler. Every close path goes through CloseDialog, which sets
 * DialogResult once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EBD_Ixvito.Services;
using EBD_Ixvito.Models;

namespace EBD_Ixvito.Views.Dialogs
{
    public partial class ComporMensagemDialog : Window
    {
        /// <summary>
        /// Used only after users load: it is preselected only if that id is among them.
        /// </summary>
        private readonly string? _destinatarioInicialId;
        /// <summary>
        /// Set by the first CloseDialog call, so DialogResult is written once and OnClosing can
        /// tell whether a close already came through CloseDialog.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// True sends to everyone and ignores _selecionados; false sends only to the ids in
        /// _selecionados.
        /// </summary>
        private bool _todosSelecionado = true;

        private readonly List<Models.UsuarioDto> _usuarios = new();
        /// <summary>
        /// Holds recipient ids; a set, so toggling a card adds or removes one entry and never
        /// duplicates it.
        /// </summary>
        private readonly HashSet<string> _selecionados = new();

        public ComporMensagemDialog(string? destinatarioInicialId = null)
        {
            _destinatarioInicialId = destinatarioInicialId;
            // A null or blank id starts in all mode; any other id starts in selection mode. If
            // that id is not among the loaded users, the dialog stays in selection mode with
            // nothing selected, and sending asks for a recipient.
            _todosSelecionado = string.IsNullOrWhiteSpace(destinatarioInicialId);
            InitializeComponent();
        }

        // ── Ciclo de vida ────────────────────────────────────────────

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Cobre a mesma área da janela pai
            AjustarParaOwner();

            // The handlers keep the overlay aligned while the owner moves, resizes or changes
            // state. They are removed from the owner when this dialog closes.
            if (Owner is { } o)
            {
                // The delegates are kept in locals so the same instances can be removed later; a
                // fresh lambda passed to -= would not match the one added.
                EventHandler aoMover = (_, _) => AjustarParaOwner();
                SizeChangedEventHandler aoRedimensionar = (_, _) => AjustarParaOwner();
                o.LocationChanged += aoMover;
                o.SizeChanged     += aoRedimensionar;
                o.StateChanged    += aoMover;
                Closed += (_, _) =>
                {
                    o.LocationChanged -= aoMover;
                    o.SizeChanged     -= aoRedimensionar;
                    o.StateChanged    -= aoMover;
                };
            }

            AtualizarAlcanceUI();
            StartOpenAnimation();
            // Awaited last, so the overlay is already shown and animating while the request runs.
            await CarregarUsuariosAsync();
        }

        private void AjustarParaOwner()
        {
            if (Owner is not { } o) return;

            // Left and Top of a maximized WPF window report its restore position, so the primary
            // display's work area is used instead.
            if (o.WindowState == WindowState.Maximized)
            {
                // Owner maximizado → overlay cobre apenas a área de trabalho (respeita a taskbar)
                var wa = SystemParameters.WorkArea;
                Left   = wa.Left;
                Top    = wa.Top;
                Width  = wa.Width;
                Height = wa.Height;
            }
            else
            {
                // Overlay ajusta exatamente à janela do dialog pai
                Left   = o.Left;
                Top    = o.Top;
                // ActualWidth and ActualHeight are the owner's laid-out size.
                Width  = o.ActualWidth;
                Height = o.ActualHeight;
            }
        }

        /// <summary>
        /// A click on the overlay closes with a false result.
        /// </summary>
        private void Overlay_Click(object sender, MouseButtonEventArgs e) => CloseDialog();

        // ── Destinatários ────────────────────────────────────────────

        private async Task CarregarUsuariosAsync()
        {
            try
            {
                var resp = await ApiService.Instance.ListarUsuarios("ativos");
                // The list is cleared only after the request succeeds, so a failed load leaves it
                // as it was.
                _usuarios.Clear();
                // With no session user this is null, and no user is skipped as the current one.
                var meuId = SessionService.Instance.Usuario?.Id;
                // A null response or null item list iterates nothing and leaves the list empty.
                foreach (var u in resp?.Itens ?? [])
                {
                    if (string.IsNullOrEmpty(u.Id)) continue;
                    if (u.Id == meuId) continue; // Ignora o próprio usuário
                    _usuarios.Add(u);
                }

                ListaDestinatarios.ItemsSource = _usuarios.Select(u => new DestinatarioVm(u)).ToList();

                // Se veio um destinatário inicial, pré-seleciona
                if (!string.IsNullOrWhiteSpace(_destinatarioInicialId) &&
                    _usuarios.Any(u => u.Id == _destinatarioInicialId))
                {
                    _selecionados.Add(_destinatarioInicialId);
                    _todosSelecionado = false;
                    AtualizarAlcanceUI();
                    // Item containers exist only after layout; running at Loaded priority lets
                    // AtualizarCheckmarks find them, otherwise the preselected card would show no
                    // check.
                    await Dispatcher.InvokeAsync(AtualizarCheckmarks,
                        System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }
            catch (Exception ex)
            {
                EbdDialog.ShowError("Erro ao carregar usuários: " + ex.Message, "Erro");
            }
        }

        /// <summary>
        /// Switching mode leaves _selecionados untouched, so returning to selection mode shows the
        /// earlier choices.
        /// </summary>
        private void CardTodos_Click(object sender, MouseButtonEventArgs e)
        {
            _todosSelecionado = true;
            AtualizarAlcanceUI();
        }

        private void CardSel_Click(object sender, MouseButtonEventArgs e)
        {
            _todosSelecionado = false;
            AtualizarAlcanceUI();
        }

        private void AtualizarAlcanceUI()
        {
            CardTodos.BorderBrush     = _todosSelecionado ? FindResource("AccentBrush") as Brush : FindResource("BorderBrush") as Brush;
            CardTodos.BorderThickness = new Thickness(_todosSelecionado ? 2 : 1);
            CardSel.BorderBrush       = !_todosSelecionado ? FindResource("AccentBrush") as Brush : FindResource("BorderBrush") as Brush;
            CardSel.BorderThickness   = new Thickness(!_todosSelecionado ? 2 : 1);
            // The recipient list is hidden in all mode.
            PainelDestinatarios.Visibility = _todosSelecionado ? Visibility.Collapsed : Visibility.Visible;
        }

        private void DestinatarioCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Only a Border whose Tag holds a DestinatarioVm is handled; any other sender is
            // ignored.
            if ((sender as Border)?.Tag is not DestinatarioVm vm) return;

            if (_selecionados.Contains(vm.Id)) _selecionados.Remove(vm.Id);
            else                             _selecionados.Add(vm.Id);

            // Redraws every card, not just the clicked one.
            AtualizarCheckmarks();
        }

        private void AtualizarCheckmarks()
        {
            foreach (var item in ListaDestinatarios.Items)
            {
                if (item is not DestinatarioVm vm) continue;
                // Items with no generated container are skipped; they are styled on a later call.
                if (ListaDestinatarios.ItemContainerGenerator.ContainerFromItem(vm)
                    is not ContentPresenter cp) continue;

                // Acha o CheckIcon dentro do ContentPresenter via busca visual
                var check = FindChildByName<System.Windows.Shapes.Path>(cp, "CheckIcon");
                if (check != null)
                    check.Visibility = _selecionados.Contains(vm.Id) ? Visibility.Visible : Visibility.Collapsed;

                // Takes the first Border in depth-first order inside the item.
                var border = FindChildByType<Border>(cp);
                if (border != null)
                {
                    border.Background = _selecionados.Contains(vm.Id)
                        ? new SolidColorBrush(Color.FromArgb(0x1E, 0x3B, 0x82, 0xF6))
                        : FindResource("SurfaceBrush") as Brush;
                }
            }
        }

        // ── Composição ───────────────────────────────────────────────

        private void TxtCorpo_Changed(object sender, TextChangedEventArgs e)
        {
            var texto = TxtCorpo.Text;
            var count = texto.Length;
            // The limit is only shown here; nothing in this handler stops typing past it.
            TbContador.Text = $"{count}/1000";
            // For example 901 characters switch to the warning color, while 900 keep the secondary
            // brush.
            TbContador.Foreground = count > 900
                ? new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44))
                : FindResource("TextSecondaryBrush") as Brush;
        }

        private async void BtnEnviar_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed first, so a whitespace-only title or body counts as empty.
            var titulo = TxtTitulo.Text.Trim();
            var corpo  = TxtCorpo.Text.Trim();

            if (string.IsNullOrEmpty(titulo))
            {
                EbdDialog.ShowWarning("Informe o título da mensagem.", "Campo obrigatório");
                return;
            }
            if (string.IsNullOrEmpty(corpo))
            {
                EbdDialog.ShowWarning("Escreva o conteúdo da mensagem.", "Campo obrigatório");
                return;
            }
            if (!_todosSelecionado && _selecionados.Count == 0)
            {
                EbdDialog.ShowWarning("Selecione pelo menos um destinatário.", "Destinatários");
                return;
            }

            // Disabled while the request is awaited to block a second send; it is enabled again
            // only on failure, since success closes the dialog.
            BtnEnviar.IsEnabled = false;

            try
            {
                var request = new Models.MensagemCreateRequest
                {
                    Titulo       = titulo,
                    Corpo        = corpo,
                    Tipo         = "GERAL",
                    Todos        = _todosSelecionado,
                    Destinatarios = _todosSelecionado ? [] : _selecionados.ToList()
                };

                await ApiService.Instance.EnviarMensagem(request);

                EbdDialog.ShowSuccess("Mensagem enviada com sucesso!", "Enviada");
                CloseDialog(true);
            }
            catch (Exception ex)
            {
                EbdDialog.ShowError("Erro ao enviar: " + ex.Message, "Erro");
                BtnEnviar.IsEnabled = true;
            }
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => CloseDialog();

        // ── Fechamento ───────────────────────────────────────────────

        private void CloseDialog(bool result = false)
        {
            // Later calls return early, so the first result wins; after a successful send the true
            // result is not overwritten by the call from OnClosing.
            if (_isClosing) return;
            _isClosing = true;
            // On a window opened with ShowDialog, setting DialogResult also closes it.
            DialogResult = result;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A close that did not come through CloseDialog (Alt+F4, for example) is sent through
            // CloseDialog, so every close path sets DialogResult the same way. Set during a close,
            // DialogResult starts no second one, so this close goes on.
            if (!_isClosing)
                CloseDialog();
            base.OnClosing(e);
        }

        // ── Animação de entrada ───────────────────────────────────────

        private void StartOpenAnimation()
        {
            // Only the scale animations use this easing; the opacity fades are linear.
            var ease     = new CubicEase { EasingMode = EasingMode.EaseOut };
            var duration = TimeSpan.FromMilliseconds(220);

            var sb = new Storyboard();
            AddAnim(sb, Overlay,     OpacityProperty,                    0,    1,    duration, null);
            AddAnim(sb, CardShadow,  OpacityProperty,                    0,    0.32, duration, null);
            AddAnim(sb, Card,        OpacityProperty,                    0,    1,    duration, null);
            AddAnim(sb, CardScale,   ScaleTransform.ScaleXProperty,      0.94, 1,    duration, ease);
            AddAnim(sb, CardScale,   ScaleTransform.ScaleYProperty,      0.94, 1,    duration, ease);

            // The targets are set directly on each animation, so this only starts the storyboard
            // on this window.
            sb.Begin(this);
        }

        private static void AddAnim(Storyboard sb, DependencyObject target,
            DependencyProperty prop, double from, double to, TimeSpan duration, IEasingFunction? easing)
        {
            // From is explicit, so each run starts at the given value rather than at the current
            // one.
            var a = new DoubleAnimation { From = from, To = to, Duration = duration, EasingFunction = easing };
            Storyboard.SetTarget(a, target);
            Storyboard.SetTargetProperty(a, new PropertyPath(prop));
            sb.Children.Add(a);
        }

        // ── Helpers de árvore visual ─────────────────────────────────

        private static T? FindChildByName<T>(DependencyObject parent, string name)
            where T : FrameworkElement
        {
            // Depth-first pre-order search that returns the first element of type T with a
            // matching Name, or null.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T fe && fe.Name == name) return fe;
                var result = FindChildByName<T>(child, name);
                if (result != null) return result;
            }
            return null;
        }

        private static T? FindChildByType<T>(DependencyObject parent) where T : DependencyObject
        {
            // Same depth-first walk, returning the first element of type T at any depth.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) return t;
                var result = FindChildByType<T>(child);
                if (result != null) return result;
            }
            return null;
        }
    }

    // ── ViewModel de destinatário ──────────────────────────────────

    public class DestinatarioVm
    {
        public string Id { get; }
        public string Nome { get; }
        public string Email { get; }
        public string Iniciais { get; }
        public System.Windows.Media.ImageSource? AvatarImage { get; }

        public DestinatarioVm(Models.UsuarioDto u)
        {
            Id       = u.Id;
            // A blank name falls back to the email.
            Nome     = !string.IsNullOrWhiteSpace(u.Nome) ? u.Nome! : u.Email!;
            Email    = u.Email!;
            // Splitting on single spaces leaves empty pieces for repeated spaces; the length check
            // below skips them.
            var parts = Nome.Trim().Split(' ');
            var ini   = new System.Text.StringBuilder();
            foreach (var p in parts)
            {
                // At most two initials: "maria da silva" gives "MD", and "ana" gives "A".
                if (p.Length > 0) { ini.Append(char.ToUpper(p[0])); if (ini.Length == 2) break; }
            }
            // "?" appears when no piece has a letter, for example an empty email used as the name.
            Iniciais = ini.Length == 0 ? "?" : ini.ToString();

            // FotoPerfilUrl is preferred; FotoPerfil is used only when it is null.
            AvatarImage = AvatarCache.Get(u.FotoPerfilUrl ?? u.FotoPerfil);
        }
    }
}
