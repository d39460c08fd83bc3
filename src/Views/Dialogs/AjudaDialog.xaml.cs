using System.Windows;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Dialogs;

/// <summary>Ajuda curta: o que cada tela do programa faz.</summary>
public partial class AjudaDialog : Window
{
    public AjudaDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => UiScaleService.Instance.ApplyDialog(this);
    }
}
