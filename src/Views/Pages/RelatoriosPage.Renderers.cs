/*
 * Runs the pastoral analysis area of the reports page. A menu click highlights the pressed button
 * and loads the analysis named by its Tag. CarregarAnalise lets only one load run at a time,
 * clears AnalisePanel, dispatches on the type string and shows any error inline. The remaining
 * helpers append styled titles, sections, text, metric cards, progress bars and charts to
 * AnalisePanel, and map percentages to colours at the 75 and 50 thresholds. Progress bars and
 * charts defer their sizing or drawing to Loaded and SizeChanged, because they need the control's
 * actual width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EBD_Ixvito.Views.Pages {
    /// <summary>Renderers das análises pastorais (abas: frequência, risco, genérico etc.).</summary>
    public partial class RelatoriosPage {
        private async void AnaliseMenu_Click(object sender, RoutedEventArgs e) {
            // Only a Button whose Tag is a string reacts. Any other sender is ignored.
            if (sender is Button btn && btn.Tag is string tipo) {
                // A repeated click on the analysis already on screen does nothing. If the scroll
                // area is hidden, the same type is loaded again.
                if (_analiseAtiva == tipo && ScrollAnalise.Visibility == Visibility.Visible) return;
                _analiseAtiva = tipo;
                // All seven menu buttons go back to the neutral brushes before the clicked one is
                // highlighted, so exactly one button looks selected.
                foreach (Button b in new Button[] { BtnA1, BtnA2, BtnA3, BtnA4, BtnA5, BtnA6, BtnA7 }) {
                    b.Background = (System.Windows.Media.Brush)FindResource("SurfaceBrush");
                    b.BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush");
                }
                btn.Background = (System.Windows.Media.Brush)FindResource("Surface3Brush");
                btn.BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush");
                // Exceptions thrown by the chosen analysis are caught inside CarregarAnalise and
                // shown in the panel.
                await CarregarAnalise(tipo);
            }
        }

        /// <summary>
        /// Starts with one free slot out of a maximum of one, so it acts as a single-entry lock for
        /// analysis loads.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _cargaAnalise = new(1, 1);

        /// <summary>
        /// Clears the panel and the section anchors first, so a failed or unknown analysis never
        /// leaves stale content behind. One load runs at a time: a second one waits for the first
        /// to finish, so their contents never mix in the panel.
        /// </summary>
        private async Task CarregarAnalise(string tipo) {
            await _cargaAnalise.WaitAsync();
            TbAnaliseEmpty.Visibility = Visibility.Collapsed;
            LoadAnalise.Visibility = Visibility.Visible;
            AnalisePanel.Children.Clear();
            _saudeAnchor = null;
            _excessoFaltasAnchor = null;
            try {
                // A type that matches no case leaves the cleared panel empty, yet it is still
                // shown and PDF export is still enabled.
                switch (tipo) {
                    case "FREQUENCIA": await RefreshFrequenciaClasse(); break;
                    case "ALUNOS_CLASSE": await RefreshAlunosClasse(); break;
                    case "PROFESSORES": await AnaliseProfessores(); break;
                    case "DESEMPENHO": await RefreshFrequencia(); break;
                    case "RISCO_EVASAO": await AnaliseRiscoEvasao(); break;
                    case "ENGAJAMENTO": await AnaliseEngajamento(); break;
                    case "RESUMO_GERAL": await AnaliseResumoGeral(); break;
                }
                ScrollAnalise.Visibility = Visibility.Visible;
                // PDF export is switched on only after a successful load. The catch branch leaves
                // the button as it was.
                BtnPdfAnalise.IsEnabled = true;
            }
            catch (Exception ex) {
                // The message goes into the panel that was just cleared, so the error is the only
                // content shown.
                AddAnaliseText("Erro ao carregar: " + ex.Message, 12, "#C62828");
                ScrollAnalise.Visibility = Visibility.Visible;
            }
            finally {
                // Runs on both success and failure. Without the Release here, every later load
                // would wait forever at WaitAsync.
                LoadAnalise.Visibility = Visibility.Collapsed;
                _cargaAnalise.Release();
            }
        }

        private Brush ThemeBrush(string key, double opacity = 1) {
            // The resource brush is cloned so that changing Opacity never touches the shared,
            // possibly frozen, resource. A missing key falls back to slate gray. Opacity
            // multiplies: a resource at 0.8 with opacity 0.5 gives 0.4.
            Brush brush = (TryFindResource(key) as Brush)?.Clone() ?? new SolidColorBrush(Colors.SlateGray);
            brush.Opacity *= opacity;
            return brush;
        }

        /// <summary>
        /// ColorConverter throws on a string it cannot parse, so callers must pass a valid colour
        /// such as "#RRGGBB".
        /// </summary>
        private static SolidColorBrush HexBrush(string color, double opacity = 1) =>
            new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)) { Opacity = opacity };

        /// <summary>
        /// The theme-brush version of the same 75/50 thresholds used for the pills and percentages.
        /// </summary>
        private Brush MetricBrush(double value) =>
            value >= 75 ? ThemeBrush("SuccessBrush") : value >= 50 ? ThemeBrush("WarningBrush") : ThemeBrush("DangerBrush");

        /// <summary>
        /// Light translucent tints for backgrounds. Red uses 0.12 instead of 0.14.
        /// </summary>
        private Brush SoftBrush(double value) =>
            value >= 75 ? HexBrush("#22C55E", 0.14) : value >= 50 ? HexBrush("#F59E0B", 0.14) : HexBrush("#EF4444", 0.12);

        /// <summary>
        /// Mixes two hex colours channel by channel: t = 0 gives hexFrom, 1 gives hexTo, and t is
        /// clamped to that range. The result is "#RRGGBB".
        /// </summary>
        private static string Lerp(string hexFrom, string hexTo, double t) {
            Color a = (Color)ColorConverter.ConvertFromString(hexFrom);
            Color b = (Color)ColorConverter.ConvertFromString(hexTo);
            t = Math.Clamp(t, 0, 1);
            // Math.Round rounds midpoints to even: Lerp("#000000", "#FFFFFF", 0.5) mixes 127.5,
            // which becomes 128, giving "#808080".
            byte Mix(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
            // Alpha is dropped, so the result is always fully opaque.
            return $"#{Mix(a.R, b.R):X2}{Mix(a.G, b.G):X2}{Mix(a.B, b.B):X2}";
        }

        /// <summary>
        /// Clamps to 0..100, so 120 becomes 100 and -5 becomes 0.
        /// </summary>
        private static double Pct(double value) => Math.Max(0, Math.Min(100, value));

        private void AddAnaliseTitle(string text) {
            AnalisePanel.Children.Add(new TextBlock {
                Text = text,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = ThemeBrush("TextBrush"),
                Margin = new Thickness(0, 0, 0, 4)
            });
        }

        private void AddAnaliseSubtitle(string text) {
            AnalisePanel.Children.Add(new TextBlock {
                Text = text,
                FontSize = 13,
                Foreground = ThemeBrush("TextMutedBrush"),
                Margin = new Thickness(0, 0, 0, 18)
            });
        }

        /// <summary>
        /// Adds a heading with a thin accent bar in the given hex colour.
        /// </summary>
        private void AddAnaliseSection(string title, string subtitle = "", string accent = "#3157D5") {
            StackPanel wrap = new StackPanel { Margin = new Thickness(0, 16, 0, 10) };
            StackPanel head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            head.Children.Add(new Border {
                Width = 3, Height = 18, CornerRadius = new CornerRadius(2),
                Background = HexBrush(accent), Margin = new Thickness(0, 1, 9, 0)
            });
            head.Children.Add(new TextBlock {
                Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush("TextBrush")
            });
            wrap.Children.Add(head);
            // A blank or whitespace-only subtitle adds no text block at all.
            if (!string.IsNullOrWhiteSpace(subtitle))
                wrap.Children.Add(new TextBlock {
                    Text = subtitle, FontSize = 11, Foreground = ThemeBrush("TextMutedBrush"),
                    Margin = new Thickness(12, 4, 0, 0), TextWrapping = TextWrapping.Wrap
                });
            AnalisePanel.Children.Add(wrap);
        }

        private void AddAnaliseSeparator() {
            AnalisePanel.Children.Add(new Separator {
                Background = ThemeBrush("BorderBrush", 0.55),
                Margin = new Thickness(0, 12, 0, 12)
            });
        }

        /// <summary>
        /// With no colorHex the text follows the theme. Otherwise the hex colour is fixed.
        /// </summary>
        private void AddAnaliseText(string text, double size = 13, string? colorHex = null) {
            AnalisePanel.Children.Add(new TextBlock {
                Text = text,
                FontSize = size,
                TextWrapping = TextWrapping.Wrap,
                Foreground = colorHex != null ? HexBrush(colorHex) : ThemeBrush("TextBrush"),
                Margin = new Thickness(0, 2, 0, 2)
            });
        }

        /// <summary>
        /// A padding or background passed in overrides the defaults of 16 and SurfaceBrush. The
        /// Background set here is a local value, so it takes precedence over any background the
        /// card style sets.
        /// </summary>
        private Border BuildPanel(UIElement child, Thickness? padding = null, Brush? background = null) =>
            new Border {
                Style = (Style)FindResource("RelPremiumCard"),
                Padding = padding ?? new Thickness(16),
                Margin = new Thickness(0, 0, 0, 14),
                Background = background ?? ThemeBrush("SurfaceBrush"),
                Child = child
            };

        private Border BuildBadge(string text, Brush background, Brush foreground) =>
            new Border {
                Background = background,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock {
                    Text = text,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = foreground
                }
            };

        /// <summary>
        /// The bar starts at width 0. ClipToBounds keeps the rounded bar inside the track.
        /// </summary>
        private Grid BuildProgress(double percent, Brush fill, double height = 7) {
            Grid track = new Grid { Height = height, ClipToBounds = true, Margin = new Thickness(0, 7, 0, 0) };
            track.Children.Add(new Border { Background = ThemeBrush("BorderBrush", 0.45), CornerRadius = new CornerRadius(height / 2) });
            Border bar = new Border { Background = fill, Width = 0, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(height / 2) };
            track.Children.Add(bar);
            // The width is recomputed on load and on every resize. For example, a 200-wide track
            // at 37.5% gets a 75-wide bar, and a value of 130 fills the whole track after clamping
            // by Pct.
            track.Loaded += (_, __) => bar.Width = track.ActualWidth * Pct(percent) / 100.0;
            track.SizeChanged += (_, __) => bar.Width = track.ActualWidth * Pct(percent) / 100.0;
            return track;
        }

        /// <summary>
        /// Shows the value large on top, the label under it, and the subtitle only when it is not
        /// blank. A null color uses the theme text brush.
        /// </summary>
        private Border BuildMetricCard(string label, string value, string subtitle = null, string color = null, Brush bg = null) {
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock {
                Text = value,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = color != null ? HexBrush(color) : ThemeBrush("TextBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            stack.Children.Add(new TextBlock {
                Text = label,
                FontSize = 11,
                Foreground = ThemeBrush("TextMutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrWhiteSpace(subtitle))
                stack.Children.Add(new TextBlock {
                    Text = subtitle,
                    FontSize = 10,
                    Foreground = ThemeBrush("TextMutedBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            return new Border {
                Style = (Style)FindResource("RelPremiumCard"),
                Background = bg ?? ThemeBrush("Surface3Brush"),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 8, 10),
                Child = stack
            };
        }

        private void AddAnaliseStatRow(params (string label, string value, string color)[] items) {
            // Caps the grid at four columns with at least one, and uses as many rows as needed.
            // Six items give 4 columns and 2 rows, and zero items give 1 column and 0 rows.
            int columns = Math.Min(4, Math.Max(1, items.Length));
            System.Windows.Controls.Primitives.UniformGrid grid = new System.Windows.Controls.Primitives.UniformGrid {
                Columns = columns,
                Rows = (int)Math.Ceiling(items.Length / (double)columns),
                Margin = new Thickness(0, 0, 0, 8)
            };
            foreach ((string label, string value, string color) in items)
                grid.Children.Add(BuildMetricCard(label, value, null, color));
            AnalisePanel.Children.Add(grid);
        }

        /// <summary>
        /// Read-only, and capped at 300 high so long tables scroll inside the grid instead of
        /// stretching the page.
        /// </summary>
        private DataGrid BuildAnaliseDataGrid() {
            return new DataGrid {
                Style = (Style)FindResource("EbdDataGrid"),
                RowStyle = (Style)FindResource("EbdDataGridRow"),
                CellStyle = (Style)FindResource("EbdDataGridCell"),
                ColumnHeaderStyle = (Style)FindResource("EbdDataGridColumnHeader"),
                IsReadOnly = true,
                Margin = new Thickness(0, 0, 0, 16),
                MaxHeight = 300
            };
        }

        private void AddLineChartCard(IReadOnlyList<(string Label, double Value)> points, double height = 240) {
            Canvas canvas = new Canvas { Height = height, MinWidth = 560 };
            // Drawing waits for Loaded because it needs the canvas's actual size, and SizeChanged
            // redraws it with the same points after a resize.
            canvas.Loaded += (_, __) => DrawLineChart(canvas, points);
            canvas.SizeChanged += (_, __) => DrawLineChart(canvas, points);
            AnalisePanel.Children.Add(BuildPanel(canvas, new Thickness(14, 12, 14, 8)));
        }

        private void AddHorizontalBarChart(IReadOnlyList<(string Label, double Value, Brush Fill)> rows, double minHeight = 210) {
            // The height grows by 48 per row plus 54, with minHeight as the floor. Five rows give
            // 294, while two rows give 150 and so use 210.
            Canvas canvas = new Canvas { Height = Math.Max(minHeight, rows.Count * 48 + 54), MinWidth = 560 };
            canvas.Loaded += (_, __) => DrawHorizontalBarChart(canvas, rows);
            canvas.SizeChanged += (_, __) => DrawHorizontalBarChart(canvas, rows);
            AnalisePanel.Children.Add(BuildPanel(canvas, new Thickness(14, 12, 14, 8)));
        }
    }
}
