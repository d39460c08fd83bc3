/*
 * Identifiers for the dashboard tiles: four KPI counters followed by five content panels.
 */
namespace EBD_Ixvito.Services;

public enum TileId
{
    KpiAlunos,
    KpiClasses,
    KpiProfessores,
    KpiLicoes,
    Frequencia,
    Saude,
    Aniversariantes,
    ClassesDesempenho,
    AcoesRapidas
}
