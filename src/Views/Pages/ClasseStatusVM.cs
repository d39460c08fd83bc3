/*
 * Holds one class's attendance and offering summary as ready-to-show values, and StatusBg turns
 * the status label into a background brush.
 */
using System.Windows.Media;

namespace EBD_Ixvito.Views.Pages
{
    public class ClasseStatusVM
    {
        public string ClasseId { get; set; } = "";
        public string ClasseNome { get; set; } = "";
        public string ProfessorNome { get; set; } = "";
        /// <summary>
        /// Display strings start as a dash, so a field that is never set shows a placeholder
        /// instead of an empty cell.
        /// </summary>
        public string FreqDisplay { get; set; } = "—";
        public int Presentes { get; set; }
        public int Matriculados { get; set; }
        public int Ausentes { get; set; }
        public double FreqPct { get; set; }
        public string OfertaDisplay { get; set; } = "—";
        public int Visitantes { get; set; }
        public int Biblias { get; set; }
        public int Revistas { get; set; }
        public string FaixaEtaria { get; set; } = "";
        public string StatusLabel { get; set; } = "PENDENTE";

        public SolidColorBrush StatusBg
        {
            get
            {
                // Each read builds a new brush. "CONCLUÍDA" and "EM ANDAMENTO" each get their own
                // color, and any other label, including the default "PENDENTE", gets the third
                // color.
                return StatusLabel switch
                {
                    "CONCLUÍDA" => new SolidColorBrush(Color.FromRgb(22, 163, 74)),
                    "EM ANDAMENTO" => new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                    _ => new SolidColorBrush(Color.FromRgb(224, 138, 0)),
                };
            }
        }
    }
}
