using System.Windows;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Dialogs;

/// <summary>Mostra um documento de texto corrido (política de privacidade, termos de uso).</summary>
public partial class LegalDocumentDialog : Window
{
    public LegalDocumentDialog(string title, string text)
    {
        InitializeComponent();
        Title = title;
        TbTitulo.Text = title;
        TbTexto.Text = text;
        Loaded += (_, _) => UiScaleService.Instance.ApplyDialog(this);
    }
}
