using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace EBD_Ixvito.Services
{
    /// <summary>
    /// Tema visual da interface (claro/escuro), aplicado por troca dos
    /// dicionários de recurso mesclados (cores + estilos). A escolha persiste em
    /// %LocalAppData%\EBD Ixvito\theme.pref.
    /// </summary>
    public class ThemeService
    {
        /// <summary>
        /// Created lazily on first use and not synchronized, so first access is expected from the
        /// UI thread.
        /// </summary>
        private static ThemeService? _instance;
        private bool _isDark;

        private static readonly string PrefDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EBD Ixvito");
        private static readonly string PrefFile = Path.Combine(PrefDirectory, "theme.pref");

        public static ThemeService Instance => _instance ??= new ThemeService();

        /// <summary>true = tema escuro.</summary>
        public bool IsDark => _isDark;

        public event Action? ThemeChanged;

        /// <summary>
        /// Any read failure or unknown file content leaves the light theme; only the exact text
        /// "dark" after trimming selects dark.
        /// </summary>
        private ThemeService()
        {
            try
            {
                if (File.Exists(PrefFile))
                    _isDark = File.ReadAllText(PrefFile).Trim() == "dark";
            }
            catch { _isDark = false; }
        }

        public void SetDark(bool dark)
        {
            // Applies and notifies before saving, so a failed write still changes the theme for
            // this session.
            _isDark = dark;
            Apply();
            ThemeChanged?.Invoke();
            try
            {
                Directory.CreateDirectory(PrefDirectory);
                File.WriteAllText(PrefFile, dark ? "dark" : "light");
            }
            catch { /* persistência é best-effort */ }
        }

        public void Toggle() => SetDark(!_isDark);

        /// <summary>
        /// Troca os dicionários de tema carregados. Não faz nada se a aplicação
        /// ainda não foi inicializada.
        /// </summary>
        public void Apply()
        {
            var app = Application.Current;
            if (app == null) return;

            // Removes every loaded light or dark dictionary, so repeated calls never stack themes
            // and only the one inserted below stays active.
            var theme = app.Resources.MergedDictionaries
                .Where(d => d.Source?.OriginalString is string s &&
                            (s.EndsWith("DarkTheme.xaml", StringComparison.OrdinalIgnoreCase) ||
                             s.EndsWith("LightTheme.xaml", StringComparison.OrdinalIgnoreCase)))
                .ToList();
            foreach (var d in theme) app.Resources.MergedDictionaries.Remove(d);

            var uri = _isDark
                ? new Uri("Themes/DarkTheme.xaml", UriKind.Relative)
                : new Uri("Themes/LightTheme.xaml", UriKind.Relative);
            // Inserted at index 0 so dictionaries merged later take precedence over theme
            // resources with the same keys.
            app.Resources.MergedDictionaries.Insert(0, new ResourceDictionary { Source = uri });

            // Força o WPF a recompor o visual de cada janela e seus elementos
            // com os novos recursos dentro da mesma instância — sem esperar que
            // o usuário alterne de página para aplicar as cores.
            foreach (Window w in app.Windows)
            {
                w.UseLayoutRounding = true;
                w.SnapsToDevicePixels = true;
                w.UpdateLayout();
                w.InvalidateVisual();
            }
        }
    }
}
