/*
 * Holds display data for WPF bindings. LicaoVM stores plain string fields and derives brushes, a
 * visibility and a badge text from StatusLabel and TemporalLabel on each read, so setting those
 * two labels is all that changes its look. TrimestreLicaoItemVM only adds a formatted number
 * label.
 */
using System.Windows;
using System.Windows.Media;

namespace EBD_Ixvito.Views.Pages
{
    public class LicaoVM
    {
        public string Id { get; set; } = "";
        public int NumeroAula { get; set; }
        public string Titulo { get; set; } = "";
        public string DataAula { get; set; } = "";
        public string DataFormatada { get; set; } = "";
        public string StatusLabel { get; set; } = "PENDENTE";
        public string TemporalLabel { get; set; } = "";

        /// <summary>
        /// Unknown status text, including the default "PENDENTE", falls to the orange brush; a new
        /// brush is built on every read.
        /// </summary>
        public SolidColorBrush StatusBg =>
            StatusLabel switch
            {
                "CONCLUÍDA" => new SolidColorBrush(Color.FromRgb(22, 163, 74)),
                "EM ANDAMENTO" => new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                _ => new SolidColorBrush(Color.FromRgb(224, 138, 0))
            };

        public SolidColorBrush TemporalColor =>
            TemporalLabel switch
            {
                "PRÓXIMA" => new SolidColorBrush(Color.FromRgb(200, 145, 31)),
                "PASSADA" => new SolidColorBrush(Color.FromRgb(112, 120, 134)),
                "FUTURA" => new SolidColorBrush(Color.FromRgb(49, 87, 213)),
                _ => new SolidColorBrush(Color.FromRgb(112, 120, 134))
            };

        /// <summary>
        /// Null or empty text collapses the temporal tag.
        /// </summary>
        public Visibility TemporalVisible =>
            string.IsNullOrEmpty(TemporalLabel) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Completed or in-progress status wins; otherwise the temporal label shows, and "PENDENTE"
        /// only when both give nothing. E.g. StatusLabel "PENDENTE" with TemporalLabel "FUTURA"
        /// yields "FUTURA".
        /// </summary>
        public string BadgeLabel =>
            StatusLabel is "CONCLUÍDA" or "EM ANDAMENTO" ? StatusLabel :
            (!string.IsNullOrEmpty(TemporalLabel) ? TemporalLabel : "PENDENTE");

        /// <summary>
        /// Keyed on BadgeLabel rather than StatusLabel, so temporal badges get colours too;
        /// "PRÓXIMA" and unknown text share orange.
        /// </summary>
        public SolidColorBrush BadgeBg =>
            BadgeLabel switch
            {
                "CONCLUÍDA" => new SolidColorBrush(Color.FromRgb(22, 163, 74)),
                "EM ANDAMENTO" => new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                "PRÓXIMA" => new SolidColorBrush(Color.FromRgb(224, 138, 0)),
                "FUTURA" => new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                "PASSADA" => new SolidColorBrush(Color.FromRgb(112, 120, 134)),
                _ => new SolidColorBrush(Color.FromRgb(224, 138, 0))
            };

        public SolidColorBrush BadgeFg => new SolidColorBrush(Colors.White);
    }

    public class TrimestreLicaoItemVM
    {
        public int Numero { get; set; }
        /// <summary>
        /// Numero 3 gives "L3".
        /// </summary>
        public string NumeroLabel => $"L{Numero}";
        public string DataYmd { get; set; } = "";
        public string DataFormatada { get; set; } = "";
        public string Titulo { get; set; } = "";
    }
}
