/*
 * Shows a modal dialog for choosing which treasurer-profile users appear on the report PDF's
 * signature page. It returns the chosen users, or null if the dialog is cancelled. Candidates come
 * from the API's active users filtered to that profile, plus the signed-in user when they qualify,
 * and every candidate starts checked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages;

public partial class TesourariaPage : Page, IRefreshable
{
    private async Task<List<UsuarioDto>?> EscolherAssinaturasAsync()
    {
        var lista = new List<UsuarioDto>();
        try
        {
            // Any failure or null response leaves an empty list, so the dialog still opens,
            // showing a notice instead of choices.
            var r = await ApiService.Instance.ListarUsuarios("ativos");
            // The profile match ignores case, and the list is ordered by name.
            lista = r?.Itens.Where(u => string.Equals(u.Perfil, "TESOUREIRO", System.StringComparison.OrdinalIgnoreCase)).OrderBy(u => u.Nome).ToList()
                    ?? new List<UsuarioDto>();
        }
        catch { lista = new(); }
        var atual = SessionService.Instance.Usuario;
        // The current user is put first only if they are a treasurer and are not already listed by
        // Id, so they appear once even when the API call failed.
        if (atual != null && string.Equals(atual.Perfil, "TESOUREIRO", System.StringComparison.OrdinalIgnoreCase)
            && lista.All(u => u.Id != atual.Id))
            lista.Insert(0, atual);

        var dlg = FinanceiroFormWindow("Assinaturas do Relatorio", 560);
        var form = new StackPanel { Margin = new Thickness(24) };
        form.Children.Add(FormHeader("M16,4C18.2,4 20,5.8 20,8C20,10.2 18.2,12 16,12C13.8,12 12,10.2 12,8C12,5.8 13.8,4 16,4M8,13C10.67,13 16,14.34 16,17V20H0V17C0,14.34 5.33,13 8,13M16,13.5C18.67,13.5 24,14.84 24,17.5V20H18V17C18,15.66 17.28,14.5 16.2,13.56L16,13.5Z", "Assinaturas dos tesoureiros",
                "Selecione quem deve aparecer na pagina final de assinaturas do PDF."));
        // Pairs each checkbox with its user so that the callback passed to FormButtons can read
        // back the selection.
        var checks = new List<(CheckBox Check, UsuarioDto Item)>();
        if (lista.Count == 0)
        {
            form.Children.Add(InfoBanner("Nenhum usuario com perfil Tesoureiro foi encontrado. O PDF sera gerado sem assinaturas."));
        }
        else
        {
            var box = new Border
            {
                Background = (System.Windows.Media.Brush)Application.Current.FindResource("InputBrush"),
                BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 12, 0, 8)
            };
            var stack = new StackPanel();
            foreach (var usuario in lista)
            {
                var content = new StackPanel();
                content.Children.Add(Text(usuario.Nome, 13, "TextBrush", FontWeights.Bold));
                content.Children.Add(Text(usuario.Email, 11, "TextSecondaryBrush", null, new Thickness(0, 2, 0, 0)));
                var check = new CheckBox { IsChecked = true, Margin = new Thickness(0, 4, 0, 8), Content = content };
                checks.Add((check, usuario));
                stack.Children.Add(check);
            }
            box.Child = stack;
            form.Children.Add(box);
        }
        form.Children.Add(FormButtons(dlg, async () =>
        {
            // The selection travels out through dlg.Tag; setting DialogResult closes the modal
            // dialog and makes ShowDialog return true.
            dlg.Tag = checks.Where(c => c.Check.IsChecked == true).Select(c => c.Item).ToList();
            dlg.DialogResult = true;
            await Task.CompletedTask;
        }));
        dlg.Content = DialogScroll(form);
        // Cancelling yields null, while confirming with nothing checked or with an empty list
        // yields an empty list, so callers can tell cancelling apart from choosing no signatures.
        return dlg.ShowDialog() == true ? dlg.Tag as List<UsuarioDto> ?? new List<UsuarioDto>() : null;
    }

    private enum AgrupamentoFluxo { Diario, Semanal, Mensal, Trimestral, Semestral, Anual }
}
