/*
 * The five dialog kinds, four of them notices and one a confirmation.
 */
using System.Windows;
using System.Windows.Controls;

namespace EBD_Ixvito.Views.Dialogs;

public enum EbdDialogType
{
    Success,
    Error,
    Warning,
    Info,
    Confirm
}
