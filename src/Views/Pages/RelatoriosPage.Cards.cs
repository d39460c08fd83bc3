/*
 * Builds the visual pieces of the reports page and handles two of its buttons. ShowLoading and
 * HideLoading are meant to be used as a pair: the first shows the loading overlay and starts an
 * endless spinner, and the second stops the spinner and hides the overlay. The new-report handler
 * loads lessons if needed and lets the user pick a started or concluded lesson. It then creates a
 * general report with status ABERTO, reloads, and selects that lesson again. BuildPodium lays out
 * three columns through BuildPodiumColumn, and each column embeds a BuildMedal drawing. Both
 * podium methods choose their MedalPalette entry from the rank clamped into 0..2.
 * BuildClasseReportCard stacks a header, a progress bar and a six-cell statistics row made with
 * BuildStatCell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages;

public partial class RelatoriosPage : Page, IRefreshable
{
    // ── Overlay de carregamento premium (brasão + spinner) ────────────
    private void ShowLoading(string title, string subtitle)
    {
        TbLoadingTitle.Text = title;
        TbLoadingSubtitle.Text = subtitle;
        LoadingOverlay.Visibility = Visibility.Visible;

        // One full turn every 0.9 s, repeating forever, so the spinner only stops when HideLoading
        // removes the animation.
        var spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
        { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
        SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, spin);
    }

    private void HideLoading()
    {
        // Passing null to BeginAnimation removes the running animation, so the spinner does not
        // keep running on the collapsed overlay; calling this without a prior ShowLoading is
        // harmless.
        SpinnerRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        LoadingOverlay.Visibility = Visibility.Collapsed;
    }

    private void BtnIrChamada_Click(object sender, RoutedEventArgs e) => NavigateTo("Chamada");

    /// <summary>
    /// As an async void handler, any exception from the awaited calls must be caught here; the
    /// catch below turns it into an error dialog instead of letting it escape to the dispatcher.
    /// </summary>
    private async void BtnNovo_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Lessons are loaded lazily, only when the list is empty; LoadAsync is relied on to
            // fill _licoes, the same list filtered next.
            if (_licoes.Count == 0)
                await LoadAsync();

            // Only lessons whose status is INICIADA or concluded qualify, with the concluded
            // status accepted with and without the accent. Newest first: lesson numbers 3, 7, 5
            // are offered as 7, 5, 3.
            var disponiveis = _licoes
                .Where(l => l.Status is "INICIADA" or "CONCLUIDA" or "CONCLUÍDA")
                .OrderByDescending(l => l.NumeroAula)
                .ToList();

            if (!disponiveis.Any())
            {
                EbdDialog.ShowInfo("Não há lições disponíveis para iniciar relatório neste trimestre.", "Informação");
                return;
            }

            var options = disponiveis
                .Select(l => $"Lição {l.NumeroAula} - {l.Titulo} ({l.DataFormatada})")
                .ToList();
            // options is projected from disponiveis in the same order, so the returned index maps
            // straight back to a lesson; a negative index means the user cancelled and nothing is
            // sent.
            var pick = EbdDialog.ShowSelector("Novo relatório", "Escolha a lição para iniciar ou reabrir o relatório.", options);
            if (pick < 0)
                return;

            var licao = disponiveis[pick];
            // The same request, always with status ABERTO, is sent whether the chosen lesson is
            // being started or reopened.
            await ApiService.Instance.CriarRelatorioGeral(new RelatorioGeralRequest
            {
                LicaoId = licao.Id,
                Status = "ABERTO"
            });
            // The reload rebuilds the lesson list, so the lesson is found again by Id instead of
            // reusing the old object; if no Id matches, the selection becomes null.
            await LoadAsync();
            LstLicoes.SelectedItem = _licoes.FirstOrDefault(l => l.Id == licao.Id);
        }
        catch (Exception ex)
        {
            EbdDialog.ShowError(ex.Message, "Erro");
        }
    }

    private void NavigateTo(string page)
    {
        // Navigation only happens when the page is hosted in a MainShell window; otherwise the
        // click does nothing.
        if (Window.GetWindow(this) is MainShell shell)
            shell.NavigateToPage(page);
    }

    private void ApplyResumoPresenca(
        int presentes,
        int ausentes,
        int visitantes,
        double percentual,
        TextBlock tbMat,
        TextBlock tbPre,
        TextBlock tbAus,
        TextBlock tbVis,
        Path arc,
        TextBlock tbPct)
    {
        // The enrolled count is derived as presentes + ausentes, with visitors left out: 18
        // present and 4 absent show 22 enrolled, whatever the visitor count.
        tbMat.Text = (presentes + ausentes).ToString();
        tbPre.Text = presentes.ToString();
        tbAus.Text = ausentes.ToString();
        tbVis.Text = visitantes.ToString();
        // The arc is always drawn with the same fixed arguments, so only the percentage changes
        // between calls.
        SetArc(arc, tbPct, percentual, 42, 42, 34);
    }

    // ---------- Medalha 3D premium + pódio ----------

    /// <summary>Medalha — fita 3D, aro metálico em relevo e numeral.</summary>
    private FrameworkElement BuildMedal(int pos, double size = 42)
    {
        // pos is clamped into palette index 0..2, so positions above 3 reuse the last palette
        // entry and positions below 1 reuse the first. The numeral still prints the real pos: pos
        // 5 uses index 2 and shows "5".
        var i = Math.Clamp(pos - 1, 0, 2);
        var palette = MedalPalette[i];
        var c1 = (Color)ColorConverter.ConvertFromString(palette.G1);
        var c2 = (Color)ColorConverter.ConvertFromString(palette.G2);
        var ribbonColor = (Color)ColorConverter.ConvertFromString(palette.Fita);
        // The canvas is taller than the disc by drop, 42% of size, so the ribbon tails can hang
        // below it. With the default size 42, drop is 17.64 and the canvas is 42 × 59.64.
        var drop = size * 0.42;
        var cx = size / 2;

        var canvas = new Canvas { Width = size, Height = size + drop, HorizontalAlignment = HorizontalAlignment.Center };
        var fitaBrush = new SolidColorBrush(ribbonColor);

        // Fita atrás (dois triângulos)
        var fitaE = new Polygon { Fill = fitaBrush, Points = new PointCollection
        {
            new(cx - size * 0.06, size * 0.45), new(cx - size * 0.30, size + drop), new(cx - size * 0.10, size + drop * 0.82),
        }};
        var fitaD = new Polygon { Fill = fitaBrush, Points = new PointCollection
        {
            new(cx + size * 0.06, size * 0.45), new(cx + size * 0.30, size + drop), new(cx + size * 0.10, size + drop * 0.82),
        }};
        // Ribbons are added before the face because later Canvas children render on top, so the
        // disc hides the ribbon tops.
        canvas.Children.Add(fitaE);
        canvas.Children.Add(fitaD);

        // Medalha base com gradiente radial 3D
        var bg = new RadialGradientBrush(c1, c2)
        {
            RadiusX = 0.75,
            RadiusY = 0.75,
            Center = new Point(0.40, 0.35),
            GradientOrigin = new Point(0.40, 0.35)
        };
        // The rim thickness never falls below 1.5 so that small medals keep a visible edge; at
        // size 42 it is 1.89.
        var face = new Ellipse
        {
            Width = size, Height = size,
            Fill = bg,
            Stroke = new SolidColorBrush(c2),
            StrokeThickness = Math.Max(1.5, size * 0.045),
        };
        Canvas.SetLeft(face, 0);
        Canvas.SetTop(face, 0);
        canvas.Children.Add(face);

        // Aro interno (relevo)
        var ring = new Ellipse
        {
            Width = size * 0.74, Height = size * 0.74,
            Stroke = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)),
            StrokeThickness = Math.Max(1.0, size * 0.03),
            Fill = Brushes.Transparent,
        };
        // The ring is 74% wide, and the offset of 13% on each side equals (1 − 0.74) / 2, which
        // centres it inside the face.
        Canvas.SetLeft(ring, size * 0.13);
        Canvas.SetTop(ring, size * 0.13);
        canvas.Children.Add(ring);

        // Numeral
        var num = new TextBlock
        {
            Text = pos.ToString(),
            FontWeight = FontWeights.Bold,
            FontSize = size * 0.42,
            Foreground = new SolidColorBrush(Color.FromArgb(220, 60, 42, 0)),
            Width = size,
            TextAlignment = TextAlignment.Center
        };
        Canvas.SetLeft(num, 0);
        // The numeral spans the full canvas width with centred text, so only the vertical offset
        // needs setting.
        Canvas.SetTop(num, size * 0.22);
        canvas.Children.Add(num);

        return canvas;
    }

    /// <summary>Pódio em 3 colunas com medalhas animadas.</summary>
    private UIElement BuildPodium(IReadOnlyList<(string Nome, string Detalhe, double Pct)> top)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 6), VerticalAlignment = VerticalAlignment.Bottom };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // Ordem visual: 2º | 1º (mais alto) | 3º
        var slots = new[] { (rank: 2, col: 0, ped: 72.0), (rank: 1, col: 1, ped: 104.0), (rank: 3, col: 2, ped: 56.0) };
        // Slots fix the visual order as rank 2 left, rank 1 centre on the tallest pedestal (104)
        // and rank 3 right on the shortest (56); each rank reads entry rank − 1 of top.
        foreach (var slot in slots)
        {
            var idx = slot.rank - 1;
            // Missing entries still get a column: with top.Count = 1, ranks 2 and 3 render as
            // placeholders with the name "—", empty detail, pct 0 and has = false.
            var hasData = idx < top.Count;
            var nome = hasData ? top[idx].Nome : "—";
            var detalhe = hasData ? top[idx].Detalhe : "";
            var pct = hasData ? top[idx].Pct : 0;

            var col = BuildPodiumColumn(slot.rank, slot.ped, nome, detalhe, pct, hasData);
            Grid.SetColumn(col, slot.col);
            grid.Children.Add(col);
            // Each column is animated right after it is added to the grid, so all three start
            // together.
            AnimateIn(col);
        }
        return grid;
    }

    private UIElement BuildPodiumColumn(int rank, double pedHeight, string nome, string detalhe, double pct, bool has)
    {
        // This uses the same rank-to-palette clamping as BuildMedal, so the pedestal gradient
        // matches the medal above it.
        var i = Math.Clamp(rank - 1, 0, 2);
        var palette = MedalPalette[i];
        var c1 = (Color)ColorConverter.ConvertFromString(palette.G1);
        var c2 = (Color)ColorConverter.ConvertFromString(palette.G2);

        var sp = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(5, 0, 5, 0) };

        // Medalha
        sp.Children.Add(BuildMedal(rank, rank == 1 ? 50 : 40));

        // Nome
        sp.Children.Add(new TextBlock
        {
            Text = nome,
            FontSize = rank == 1 ? 13 : 12,
            FontWeight = rank == 1 ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = ThemeBrush("TextBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 110,
            Margin = new Thickness(0, 6, 0, 0)
        });

        // Detail text and the percentage badge appear only for real entries; placeholders show
        // just the medal, the dash name and the pedestal.
        if (has)
        {
            // Tipo / turma
            sp.Children.Add(new TextBlock
            {
                Text = detalhe,
                FontSize = 11,
                Foreground = ThemeBrush("TextMutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // Badge de destaque da 1ª posição
            if (rank == 1)
            {
                // Only the first place shows its percentage, rounded with no decimals: 87.6
                // becomes "88%".
                var badge = new Border
                {
                    Background = new SolidColorBrush(c2),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 2, 10, 2),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0),
                    Child = new TextBlock
                    {
                        Text = $"{pct:F0}%",
                        Foreground = Brushes.White,
                        FontSize = 11,
                        FontWeight = FontWeights.Bold
                    }
                };
                sp.Children.Add(badge);
            }
        }

        // Peça do pódio
        var ped = new Border
        {
            Height = pedHeight,
            CornerRadius = new CornerRadius(12, 12, 0, 0),
            Background = new LinearGradientBrush(c1, c2, 90),
            Margin = new Thickness(0, 8, 0, 0),
            Child = new TextBlock
            {
                Text = rank.ToString(),
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(110, 60, 42, 0)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 0, 0)
            }
        };
        // The pedestal is added last, so it sits at the bottom of the stack. Because the column
        // and the grid are both bottom-aligned, the different pedestal heights lift the medals to
        // different levels.
        sp.Children.Add(ped);

        return sp;
    }

    // Relatórios por Classes — card premium: cabeçalho da turma + % da aula, barra de progresso
    // e linha de estatísticas.
    private UIElement BuildClasseReportCard(int pos, string nome, string? professor, string? faixa,
        int presentes, int ausentes, double pct, string? oferta = null, int? visitantes = null, int? biblias = null, int? revistas = null)
    {
        // The card content is a vertical stack of header, progress bar and statistics, wrapped in
        // a styled Border at the end.
        var card = new StackPanel();

        // Cabeçalho: badge de posição + nome da turma/professor + % da aula
        var header = new Grid();
        // The columns are auto, star and auto: the badge and the percentage keep their natural
        // width, and the title takes what is left, so long names are trimmed with an ellipsis.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Positions 1–3 get their own badge colours with dark text; every other position shares
        // one fallback colour with white text. A pos of 0 or less shows "–" instead of a number.
        var badgeColor = pos switch { 1 => "#F4B400", 2 => "#9FB0BA", 3 => "#CD7F32", _ => "#7C8B99" };
        var badgeText = pos >= 1 && pos <= 3 ? System.Windows.Media.Color.FromRgb(0x20, 0x20, 0x20) : System.Windows.Media.Colors.White;
        var badge = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Background = HexBrush(badgeColor),
            Child = new TextBlock
            {
                Text = pos > 0 ? pos.ToString() : "–",
                Foreground = new SolidColorBrush(badgeText),
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        Grid.SetColumn(badge, 0);
        header.Children.Add(badge);

        var titleStack = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new TextBlock
        {
            Text = nome,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = ThemeBrush("TextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The professor takes precedence over the age range; the subtitle line is left out when
        // the chosen text is null or whitespace.
        var subtitle = professor is not null ? $"Prof. {professor}" : faixa;
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            titleStack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 11,
                Foreground = ThemeBrush("TextMutedBrush"),
                Margin = new Thickness(0, 1, 0, 0)
            });
        }
        Grid.SetColumn(titleStack, 1);
        header.Children.Add(titleStack);

        var pctStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The percentage is shown rounded and coloured by MetricBrush; the same brush is passed to
        // the progress bar below so both read alike.
        pctStack.Children.Add(new TextBlock
        {
            Text = $"{pct:F0}%",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = MetricBrush(pct),
            HorizontalAlignment = HorizontalAlignment.Right
        });
        pctStack.Children.Add(new TextBlock
        {
            Text = "aproveit.",
            FontSize = 10,
            Foreground = ThemeBrush("TextMutedBrush"),
            HorizontalAlignment = HorizontalAlignment.Right
        });
        Grid.SetColumn(pctStack, 2);
        header.Children.Add(pctStack);

        card.Children.Add(header);
        // Barra de progresso na cor da métrica (positivo=verde, alerta=laranja, crítico=vermelho).
        card.Children.Add(BuildProgress(pct, MetricBrush(pct), 7));

        // Linha de estatísticas: presentes, ausentes, oferta, visitantes, bíblias, revistas
        var stats = new System.Windows.Controls.Primitives.UniformGrid { Columns = 6, Margin = new Thickness(0, 12, 0, 0) };
        // The six cells always appear in the same order. Optional values show "—" when null, and
        // oferta arrives as already formatted text that gets its highlight colour only when
        // present.
        stats.Children.Add(BuildStatCell(presentes.ToString(), "presentes", colorHex: "#16A34A"));
        stats.Children.Add(BuildStatCell(ausentes.ToString(), "ausentes", colorHex: "#DC2626"));
        stats.Children.Add(BuildStatCell(oferta ?? "—", "oferta", colorHex: oferta != null ? "#2563EB" : null));
        stats.Children.Add(BuildStatCell(visitantes?.ToString() ?? "—", "visit."));
        stats.Children.Add(BuildStatCell(biblias?.ToString() ?? "—", "bíblias"));
        stats.Children.Add(BuildStatCell(revistas?.ToString() ?? "—", "revistas"));
        card.Children.Add(stats);

        // FindResource throws if the RelPremiumCard style cannot be found. Background is a local
        // value, so it overrides any background set by that style.
        return new Border
        {
            Style = (Style)FindResource("RelPremiumCard"),
            Background = ThemeBrush("Surface3Brush"),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 10),
            Child = card
        };
    }

    private UIElement BuildStatCell(string value, string label, string? colorHex = null)
    {
        // The value uses the given hex colour, or the theme text brush when none is given; the
        // smaller muted label sits beneath it.
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = colorHex is not null ? HexBrush(colorHex) : ThemeBrush("TextBrush"), HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = label, FontSize = 10, Foreground = ThemeBrush("TextMutedBrush"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 0) }
            }
        };
    }
}
