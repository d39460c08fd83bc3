/*
 * Three horizontal alignment choices for a table cell.
 */
namespace EBD_Ixvito.Services;

public enum CellAlign
{
    Left,
    Right,
    Center
}
