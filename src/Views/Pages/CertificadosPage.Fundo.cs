/*
 * Handles the certificate designer's background controls and the vertical spreading of its
 * elements. Each background action records an undo step with CaptureUndo, changes BackgroundColor
 * or BackgroundImage on the current template, then calls RenderDesigner and
 * UpdateBackgroundSwatch. UpdateBackgroundSwatch redraws the preview swatch and resets the Solid,
 * Gradient and Image toggles from the template's state. A background counts as a gradient when
 * TryParseGradient accepts its color string.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Documents.Serialization;
using Microsoft.Win32;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages
{
    public partial class CertificadosPage : Page
    {
        private void BtnBgMode_Click(object sender, RoutedEventArgs e)
        {
            if (_currentTemplate == null) return;
            // The button's Tag string names the mode, and the three toggles behave as one
            // exclusive group.
            if (sender is not ToggleButton btn || btn.Tag is not string mode) return;
            BtnBgSolid.IsChecked    = mode == "solid";
            BtnBgGradient.IsChecked = mode == "gradient";
            BtnBgImage.IsChecked    = mode == "image";
            if (mode == "image")
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Imagens (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp" };
                if (dlg.ShowDialog() == true)
                {
                    CaptureUndo();
                    _currentTemplate.BackgroundImage = dlg.FileName;
                    RenderDesigner(); UpdateBackgroundSwatch();
                }
                // A cancelled pick keeps the current background, and the toggles show it again.
                else UpdateBackgroundSwatch();
                return;
            }
            if (mode == "solid")
            {
                CaptureUndo();
                _currentTemplate.BackgroundImage = null;
                // Leaving a gradient keeps the first color TryParseGradient returns, so the solid
                // fill comes from the old gradient.
                if (TryParseGradient(_currentTemplate.BackgroundColor, out var s, out _))
                    _currentTemplate.BackgroundColor = s;
                RenderDesigner(); UpdateBackgroundSwatch();
                return;
            }
            var current = _currentTemplate.BackgroundColor;
            // A solid color becomes a gradient running from that color to a fixed blue. A color
            // that is already a gradient is kept as it is.
            if (!TryParseGradient(current, out _, out _))
                _currentTemplate.BackgroundColor = $"linear({current},#3157D5)";
            CaptureUndo();
            _currentTemplate.BackgroundImage = null;
            RenderDesigner(); UpdateBackgroundSwatch();
        }

        private void BtnBgColor_Click(object sender, RoutedEventArgs e)
        {
            if (_currentTemplate == null) return;
            var newBg = ShowColorPicker("Cor de fundo", _currentTemplate.BackgroundColor);
            if (string.IsNullOrWhiteSpace(newBg)) return;
            CaptureUndo();
            _currentTemplate.BackgroundColor = newBg;
            _currentTemplate.BackgroundImage = null;
            // The toggles follow the picked value: a gradient string checks Gradient, and anything
            // else checks Solid.
            BtnBgSolid.IsChecked = !TryParseGradient(newBg, out _, out _);
            BtnBgGradient.IsChecked = !BtnBgSolid.IsChecked;
            BtnBgImage.IsChecked = false;
            RenderDesigner(); UpdateBackgroundSwatch();
        }

        private void UpdateBackgroundSwatch()
        {
            if (_currentTemplate == null || SwatchBgColor == null) return;
            if (!string.IsNullOrWhiteSpace(_currentTemplate.BackgroundImage))
            {
                // If the image fails to load, the label still reads "Imagem" and the swatch keeps
                // its previous brush.
                try { SwatchBgColor.Background = new ImageBrush(Dialogs.PhotoEditorDialog.LoadBitmap(_currentTemplate.BackgroundImage!)) { Stretch = Stretch.UniformToFill }; TbBgColorLabel.Text = "Imagem"; }
                catch { TbBgColorLabel.Text = "Imagem"; }
                BtnBgImage.IsChecked = true; BtnBgSolid.IsChecked = false; BtnBgGradient.IsChecked = false;
            }
            else
            {
                SwatchBgColor.Background = BrushFrom(_currentTemplate.BackgroundColor);
                TbBgColorLabel.Text = _currentTemplate.BackgroundColor;
                var gradient = TryParseGradient(_currentTemplate.BackgroundColor, out _, out _);
                BtnBgGradient.IsChecked = gradient;
                BtnBgSolid.IsChecked    = !gradient;
                BtnBgImage.IsChecked    = false;
            }
        }

        private void BtnDistribuir_Click(object sender, RoutedEventArgs e)
        {
            // The first and last elements stay where they are, so at least three are needed for
            // any to move.
            if (_currentTemplate == null || _currentTemplate.Elements.Count < 3) return;
            CaptureUndo();
            // Elements are ordered by their top edge, but spacing uses their centers. For example,
            // with Y=0 h=20, Y=50 h=10 and Y=200 h=40, the centers are 10 and 220. The span is 210
            // and the gap is 105, so the middle element's Y becomes 10+105-5=110.
            var sorted = _currentTemplate.Elements.OrderBy(el => el.Y).ToList();
            var topEl = sorted.First();
            var botEl = sorted.Last();
            double topY = topEl.Y + topEl.Height / 2;
            double botY = botEl.Y + botEl.Height / 2;
            double span = botY - topY;
            // The span is zero or negative when the last element's center is not below the
            // first's. The method then returns with an undo step recorded but nothing moved.
            if (span <= 0 || sorted.Count <= 2) return;
            double gap = span / (sorted.Count - 1);
            double startY = topY;
            for (int i = 1; i < sorted.Count - 1; i++)
            {
                sorted[i].Y = startY + gap * i - sorted[i].Height / 2;
            }
            RenderDesigner();
        }
    }
}
