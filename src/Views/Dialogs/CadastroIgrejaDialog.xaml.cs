/*
 * A WPF dialog that covers its owner window, or the application's main window when no owner is
 * set, as a full overlay. It keeps matching the owner's bounds and plays an entrance animation:
 * the overlay and card fade in, the card scales up, and its sections appear one after another. The
 * dismiss button, overlay click, Escape or Enter, and a direct Close all go through
 * CloseWithAnimation. That method is guarded by _isClosing and sets DialogResult to true once the
 * fade-out finishes. When the owner is maximized, the bounds come from the monitor work area read
 * through user32 and converted to device-independent units.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EBD_Ixvito.Views.Dialogs;

public partial class CadastroIgrejaDialog : Window
{
    /// <summary>
    /// The field order of RECT and MONITORINFO follows the Win32 layout, because GetMonitorInfo
    /// writes into them by position.
    /// </summary>
    private struct RECT     { public int Left, Top, Right, Bottom; }

    private struct MONITORINFO
    {
        /// <summary>
        /// GetMonitorInfo needs this set to the struct's byte size before the call, which
        /// GetWorkAreaForWindow does.
        /// </summary>
        public int  cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    public CadastroIgrejaDialog()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
        Loaded += (_, _) =>
        {
            // Only one of these two windows is used, so the overlay follows the main window
            // whenever Owner is null.
            var owner = Owner ?? Application.Current?.MainWindow;
            if (owner != null)
            {
                // These handlers keep the overlay covering the owner while it moves, resizes or
                // changes state. They are removed when the dialog closes.
                SizeChangedEventHandler aoRedimensionar = (_, _) => SyncToOwner();
                EventHandler aoMover = (_, _) => SyncToOwner();
                owner.SizeChanged    += aoRedimensionar;
                owner.StateChanged   += aoMover;
                owner.LocationChanged += aoMover;
                Closed += (_, _) =>
                {
                    owner.SizeChanged    -= aoRedimensionar;
                    owner.StateChanged   -= aoMover;
                    owner.LocationChanged -= aoMover;
                };
            }
            // This first sync happens after the handlers are attached, so no owner change between
            // the two steps is missed.
            SyncToOwner();
            ApplyAccentClip();
            // The clip is a fixed rectangle built from the card's current size, so it must be
            // rebuilt each time the card resizes.
            Card.SizeChanged += (_, _) => ApplyAccentClip();
            Services.UiScaleService.Instance.ApplyDialog(this);
            StartOpenAnimation();
        };
    }

    /// <summary>
    /// Set only by CloseWithAnimation. It lets OnClosing tell the final close apart from a close
    /// request that still needs the animation.
    /// </summary>
    private bool _isClosing;

    // Mantém a mesma geometria arredondada do cartão na barra de acento,
    // evitando que seus cantos inferiores quadrados vazem sob o corpo do cartão.
    private void ApplyAccentClip()
    {
        // Before layout, ActualWidth and ActualHeight are 0, so no clip is built. The
        // Card.SizeChanged handler applies it once real sizes exist.
        if (Card.ActualWidth <= 0 || Card.ActualHeight <= 0) return;
        const double r = 17;
        AccentContainer.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, Card.ActualWidth, Card.ActualHeight), r, r);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // This runs as soon as the native handle exists, earlier than Loaded, so the window starts
        // at the owner's bounds.
        SyncToOwner();
    }

    private void SyncToOwner()
    {
        var owner = Owner ?? Application.Current?.MainWindow;
        if (owner == null) return;

        // Left and Top of a maximized WPF window hold its restored position, so the monitor work
        // area is used instead.
        if (owner.WindowState == WindowState.Maximized)
        {
            var wa = GetWorkAreaForWindow(owner);
            Left   = wa.Left;
            Top    = wa.Top;
            Width  = wa.Width;
            Height = wa.Height;
        }
        else
        {
            Left   = owner.Left;
            Top    = owner.Top;
            // The size never drops below the dialog's own minimums. For example, an owner 300 wide
            // with a MinWidth of 400 gives a Width of 400.
            Width  = Math.Max(owner.ActualWidth,  MinWidth);
            Height = Math.Max(owner.ActualHeight, MinHeight);
        }
    }

    // Retorna a área de trabalho do monitor que contém a janela, em DIPs (unidades WPF).
    // GetMonitorInfo retorna physical px — converte via CompositionTarget.TransformFromDevice.
    private static Rect GetWorkAreaForWindow(Window w)
    {
        // Any failure in the native calls falls through to the primary monitor's work area.
        try
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd != IntPtr.Zero)
            {
                // Flag 2 returns the nearest monitor even when the window lies on none.
                var hMon = MonitorFromWindow(hwnd, 2 /* MONITOR_DEFAULTTONEAREST */);
                var mi   = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfo(hMon, ref mi))
                {
                    var source = PresentationSource.FromVisual(w);
                    // M11 and M22 scale device pixels to DIPs. At 150% scaling M11 is about 0.667,
                    // so a work area 1920 px wide becomes 1280 DIPs. With no presentation source,
                    // the scale is 1.0.
                    double sx  = source?.CompositionTarget?.TransformFromDevice.M11 ?? 1.0;
                    double sy  = source?.CompositionTarget?.TransformFromDevice.M22 ?? 1.0;
                    return new Rect(
                        mi.rcWork.Left * sx,  mi.rcWork.Top    * sy,
                        (mi.rcWork.Right  - mi.rcWork.Left) * sx,
                        (mi.rcWork.Bottom - mi.rcWork.Top)  * sy);
                }
            }
        }
        catch { }

        // Fallback: DIPs do monitor primário
        return SystemParameters.WorkArea;
    }

    // ───── Animação de abertura ─────
    private void StartOpenAnimation()
    {
        var spring = new CubicEase { EasingMode = EasingMode.EaseOut };
        var dur    = TimeSpan.FromMilliseconds(220);

        var sb = new Storyboard();
        AddAnim(sb, Overlay, OpacityProperty, 0.0, 1.0, dur, null);
        AddAnim(sb, Card,    OpacityProperty, 0.0, 1.0, dur, null);
        AddAnim(sb, CardScale, ScaleTransform.ScaleXProperty, 0.92, 1.0, dur, spring);
        AddAnim(sb, CardScale, ScaleTransform.ScaleYProperty, 0.92, 1.0, dur, spring);
        sb.Begin(this);

        // Staggered entrance para cada seção
        (UIElement element, TranslateTransform? tr)[] items =
        {
            (IconBorder,    IconTranslate),
            (TitleText,     TitleTranslate),
            (InfoCard,      InfoTranslate),
            (BannerBorder,  BannerTranslate),
            (QrTitle,       QrTitleTranslate),
            (QrPanel,       QrTranslate),
            (HintText,      null),
            (BtnEntendi,    BtnTranslate),
        };

        for (int i = 0; i < items.Length; i++)
        {
            var (el, tr) = items[i];
            // Each section waits 55 ms longer than the one before it. IconBorder starts at 80 ms
            // and BtnEntendi, the eighth item, at 80 + 7*55 = 465 ms.
            var delay    = TimeSpan.FromMilliseconds(80 + i * 55);

            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
            {
                BeginTime      = delay,
                EasingFunction = spring,
            };
            el.BeginAnimation(OpacityProperty, fade);

            // HintText has no transform, so it only fades in, while the other sections also slide
            // up 12 units over 260 ms.
            if (tr != null)
            {
                var slide = new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(260))
                {
                    BeginTime      = delay,
                    EasingFunction = spring,
                };
                tr.BeginAnimation(TranslateTransform.YProperty, slide);
            }
        }
    }

    private void CloseWithAnimation()
    {
        // Repeated triggers such as a double click or a key press during the fade-out are ignored.
        if (_isClosing) return;
        _isClosing = true;

        var easing = new CubicEase { EasingMode = EasingMode.EaseIn };
        var dur    = TimeSpan.FromMilliseconds(140);

        var sb = new Storyboard();
        // A null From animates from the current value, so closing stays smooth even if the
        // entrance animation is still running.
        AddAnim(sb, Overlay,   OpacityProperty, null, 0.0, dur, null);
        AddAnim(sb, Card,      OpacityProperty, null, 0.0, dur, null);
        AddAnim(sb, CardScale, ScaleTransform.ScaleXProperty, null, 0.96, dur, easing);
        AddAnim(sb, CardScale, ScaleTransform.ScaleYProperty, null, 0.96, dur, easing);
        // The result is set only after the fade-out completes, so the window stays visible for the
        // whole animation.
        sb.Completed += (_, _) => DialogResult = true;
        sb.Begin(this);
    }

    private static void AddAnim(Storyboard sb, DependencyObject target,
        DependencyProperty prop, double? from, double to, TimeSpan duration,
        IEasingFunction? easing)
    {
        var anim = new DoubleAnimation { To = to, Duration = duration, EasingFunction = easing };
        // Without From, the animation starts from the property's current animated value.
        if (from.HasValue) anim.From = from.Value;
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, new PropertyPath(prop));
        sb.Children.Add(anim);
    }

    // ───── Handlers ─────
    private void BtnClose_Click(object sender, RoutedEventArgs e) => CloseWithAnimation();
    private void Overlay_Click(object sender, MouseButtonEventArgs e) => CloseWithAnimation();

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Enter dismisses the dialog just as Escape does, and both mark the key as handled.
        if (e.Key is Key.Escape or Key.Enter)
        {
            e.Handled = true;
            CloseWithAnimation();
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_isClosing)
        {
            // The first close request is cancelled and replaced by the animation. When
            // DialogResult later closes the window, _isClosing is true and the close goes through.
            e.Cancel = true;
            CloseWithAnimation();
            return;
        }
        base.OnClosing(e);
    }
}
