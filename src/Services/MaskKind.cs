using System.Windows;
using System.Windows.Controls;

namespace EBD_Ixvito.Services;

/// <summary>
/// Input mask applied to a text box; None leaves the text unformatted.
/// </summary>
public enum MaskKind
{
    None,
    Phone,
    Cep,
    Money
}
