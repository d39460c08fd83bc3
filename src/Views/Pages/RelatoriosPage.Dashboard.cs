/*
 * Builds one class's highlight card: a header with the class name and a pill showing the class's
 * average attendance, then a row for each of its best students that fades in one after another.
 * The average and the ranking both come from each student's Percentual. The average picks the pill
 * colour through fixed 75/50 thresholds. The rows take their text colours from ThemeBrush, defined
 * alongside the other rendering helpers of this page, and the finished stack is wrapped in the
 * RelPremiumCard style resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace EBD_Ixvito.Views.Pages {
    /// <summary>UI ricas do painel de Análise Pastoral (ranking, cards premiados, destaques).</summary>
    public partial class RelatoriosPage {
        private UIElement BuildDestaquesClasse(string classe, List<EBD_Ixvito.Models.AlunoFrequenciaDto> alunos) {
            StackPanel sp = new StackPanel();
            // An empty list gives 0 instead of calling Average, which throws on an empty sequence,
            // so a class with no students shows a "0%" pill in the danger colour.
            double media = alunos.Any() ? alunos.Average(a => a.Percentual) : 0;
            // Ties on percentage go to the student with more presences, so 90% with 9 presences
            // ranks above 90% with 8. Take(3) keeps at most three and fewer if the class is
            // smaller.
            List<EBD_Ixvito.Models.AlunoFrequenciaDto> top = alunos
                .OrderByDescending(a => a.Percentual).ThenByDescending(a => a.Presencas).Take(3).ToList();

            Grid header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // The star column gives the class name all the spare width, and the Auto column sizes
            // itself to the pill.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(new TextBlock {
                Text = classe, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextBrush")
            });
            Border pill = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 3, 10, 3) };
            // 75 and above is success, 50 up to just below 75 is warning, and anything lower is
            // danger. So 74.9 is warning and 50 is warning.
            pill.Background = media >= 75 ? (Brush)FindResource("SuccessBrush")
                : media >= 50 ? (Brush)FindResource("WarningBrush") : (Brush)FindResource("DangerBrush");
            // F0 rounds only the shown text: an average of 74.6 reads "75%" but keeps the warning
            // colour, because the comparison above uses the unrounded value.
            pill.Child = new TextBlock { Text = $"{media:F0}%", Foreground = System.Windows.Media.Brushes.White, FontSize = 11, FontWeight = FontWeights.Bold };
            Grid.SetColumn(pill, 1);
            header.Children.Add(pill);
            sp.Children.Add(header);
            sp.Children.Add(new Rectangle { Height = 1, Fill = (Brush)FindResource("BorderBrush"), Opacity = 0.75, Margin = new Thickness(0, 0, 0, 8) });

            for (int j = 0; j < top.Count; j++) {
                EBD_Ixvito.Models.AlunoFrequenciaDto a = top[j];
                double p = a.Percentual;
                // Uses the same 75/50 thresholds as the pill, but with fixed hex colours that stay
                // the same under every theme.
                string barColor = p >= 75 ? "#2E7D32" : p >= 50 ? "#E65100" : "#C62828";

                // The row starts fully transparent and only becomes visible through the fade
                // animation below. Its columns are rank 34, name taking the rest, count 54 and
                // percentage 46.
                Grid row = new Grid { Margin = new Thickness(0, 2, 0, 4), Opacity = 0 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });

                FrameworkElement rankIcon;
                if (j < 3) {
                    // The rank passed is 1-based, so the first row gets position 1.
                    rankIcon = BuildMedal(j + 1, 26);
                } else {
                    // Posição 4+ usa um marcador circular consistente com a medalha.
                    Border posCircle = new Border {
                        Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                        Background = ThemeBrush("Surface2Brush")
                    };
                    posCircle.Child = new TextBlock {
                        Text = (j + 1).ToString(), Foreground = ThemeBrush("TextBrush"),
                        FontSize = 11, FontWeight = FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    rankIcon = posCircle;
                }
                // The alignment is set after the branch so it applies to whichever rank element
                // was built.
                rankIcon.VerticalAlignment = VerticalAlignment.Center;
                rankIcon.HorizontalAlignment = HorizontalAlignment.Left;
                Grid.SetColumn(rankIcon, 0);
                row.Children.Add(rankIcon);

                TextBlock tbNome = new TextBlock {
                    Text = a.AlunoNome, FontSize = 12, Foreground = ThemeBrush("TextBrush"),
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(tbNome, 1);
                row.Children.Add(tbNome);

                // Shows presences out of total lessons, for example "9/12".
                TextBlock tbFreq = new TextBlock {
                    Text = $"{a.Presencas}/{a.TotalLicoes}", FontSize = 12, Foreground = ThemeBrush("TextMutedBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(tbFreq, 2);
                row.Children.Add(tbFreq);

                TextBlock tbPct = new TextBlock {
                    Text = $"{p:F0}%", FontSize = 12, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(barColor)),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(tbPct, 3);
                row.Children.Add(tbPct);

                sp.Children.Add(row);

                // Each row starts 80 ms after the one before it, so rows 0, 1 and 2 begin at 0, 80
                // and 160 ms, and each takes 220 ms to reach full opacity.
                DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) {
                    BeginTime = TimeSpan.FromMilliseconds(j * 80)
                };
                row.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }

            return new Border {
                Style = (Style)FindResource("RelPremiumCard"),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 12),
                Child = sp
            };
        }
    }
}
