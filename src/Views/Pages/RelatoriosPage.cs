/*
 * Builds the report visuals of this WPF page. Bar and donut charts are drawn by hand into a
 * Canvas, and small card, row and message panels are assembled for the analysis area. The
 * professor analysis fetches data from ApiService and appends its pieces to AnalisePanel, so the
 * order of the Add calls sets the order in which they appear. Both chart methods clear the canvas
 * at once and then postpone the real drawing through Dispatcher.BeginInvoke, so the canvas can be
 * laid out first. The donut card redraws itself on Loaded and on every SizeChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

using System.Threading.Tasks;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages
{
    public partial class RelatoriosPage : Page, IRefreshable
    {
        /// <summary>
        /// Each row is (label, value in percent, bar brush) and becomes a trimmed label, a grey
        /// track, a fill whose width is animated and a value text, with five vertical grid lines
        /// behind them.
        /// </summary>
        private void DrawHorizontalBarChart(Canvas canvas, IReadOnlyList<(string Item1, double Item2, Brush Item3)> rows)
        {
            // Clearing before anything else keeps repeated draws from stacking old elements. An
            // empty list gets only a placeholder text and schedules no drawing.
            canvas.Children.Clear();
            if (rows.Count == 0)
            {
                canvas.Children.Add(new TextBlock { Text = "Sem dados para exibir", Foreground = ThemeBrush("TextMutedBrush"), FontSize = 12 });
                return;
            }

            // The drawing is queued on the dispatcher so it runs after the pending layout and
            // ActualWidth is available. The second Clear removes anything added between queueing
            // and running, for example by an earlier queued draw.
            canvas.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                canvas.Children.Clear();
                // Width is at least 560, and the track gets what is left after the 145 label
                // column and the 62 right margin, with a floor of 260. A canvas 800 wide gives a
                // track of 593; an unmeasured canvas (width 0) gives 560 - 207 = 353.
                var width = Math.Max(canvas.ActualWidth, 560);
                var labelWidth = 145d;
                var top = 18d;
                var right = 62d;
                var rowHeight = 46d;
                var trackWidth = Math.Max(260d, width - labelWidth - right);
                Brush gridBrush = ThemeBrush("BorderBrush", 0.38);
                Brush textMuted = ThemeBrush("TextMutedBrush");

                // g runs from 0 to 4 and places lines at 0, 25, 50, 75 and 100 percent of the
                // track, each as tall as all rows plus a small margin. With a track of 353 and g =
                // 2, x = 145 + 176.5 = 321.5.
                for (int g = 0; g <= 4; g++)
                {
                    var gridX = labelWidth + trackWidth * g / 4d;
                    canvas.Children.Add(new Line
                    {
                        X1 = gridX,
                        X2 = gridX,
                        Y1 = top - 2,
                        Y2 = top + rows.Count * rowHeight + 4,
                        Stroke = gridBrush,
                        StrokeThickness = 1
                    });
                    var label = new TextBlock { Text = $"{g * 25}%", Foreground = textMuted, FontSize = 10 };
                    // The offset of 11 puts the "NN%" caption roughly centred under its line. The
                    // caption sits 9 px below the last row.
                    Canvas.SetLeft(label, gridX - 11);
                    Canvas.SetTop(label, top + rows.Count * rowHeight + 9);
                    canvas.Children.Add(label);
                }

                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    // Rows are 46 px apart starting at 18, so row index 2 starts at y = 18 + 92 =
                    // 110.
                    var y = top + i * rowHeight;
                    // The label is 125 wide with an ellipsis, so long names stop 20 px before the
                    // track.
                    var name = new TextBlock { Text = row.Item1, Foreground = ThemeBrush("TextBrush"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Width = labelWidth - 20 };
                    Canvas.SetLeft(name, 0);
                    Canvas.SetTop(name, y + 3);
                    canvas.Children.Add(name);

                    var track = new Border { Width = trackWidth, Height = 22, Background = ThemeBrush("BorderBrush", 0.28), CornerRadius = new CornerRadius(7) };
                    Canvas.SetLeft(track, labelWidth);
                    Canvas.SetTop(track, y);
                    canvas.Children.Add(track);

                    // The fill starts at width 0, and each draw animates it from there to its
                    // target.
                    var fill = new Border { Width = 0, Height = 22, Background = row.Item3, CornerRadius = new CornerRadius(7) };
                    Canvas.SetLeft(fill, labelWidth);
                    Canvas.SetTop(fill, y);
                    canvas.Children.Add(fill);

                    // The text shows Item2 as given, with no decimals. The bar length below uses
                    // the result of Pct(Item2) instead.
                    var value = new TextBlock { Text = $"{row.Item2:F0}%", Foreground = ThemeBrush("TextBrush"), FontSize = 12, FontWeight = FontWeights.SemiBold };
                    Canvas.SetLeft(value, labelWidth + trackWidth + 14);
                    Canvas.SetTop(value, y + 2);
                    canvas.Children.Add(value);

                    // Pixel length = track width × percentage / 100. With a track of 353 and a Pct
                    // result of 50, the fill grows to 176.5.
                    var target = trackWidth * Pct(row.Item2) / 100d;
                    // The 520 ms cubic ease-out starts fast and slows as it reaches the target.
                    fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(520))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    });
                }
            }));
        }

        private void AddDonutChartCard(IReadOnlyList<(string Item1, double Item2, Brush Item3)> rows, string center, string subtitle)
        {
            // Height 260 fits the 224 px ring and the legend, and MinWidth 560 leaves room for the
            // legend column at x = 250. Both handlers capture the same rows and texts, so a resize
            // redraws identical data.
            var canvas = new Canvas { Height = 260, MinWidth = 560 };
            canvas.Loaded += (_, _) => DrawDonutChart(canvas, rows, center, subtitle);
            canvas.SizeChanged += (_, _) => DrawDonutChart(canvas, rows, center, subtitle);
            AnalisePanel.Children.Add(BuildPanel(canvas, new Thickness(14, 12, 14, 8)));
        }

        /// <summary>
        /// Draws a ring centred at (112,112) with radius 72 and a 34 px stroke. It has one arc per
        /// positive value, a filled centre holding the big number and subtitle, and a legend on the
        /// right.
        /// </summary>
        private void DrawDonutChart(Canvas canvas, IReadOnlyList<(string Item1, double Item2, Brush Item3)> rows, string center, string subtitle)
        {
            canvas.Children.Clear();
            canvas.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                canvas.Children.Clear();
                double cx = 112, cy = 112, radius = 72, strokeW = 34;
                // Negative values count as zero. If nothing positive remains, a single placeholder
                // row of value 1 stands in, giving a full grey ring and one legend line.
                var total = rows.Sum(r => Math.Max(0, r.Item2));
                if (total <= 0)
                {
                    rows = new[] { ("Sem dados", 1d, ThemeBrush("BorderBrush", 0.8)) };
                    total = 1;
                }

                // The full ellipse lies under the arcs as a background track, so gaps and skipped
                // slices show this colour.
                var track = new Ellipse { Width = radius * 2, Height = radius * 2, Stroke = ThemeBrush("BorderBrush", 0.34), StrokeThickness = strokeW };
                Canvas.SetLeft(track, cx - radius);
                Canvas.SetTop(track, cy - radius);
                canvas.Children.Add(track);

                // -90 degrees is the top of the circle, because ArcGeometry places points with
                // cos/sin on screen coordinates where y grows downward.
                double start = -90;
                foreach (var row in rows)
                {
                    var value = Math.Max(0, row.Item2);
                    // Slices share 359.6 degrees rather than 360, so a lone slice never has equal
                    // start and end points, which an ArcSegment would draw as nothing. Values 30
                    // and 10 give sweeps of 269.7 and 89.9. Slices of 0.01 degrees or less are
                    // skipped and do not move start.
                    var sweep = value / total * 359.6;
                    if (sweep <= 0.01) continue;

                    var end = start + sweep;
                    var arc = new Path
                    {
                        Stroke = row.Item3,
                        StrokeThickness = strokeW,
                        StrokeStartLineCap = PenLineCap.Flat,
                        StrokeEndLineCap = PenLineCap.Flat,
                        Data = ArcGeometry(cx, cy, radius, start, end),
                        Opacity = 0.95
                    };
                    canvas.Children.Add(arc);
                    // Each arc after the first begins 0.4 degrees later, leaving a thin visible
                    // gap between neighbouring slices.
                    start = end + 0.4;
                }

                // The 96 px disc is added after the arcs so it draws above them and gives the
                // centre texts a solid background.
                var innerBg = new Ellipse { Width = 96, Height = 96, Fill = ThemeBrush("SurfaceBrush") };
                Canvas.SetLeft(innerBg, cx - 48);
                Canvas.SetTop(innerBg, cy - 48);
                canvas.Children.Add(innerBg);

                var centerText = new TextBlock
                {
                    Text = center,
                    FontSize = 26,
                    FontWeight = FontWeights.Bold,
                    Foreground = ThemeBrush("TextBrush"),
                    Width = 96,
                    TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(centerText, cx - 48);
                // The big number starts 33 above the centre and the subtitle 2 below it, so the
                // pair sits roughly centred in the disc.
                Canvas.SetTop(centerText, cy - 33);
                canvas.Children.Add(centerText);

                var sub = new TextBlock
                {
                    Text = subtitle,
                    FontSize = 11,
                    Foreground = ThemeBrush("TextMutedBrush"),
                    Width = 96,
                    TextAlignment = TextAlignment.Center
                };
                Canvas.SetLeft(sub, cx - 48);
                Canvas.SetTop(sub, cy + 2);
                canvas.Children.Add(sub);

                // Every row appears in the legend, including those skipped in the ring, with
                // entries 28 px apart and values shown without decimals.
                double legendX = 250, legendY = 42;
                foreach (var row in rows)
                {
                    var dot = new Ellipse { Width = 10, Height = 10, Fill = row.Item3 };
                    Canvas.SetLeft(dot, legendX);
                    Canvas.SetTop(dot, legendY + 4);
                    canvas.Children.Add(dot);
                    var label = new TextBlock { Text = $"{row.Item1}  {row.Item2:F0}", FontSize = 12, Foreground = ThemeBrush("TextBrush") };
                    Canvas.SetLeft(label, legendX + 18);
                    Canvas.SetTop(label, legendY);
                    canvas.Children.Add(label);
                    legendY += 28;
                }
            }));
        }

        /// <summary>
        /// Returns an open arc on the circle from startAngle to endAngle in degrees, running
        /// clockwise on screen.
        /// </summary>
        private static System.Windows.Media.Geometry ArcGeometry(double cx, double cy, double radius, double startAngle, double endAngle)
        {
            Point PointAt(double angle)
            {
                var rad = angle * Math.PI / 180;
                return new Point(cx + radius * Math.Cos(rad), cy + radius * Math.Sin(rad));
            }

            var figure = new PathFigure { StartPoint = PointAt(startAngle), IsClosed = false };
            // With only two endpoints, an ArcSegment could follow either of two arcs, so the
            // large-arc flag picks the one longer than 180 degrees when the span needs it. For
            // example, a span from 0 to 270 sets it to true.
            figure.Segments.Add(new ArcSegment(PointAt(endAngle), new Size(radius, radius), 0, Math.Abs(endAngle - startAngle) > 180,
                SweepDirection.Clockwise, true));
            return new PathGeometry(new[] { figure });
        }

        /// <summary>
        /// Builds a two-row grid: title and subtitle on the left, rightText in the given colour on
        /// the right, and a progress bar across both columns below. Everything is wrapped by
        /// BuildPanel on the Surface3Brush background.
        /// </summary>
        private Border BuildClassProgressCard(string title, string subtitle, double percent, string rightText, Brush color)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = title, Foreground = ThemeBrush("TextBrush"), FontWeight = FontWeights.SemiBold, FontSize = 13 });
            left.Children.Add(new TextBlock { Text = subtitle, Foreground = ThemeBrush("TextMutedBrush"), FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });
            grid.Children.Add(left);

            var right = new TextBlock { Text = rightText, Foreground = color, FontSize = 20, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            var bar = BuildProgress(percent, color, 6);
            Grid.SetRow(bar, 1);
            Grid.SetColumnSpan(bar, 2);
            grid.Children.Add(bar);

            return BuildPanel(grid, new Thickness(14), ThemeBrush("Surface3Brush"));
        }

        /// <summary>
        /// The name and detail take the star column and the badge the auto column, so long names
        /// push nothing off the right edge. The 8 px bottom margin spaces rows that are stacked one
        /// under another.
        /// </summary>
        private Border BuildPersonRow(string name, string detail, string badgeText, Brush badgeBg, Brush badgeFg)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = name, Foreground = ThemeBrush("TextBrush"), FontSize = 13, FontWeight = FontWeights.SemiBold });
            left.Children.Add(new TextBlock { Text = detail, Foreground = ThemeBrush("TextMutedBrush"), FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });
            row.Children.Add(left);

            var badge = BuildBadge(badgeText, badgeBg, badgeFg);
            Grid.SetColumn(badge, 1);
            row.Children.Add(badge);

            return new Border
            {
                Background = ThemeBrush("Surface2Brush"),
                BorderBrush = ThemeBrush("BorderBrush", 0.7),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = row
            };
        }

        /// <summary>
        /// Appends a centred, wrapping message panel to AnalisePanel, with 18 px above and below.
        /// </summary>
        private void AddEmptyState(string text)
        {
            AnalisePanel.Children.Add(BuildPanel(new TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = ThemeBrush("TextMutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 18)
            }));
        }

        /// <summary>
        /// Appends a panel with the fixed "Como é calculado" heading above the given explanation
        /// text.
        /// </summary>
        private void AddAnaliseFormula(string texto)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text = "🧮  Como é calculado",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = ThemeBrush("AccentBrush"),
                Margin = new Thickness(0, 0, 0, 5)
            });
            sp.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18,
                Foreground = ThemeBrush("TextSecondaryBrush")
            });
            AnalisePanel.Children.Add(BuildPanel(sp, new Thickness(14, 12, 14, 12), ThemeBrush("Surface2Brush")));
        }
        /// <summary>
        /// Awaits the professor analytics, then appends in order: title, subtitle, stat row,
        /// formula text, a bar chart section and one detail card per professor.
        /// </summary>
        private async Task AnaliseProfessores()
        {
            AddAnaliseTitle("Análise de Professores");
            AddAnaliseSubtitle("Frequência média das classes sob gestão de cada professor.");
            var res = await ApiService.Instance.GetAnalyticsProfessores();
            // A null response or a null Itens list becomes an empty list, so the counts below show
            // 0 and the loop adds no cards.
            var itens = res?.Itens ?? new List<AnalyticsProfessorDto>();

            // The average covers only professors that have a frequency. DefaultIfEmpty(0) keeps
            // Average from throwing on an empty sequence. Values 80, null and 60 give "70.0%".
            AddAnaliseStatRow(new[]
            {
                ("Professores", itens.Count.ToString(), (string?)null),
                ("Alunos sob gestão", itens.Sum(p => p.TotalAlunosSobGestao).ToString(), "#2563EB"),
                ("Média frequência", $"{itens.Where(p => p.MediaFrequencia.HasValue).Select(p => p.MediaFrequencia!.Value).DefaultIfEmpty(0).Average():F1}%", "#16A34A")
            });
            AddAnaliseFormula("• Frequência do professor = média de presença das classes que ele leciona no trimestre (presenças ÷ chamadas × 100).\n• Alunos sob gestão = soma dos matriculados nas classes do professor.\n• Chamadas = lições com relatório enviado ÷ total de lições esperadas no trimestre.");

            AddAnaliseSection("FREQUÊNCIA POR PROFESSOR", "Verde >=75%, âmbar >=50% e vermelho <50%.", "#3157D5");
            // A missing frequency counts as 0 both for sorting and for bar length and colour, so
            // those professors end up at the bottom.
            AddHorizontalBarChart(itens
                .OrderByDescending(p => p.MediaFrequencia ?? 0)
                .Select(p => (p.Nome, p.MediaFrequencia ?? 0, MetricBrush(p.MediaFrequencia ?? 0)))
                .ToList(), 170);

            AddAnaliseSection("DETALHES POR PROFESSOR", "Classes, alunos e chamadas acompanhadas.", "#0F766E");
            // This uses the same descending order as the chart, so the cards list professors in
            // the same sequence as the bars.
            foreach (var p in itens.OrderByDescending(p => p.MediaFrequencia ?? 0))
            {
                var card = new StackPanel();
                card.Children.Add(new TextBlock { Text = p.Nome, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = ThemeBrush("TextBrush") });
                card.Children.Add(new TextBlock { Text = "Turmas: " + p.NomeClasses, FontSize = 12, Foreground = ThemeBrush("TextMutedBrush"), Margin = new Thickness(0, 3, 0, 10) });
                var meta = new WrapPanel();
                meta.Children.Add(BuildBadge($"{p.TotalAlunosSobGestao} alunos", HexBrush("#0F9F8D", 0.16), HexBrush("#0F766E")));
                // The badge background and text colours both come from the same frequency value,
                // with missing values read as 0.
                meta.Children.Add(BuildBadge($"{p.MediaFrequencia ?? 0:F1}% freq.", SoftBrush(p.MediaFrequencia ?? 0), MetricBrush(p.MediaFrequencia ?? 0)));
                // The badge shows sent and expected calls as a plain "n/m" text, so no division is
                // done here.
                meta.Children.Add(BuildBadge($"{p.ChamadasEnviadas}/{p.TotalEsperado} chamadas", HexBrush("#3157D5", 0.15), ThemeBrush("AccentBrush")));
                card.Children.Add(meta);
                AnalisePanel.Children.Add(BuildPanel(card, new Thickness(16), ThemeBrush("Surface3Brush")));
            }
        }
    }
}
