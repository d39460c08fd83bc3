/*
 * Drives a WPF reports page whose tab indexes 0–2 hold lesson status, quarter data and analyses,
 * all scoped to the quarter and year in `_ano`/`_trim`. The quarter buttons, `RefreshAsync` and
 * tab changes all go through `RecarregarTabAtiva`, which starts the active tab's loader without
 * awaiting it. On `Loaded` the page animates in, awaits `LoadAsync`, then applies a navigation
 * intent left in the static `Pending*` fields by another page; those fields are read once and
 * cleared. Two drawing helpers render a percentage arc and an animated line chart with grid, area
 * fill, dots and labels on a `Canvas`.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace EBD_Ixvito.Views.Pages;

/// <summary>
/// Relatórios EBD.
/// </summary>
public partial class RelatoriosPage : Page, IRefreshable
{
    /// <summary>
    /// The reload is only started, not awaited, so the returned task is already complete before the
    /// tab's data arrives.
    /// </summary>
    public Task RefreshAsync()
    {
        RecarregarTabAtiva();
        return Task.CompletedTask;
    }

    private int _ano = DateTime.Now.Year;
    /// <summary>
    /// Maps month to quarter with integer division, e.g. May: (5 - 1) / 3 + 1 = 2; months 10–12
    /// give 4.
    /// </summary>
    private int _trim = (DateTime.Now.Month - 1) / 3 + 1;
    /// <summary>
    /// The lesson list that `AplicarIntentNavegacao` searches by id, so it must be filled before a
    /// lesson intent is applied.
    /// </summary>
    private List<LicaoStatusVM> _licoes = new();
    private LicaoStatusVM? _selecionada;
    /// <summary>
    /// Key of the chosen analysis; while it is null, reloading the analyses tab does nothing.
    /// </summary>
    private string? _analiseAtiva;
    private RankingResponse? _detRanking;
    private TesourariaResponse? _detTesouraria;

    // Seções alvo para scroll após abrir análises via tile de saúde.
    // Share estático pra Dashboard poder falar com a Page antes dela ser montada.
    // AplicarIntentNavegacao lê e zera depois de aplicar.
    public static string? PendingTab;          // "Licoes" | "Trimestre" | "Analises"
    public static string? PendingAnalise;      // subtab em Analises
    public static bool PendingScrollSaude;        // só aplica se PendingTab == "Analises"
    public static bool PendingScrollExcessoFaltas; // idem pra excesso de faltas
    public static string? PendingLicaoId;      // tab Lições + seleciona esta lição na lista
    /// <summary>
    /// Scroll targets read after an analysis loads; when the needed one is null, no scroll is done.
    /// </summary>
    private FrameworkElement? _saudeAnchor;
    private FrameworkElement? _excessoFaltasAnchor;

    public RelatoriosPage()
    {
        InitializeComponent();
        // `LoadAsync` is awaited before the intent so that `_licoes` already holds the quarter's
        // lessons when a lesson id is looked up.
        Loaded += async (_, _) =>
        {
            AnimateIn(RootGrid);
            await LoadAsync();
            await AplicarIntentNavegacao();
        };
    }

    private async Task AplicarIntentNavegacao()
    {
        // Copies and clears every static intent before the first await, so an intent is applied
        // once and a later load of the page starts clean.
        var tab = PendingTab;
        var analise = PendingAnalise;
        var scroll = PendingScrollSaude;
        var scrollFalt = PendingScrollExcessoFaltas;
        var licaoId = PendingLicaoId;
        PendingTab = null;
        PendingAnalise = null;
        PendingScrollSaude = false;
        PendingScrollExcessoFaltas = false;
        PendingLicaoId = null;

        // Intent de lição específica: tab Lições + seleciona a lição na lista.
        if (!string.IsNullOrEmpty(licaoId))
        {
            // Index 0 is the lessons tab; a lesson intent returns early and ignores any tab or
            // analysis intent.
            MainTab.SelectedIndex = 0;
            // Looked up in the list LoadAsync just filled. If the id is not in the selected
            // quarter's list, the Lessons tab still opens but the selection stays as it was.
            var alvo = _licoes.FirstOrDefault(l => l.Id == licaoId);
            if (alvo is not null) LstLicoes.SelectedItem = alvo;
            return;
        }

        // With no lesson and no tab intent, the page keeps its default tab.
        if (string.IsNullOrEmpty(tab)) return;

        switch (tab)
        {
            case "Trimestre":
                MainTab.SelectedIndex = 1;
                break;
            case "Analises":
                MainTab.SelectedIndex = 2;
                if (string.IsNullOrEmpty(analise)) break;
                _analiseAtiva = analise;
                // Resets all seven analysis buttons to the unselected look, then highlights the
                // one whose `Tag` equals the requested key.
                foreach (var b in new[] { BtnA1, BtnA2, BtnA3, BtnA4, BtnA5, BtnA6, BtnA7 })
                {
                    b.Background = (Brush)FindResource("SurfaceBrush");
                    b.BorderBrush = (Brush)FindResource("BorderBrush");
                }
                var botaoAlvo = new[] { BtnA1, BtnA2, BtnA3, BtnA4, BtnA5, BtnA6, BtnA7 }
                    .FirstOrDefault(b => b.Tag as string == analise);
                // If no button's `Tag` matches, none is highlighted but the analysis is still
                // loaded.
                if (botaoAlvo is not null)
                {
                    botaoAlvo.Background = (Brush)FindResource("Surface3Brush");
                    botaoAlvo.BorderBrush = (Brush)FindResource("AccentBrush");
                }
                // Awaited so the analysis finishes loading before an anchor is picked below.
                await CarregarAnalise(analise);
                // Escolhe o alvo de scroll: saúde ou excesso de faltas.
                var alvoScroll = scroll ? _saudeAnchor
                  : scrollFalt ? _excessoFaltasAnchor
                  : null;
                if (alvoScroll is not null)
                {
                    // Queued at `Background` priority so it runs after layout, when the anchor's
                    // position inside `ScrollAnalise` is known; any exception from the transform
                    // or scroll is swallowed and the view stays where it is.
                    Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        try
                        {
                            // `pt.Y` is the anchor's distance from the visible top, so adding the
                            // current offset gives its absolute position; e.g. offset 200 and
                            // `pt.Y` 350 scroll to 538, leaving a 12 px margin above it.
                            var pt = alvoScroll.TransformToAncestor(ScrollAnalise)
                                               .Transform(new System.Windows.Point(0, 0));
                            ScrollAnalise.ScrollToVerticalOffset(
                                ScrollAnalise.VerticalOffset + pt.Y - 12);
                        }
                        catch { }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                break;
        }
    }

    private void AtualizarHeaderTrimestre()
    {
        TbTrimHeader.Text = $"{_trim}º Trimestre de {_ano}";
    }

    private bool InTrimestre(string dataAula)
    {
        // Dates that fail `DateTime.TryParse` under the current culture count as outside every
        // quarter.
        if (!DateTime.TryParse(dataAula, out var d)) return false;
        // Same month-to-quarter formula as `_trim`, e.g. August gives 3.
        int t = (d.Month - 1) / 3 + 1;
        return d.Year == _ano && t == _trim;
    }

    private void BtnTrimAnterior_Click(object sender, RoutedEventArgs e)
    {
        // Stepping back from quarter 1 wraps to quarter 4 of the previous year.
        _trim--;
        if (_trim < 1) { _trim = 4; _ano--; }
        AtualizarHeaderTrimestre();
        RecarregarTabAtiva();
    }

    private void BtnTrimProximo_Click(object sender, RoutedEventArgs e)
    {
        // Stepping past quarter 4 wraps to quarter 1 of the next year.
        _trim++;
        if (_trim > 4) { _trim = 1; _ano++; }
        AtualizarHeaderTrimestre();
        RecarregarTabAtiva();
    }

    private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Before `Loaded`, the load is left to the `Loaded` handler.
        if (!IsLoaded) return;
        // Conteúdos internos (ex.: ScrollViewer da lista de lições scrollando) disparam o
        // MainTab_SelectionChanged como bubbled events; só reagimos quando a origem é o próprio MainTab.
        if (!ReferenceEquals(e.OriginalSource, MainTab)) return;
        // Marks the event handled so it bubbles no further.
        e.Handled = true;
        RecarregarTabAtiva(animate: true);
    }

    /// <summary>
    /// Recarrega a tab ativa. Por padrão sem animação.
    /// </summary>
    private void RecarregarTabAtiva(bool animate = false)
    {
        if (animate) AnimateIn(MainTab);
        switch (MainTab.SelectedIndex)
        {
            // Fire-and-forget; each loader handles its own errors.
            case 0: _ = LoadAsync(); break;
            case 1: _ = LoadT2Data(); break;
            // The analyses tab reloads only once an analysis has been chosen.
            case 2: if (_analiseAtiva is not null) _ = CarregarAnalise(_analiseAtiva); break;
            default: break;
        }
    }

    // ═══════════════════════════════════════════════════════════════════
    //  HELPERS — Arco de progresso
    // ═══════════════════════════════════════════════════════════════════
    private static void SetArc(Path arc, TextBlock label, double percent,
        double cx = 42, double cy = 42, double r = 34)
    {
        // Converts percent to degrees clamped to [0, 359.99], e.g. 50% gives 180; a full 360 would
        // put the end point on the start point, and an `ArcSegment` then draws nothing.
        double percentualGeom = Math.Max(0, Math.Min(359.99, percent * 3.6));
        // Subtracts 90° so 0 lies at the top, where `StartPoint` is; 50% gives 90°, so the end is
        // (cx, cy + r) at the bottom.
        double radianos = (percentualGeom - 90) * Math.PI / 180.0;
        double endX = cx + r * Math.Cos(radianos);
        double endY = cy + r * Math.Sin(radianos);

        var figura = new PathFigure
        {
            StartPoint = new Point(cx, cy - r),
            IsClosed   = false
        };
        figura.Segments.Add(new ArcSegment(
            new Point(endX, endY),
            new Size(r, r),
            rotationAngle: 0,
            isLargeArc: percentualGeom > 180,
            sweepDirection: SweepDirection.Clockwise,
            isStroked: true));

        arc.Data = new PathGeometry(new[] { figura });
        // The label shows the unclamped value, so 120 reads "120%" while the arc stops just short
        // of a full circle.
        label.Text = $"{percent:F0}%";
    }

    /// <summary>
    /// Anima um elemento (fade + slide-up).
    /// </summary>
    private static void AnimateIn(UIElement element)
    {
        // Reuses an existing `TranslateTransform`; any other transform is replaced by one.
        if (element.RenderTransform is not TranslateTransform)
            element.RenderTransform = new TranslateTransform { Y = 10 };
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Each call restarts from opacity 0 and 10 px down, whatever the element's current state.
        element.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        ((TranslateTransform)element.RenderTransform).BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(300)) { EasingFunction = ease });
    }

    // ═══════════════════════════════════════════════════════════════════
    //  HELPERS — gráfico de linha com área
    // ═══════════════════════════════════════════════════════════════════
    private void DrawLineChart(Canvas canvas, IReadOnlyList<(string Label, double Value)> points)
    {
        canvas.Children.Clear();

        // With no points, only a placeholder text is drawn, synchronously.
        if (points.Count == 0)
        {
            canvas.Children.Add(new TextBlock
            {
                Text = "Sem dados para exibir",
                Foreground = (Brush)FindResource("TextMutedBrush"),
                FontSize = 12
            });
            return;
        }

        // Deferred so `ActualWidth` reflects layout, with a 520 px minimum; the height comes from
        // `canvas.Height`, so the canvas needs an explicit `Height`.
        canvas.Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // Clears again because children may have been added between the call and this queued
            // draw, e.g. by another draw queued earlier.
            canvas.Children.Clear();
            double cw = Math.Max(canvas.ActualWidth, 520);
            double ch = canvas.Height;

            double leftPad = 38, topPad = 12, rightPad = 18, bottomPad = 50;
            // E.g. width 520 and height 200 give a plot area of 464 × 138.
            double plotW = cw - leftPad - rightPad;
            double plotH = ch - topPad - bottomPad;

            // Linhas de grade horizontais
            var gridBrush = new SolidColorBrush(((SolidColorBrush)FindResource("BorderBrush")).Color)
            { Opacity = 0.35 };
            for (int g = 0; g <= 4; g++)
            {
                // Five lines at 100%, 75%, 50%, 25% and 0% from top to bottom, each labelled at
                // the left edge 8 px above the line.
                double gy = topPad + plotH * g / 4;
                canvas.Children.Add(new Line
                {
                    X1 = leftPad, X2 = leftPad + plotW,
                    Y1 = gy, Y2 = gy,
                    Stroke = gridBrush, StrokeThickness = 1
                });
                canvas.Children.Add(new TextBlock
                {
                    Text = $"{100 - g * 25}%",
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    FontSize = 10
                });
                Canvas.SetLeft(canvas.Children[^1], 0);
                Canvas.SetTop(canvas.Children[^1], gy - 8);
            }

            // Geometria da linha
            var lineGeom = new StreamGeometry();
            using (var ctx = lineGeom.Open())
            {
                for (int i = 0; i < points.Count; i++)
                {
                    // A single point is centred; otherwise points spread evenly, e.g. 3 points
                    // over 464 px sit at x = 38, 270 and 502.
                    double x = leftPad + (points.Count == 1
                        ? plotW / 2
                        : plotW * i / (points.Count - 1));
                    // Values are clamped to 0–100 with 100 at the top, e.g. 75 with plot height
                    // 138 gives y = 12 + 138 × 0.25 = 46.5.
                    double y = topPad + plotH * (1 - Math.Clamp(points[i].Value, 0, 100) / 100);
                    if (i == 0) ctx.BeginFigure(new Point(x, y), false, false);
                    else        ctx.LineTo(new Point(x, y), true, false);
                }
            }
            lineGeom.Freeze();

            // Geometria da área (preenchimento suave por baixo da linha)
            var areaGeom = new StreamGeometry();
            using (var ctx = areaGeom.Open())
            {
                for (int i = 0; i < points.Count; i++)
                {
                    double x = leftPad + (points.Count == 1
                        ? plotW / 2
                        : plotW * i / (points.Count - 1));
                    double y = topPad + plotH * (1 - Math.Clamp(points[i].Value, 0, 100) / 100);
                    if (i == 0) ctx.BeginFigure(new Point(x, y), isFilled: true, isClosed: true);
                    else        ctx.LineTo(new Point(x, y), true, false);
                }
                // Runs down to the plot's bottom-right and bottom-left corners so the closed
                // figure fills the space under the line.
                ctx.LineTo(new Point(leftPad + plotW, topPad + plotH), true, false);
                ctx.LineTo(new Point(leftPad,         topPad + plotH), true, false);
            }
            areaGeom.Freeze();

            var areaFill = new LinearGradientBrush(
                Color.FromArgb(90, 91, 124, 255),
                Color.FromArgb(8,  91, 124, 255),
                90);
            var areaPath = new Path { Data = areaGeom, Fill = areaFill, Opacity = 0 };
            canvas.Children.Add(areaPath);
            areaPath.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)));

            // Linha principal com animação "desenhando"
            var linePath = new Path
            {
                Data = lineGeom,
                Stroke = (Brush)FindResource("AccentBrush"),
                StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            canvas.Children.Add(linePath);

            // Dash and gap are each `totalLen`, so animating the offset from `totalLen` to 0
            // reveals the stroke from its start, looking like the line is being drawn.
            var totalLen = Math.Max(1, plotW * 2);
            linePath.StrokeDashArray = new DoubleCollection { totalLen, totalLen };
            linePath.StrokeDashOffset = totalLen;
            linePath.BeginAnimation(Shape.StrokeDashOffsetProperty,
                new DoubleAnimation(totalLen, 0, TimeSpan.FromMilliseconds(620))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });

            // Pontinhos com fade-in suave (escalonados)
            for (var i = 0; i < points.Count; i++)
            {
                double x = leftPad + (points.Count == 1 ? plotW / 2 : plotW * i / (points.Count - 1));
                double y = topPad + plotH * (1 - Math.Clamp(points[i].Value, 0, 100) / 100);
                var dot = new Ellipse { Width = 9, Height = 9,
                    Fill = (Brush)FindResource("SurfaceBrush"),
                    Stroke = (Brush)FindResource("AccentBrush"),
                    StrokeThickness = 2, Opacity = 0 };
                Canvas.SetLeft(dot, x - 4.5);
                Canvas.SetTop(dot, y - 4.5);
                canvas.Children.Add(dot);
                // Staggered starts: dot i begins at 260 + 45·i ms, e.g. the third dot at 350 ms.
                dot.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
                    { BeginTime = TimeSpan.FromMilliseconds(260 + i * 45) });

                var label = new TextBlock
                {
                    Text = points[i].Label,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    FontSize = 10,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Width = 110
                };
                label.MaxHeight = 32;
                // Each label is 110 px wide, centred on its point by the −55 offset, and capped at
                // two lines below the plot.
                Canvas.SetLeft(label, x - 55);
                Canvas.SetTop(label, topPad + plotH + 8);
                canvas.Children.Add(label);
            }
        }));
    }

    // ═══════════════════════════════════════════════════════════════════
    //  TAB 1 — STATUS DAS LIÇÕES (master-detail)
    // ═══════════════════════════════════════════════════════════════════

    private void LstLicoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is ignored, so `_selecionada` keeps the last lesson chosen.
        if (LstLicoes.SelectedItem is LicaoStatusVM vm)
        {
            _selecionada = vm;
            CarregarDetalhe(vm);
        }
    }

}
