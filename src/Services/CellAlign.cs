using System.Windows;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Newtonsoft.Json;

namespace EBD_Ixvito.Services;

/// <summary>
/// Horizontal alignment of a table cell's text.
/// </summary>
public enum CellAlign
{
    Left,
    Right,
    Center
}
