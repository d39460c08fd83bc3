using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace EBD_Ixvito.Services
{
    /// <summary>
    /// Escala global da interface (1.0 = 100%). Vale para todo o programa —
    /// barra lateral, janelas e telas —, pois cada janela leva a escala no
    /// FontSize propagado. O valor persiste em uiscale.pref e é aplicado na
    /// inicialização.
    /// </summary>
    public class UiScaleService
    {
        /// <summary>
        /// Any requested or stored scale is clamped to this range, from 85% to 140%.
        /// </summary>
        public const double Min = 0.85, Max = 1.40;
        private static UiScaleService? _instance;
        private double _scale = 1.0;
        /// <summary>
        /// Holds the unscaled font size per element; NaN means it has not been captured yet, so
        /// every scaling starts from 100% and never compounds.
        /// </summary>
        private static readonly DependencyProperty BaseFontProperty =
            DependencyProperty.RegisterAttached("BaseFont", typeof(double), typeof(UiScaleService),
                                                new PropertyMetadata(double.NaN));
        private static readonly DependencyProperty FontSizeProp = TextElement.FontSizeProperty;

        private static readonly string PrefDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EBD Ixvito");
        private static readonly string PrefFile = Path.Combine(PrefDir, "uiscale.pref");

        public static UiScaleService Instance => _instance ??= new UiScaleService();
        public double Scale => _scale;
        /// <summary>
        /// Differences below 0.001 count as 100%, avoiding work for floating-point noise.
        /// </summary>
        public bool IsZoomed => Math.Abs(_scale - 1.0) >= 0.001;

        public event Action? ScaleChanged;

        private UiScaleService()
        {
            try
            {
                // Parsed with the invariant culture to match how Set writes it; an unparsable or
                // missing file keeps 1.0.
                if (File.Exists(PrefFile) &&
                    double.TryParse(File.ReadAllText(PrefFile).Trim(),
                                    NumberStyles.Any, CultureInfo.InvariantCulture, out double v))
                    _scale = Clamp(v);
            }
            catch { _scale = 1.0; }
        }

        public void Set(double scale)
        {
            double s = Clamp(scale);
            // Changes under 0.001 after clamping are ignored, so no event fires and nothing is
            // written.
            if (Math.Abs(s - _scale) < 0.001) return;
            _scale = s;
            // Only raises the event; windows already open must reapply the scale themselves
            // through ApplyRoot or ScaleTree.
            ScaleChanged?.Invoke();
            try
            {
                Directory.CreateDirectory(PrefDir);
                File.WriteAllText(PrefFile, _scale.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        /// <summary>
        /// Aplica a escala numa janela/diálogo: sobrescreve o FontSize já
        /// herdado, partindo da fonte base guardada na primeira chamada.
        /// </summary>
        public void ApplyRoot(FrameworkElement? root)
        {
            if (root == null) return;
            // reset ponta a ponta: anula LayoutTransform residual de versão anterior
            root.LayoutTransform = Transform.Identity;

            // The base font is captured once: a local FontSize if set, otherwise the inherited
            // one; a non-positive value falls back to 12. Example: base 14 at scale 1.2 gives
            // 16.8, and reapplying at 1.0 gives 14 again.
            double baseFont = (double)root.GetValue(BaseFontProperty);
            if (double.IsNaN(baseFont))
            {
                double f = root.ReadLocalValue(FontSizeProp) is double d
                    ? d : (double)root.GetValue(FontSizeProp);
                if (f <= 0) f = 12;
                root.SetValue(BaseFontProperty, f);
                baseFont = f;
            }
            root.SetValue(FontSizeProp, baseFont * _scale);
        }

        /// <summary>
        /// Escala TODOS os FontSize explícitos da árvore (janelas e diálogos
        /// declaram tamanhos por elemento, que sobrepõem a herança).
        /// </summary>
        public void ScaleTree(DependencyObject root)
        {
            if (root == null) return;
            ScaleElement(root);
            int n = VisualTreeHelper.GetChildrenCount(root);
            // Recursive over the visual tree, so it only reaches elements that already exist; this
            // is why ApplyDialog defers it to Loaded priority.
            for (int i = 0; i < n; i++)
                ScaleTree(VisualTreeHelper.GetChild(root, i));
        }

        /// <summary>
        /// Trata um elemento na travessia: só escala o FontSize quando o
        /// tamanho foi definido localmente ou vem de um estilo. Elementos que
        /// apenas herdam a fonte da janela não são reescalados de novo.
        /// </summary>
        private void ScaleElement(DependencyObject el)
        {
            // base = fonte ideal: 100% para nunca aumentar 110%, 120%... em ciclos
            double cur = (double)el.GetValue(BaseFontProperty);
            if (double.IsNaN(cur))
            {
                var vs = DependencyPropertyHelper.GetValueSource(el, FontSizeProp);
                bool customizado = vs.BaseValueSource is BaseValueSource.Local
                                                      or BaseValueSource.Style
                                                      or BaseValueSource.StyleTrigger
                                                      or BaseValueSource.ImplicitStyleReference;
                // Inherited sizes are skipped because scaling the root already scales them;
                // scaling them here would apply the factor twice.
                if (!customizado) return;
                cur = (double)el.GetValue(FontSizeProp);
                if (cur <= 0) return;
                el.SetValue(BaseFontProperty, cur);
            }
            el.SetValue(FontSizeProp, cur * _scale);
        }

        /// <summary>Aplica a escala num diálogo: sobrescreve o FontSize já
        /// herdado (atributos do XAML) e, se houver zoom, escala também os
        /// tamanhos explícitos da árvore após o show (ciclo único).</summary>
        public void ApplyDialog(Window dialog)
        {
            ApplyRoot(dialog);
            // At 100% explicit sizes are already correct, so the tree walk is skipped.
            if (IsZoomed)
                dialog.Dispatcher.BeginInvoke(new Action(() => ScaleTree(dialog)),
                    System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private static double Clamp(double s) => Math.Max(Min, Math.Min(Max, s));
    }
}
