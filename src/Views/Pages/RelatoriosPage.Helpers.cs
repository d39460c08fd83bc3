/*
 * Helpers for the reports page: a lesson-level trimester test that reuses the date-based check,
 * and a builder that turns per-class attendance figures into display rows.
 */
using System.Windows.Controls;
using System.Windows.Media;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using EBD_Ixvito.Views.Dialogs;

namespace EBD_Ixvito.Views.Pages
{
    // ====================================================================
    // Relatorios Page — abas de Lições / Detalhe / Trimestre / Análise com
    // KPIs, ranking global e destaques.
    // ====================================================================
    public partial class RelatoriosPage : System.Windows.Controls.Page, IRefreshable
    {
        // Paleta de medalhas para o pódio
        private static readonly (string G1, string G2, string Fita)[] MedalPalette = new(string, string, string)[]
        {
            ("#FFE082", "#F4B400", "#C62828"),
            ("#ECEFF1", "#9FB0BA", "#546E7A"),
            ("#FFCC80", "#CD7F32", "#8D5524")
        };

        /// <summary>
        /// Judges a lesson by its class date alone by passing it to the date-based InTrimestre
        /// overload, so no other lesson field affects the result.
        /// </summary>
        private bool InTrimestre(EBD_Ixvito.Models.LicaoDto l)
        {
            return InTrimestre(l.DataAula);
        }

        /// <summary>
        /// The brush comes from MetricBrush applied to the same average percentage, so each row's
        /// colour always matches its value.
        /// </summary>
        private (string Nome, double Media, System.Windows.Media.Brush Brush) MetricRow(FrequenciaPorClasseDto c)
            => (c.ClasseNome, c.MediaPercentual, MetricBrush(c.MediaPercentual));
    }
}
