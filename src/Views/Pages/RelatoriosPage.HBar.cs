/*
 * Builds a rounded horizontal bar with a grey track and a purple-to-magenta fill stacked in one
 * Grid cell. The fill starts at zero width and animates toward a share of the track's rendered
 * width each time the track loads or changes size, so it keeps up with layout.
 */
using EBD_Ixvito.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Color = System.Windows.Media.Color;

namespace EBD_Ixvito.Views.Pages
{
    public partial class RelatoriosPage : Page, IRefreshable
    {
        /// <summary>Barra horizontal Roxo→Magenta com largura animada.</summary>
        private static Grid BuildHBar(double percent, double barHeight = 6)
        {
            // Only the height is fixed, so the track takes its width from the parent and the fill
            // must be sized from ActualWidth.
            var track = new Grid { Height = barHeight, VerticalAlignment = VerticalAlignment.Center };

            // Track de fundo (cinza)
            track.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
                CornerRadius = new CornerRadius(barHeight / 2)
            });

            // Fill gradiente Roxo→Magenta com cantos arredondados
            var bar = new Border
            {
                Width = 0,
                CornerRadius = new CornerRadius(barHeight / 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new LinearGradientBrush(
                    Color.FromRgb(0x8B, 0x5C, 0xF6),
                    Color.FromRgb(0xEC, 0x48, 0x99), 0)
            };
            // Added after the grey border, so it draws on top of it.
            track.Children.Add(bar);

            void ApplyWidth()
            {
                // ActualWidth is zero until layout runs, which is why this is computed in the
                // event handlers. For example, a 200-wide track with Pct giving 25 yields 50.
                double w = track.ActualWidth * Pct(percent) / 100.0;
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // With no From value, each animation starts from the bar's current width and
                // replaces any running one.
                bar.BeginAnimation(WidthProperty, new DoubleAnimation(w, TimeSpan.FromMilliseconds(480)) { EasingFunction = ease });
            }

            track.Loaded += (_, _) => ApplyWidth();
            track.SizeChanged += (_, _) => ApplyWidth();

            return track;
        }
    }
}
