/*
 * Shows a modal form for creating or editing one financial movement on the treasury page, sends it
 * to the API and then reloads the page. The controls are filled from the movement passed in, or
 * from defaults when none is given. Changing the type selector updates the header block and swaps
 * the default category. The save callback parses and checks the input, builds one request, and
 * calls either create or update depending on whether a movement was passed. Page data is reloaded
 * only when the dialog closes with a true result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using EBD_Ixvito.ViewModels;

namespace EBD_Ixvito.Views.Pages;

public partial class TesourariaPage : Page, IRefreshable
{
    private async System.Threading.Tasks.Task CriarMovimentoAsync(FinanceiroMovimentoDto? mov = null, string tipo = "ENTRADA")
    {
        // Without loaded data there are no accounts to fill the Conta selector, so no dialog is
        // opened.
        if (_dados is null) return;

        var dlg = FinanceiroFormWindow("Movimentação financeira", 660);
        var root = new StackPanel { Margin = new Thickness(18) };

        root.Children.Add(FormHeader(
            "M13,20H11V8L5.5,13.5L4.08,12.08L12,4.16L19.92,12.08L18.5,13.5L13,8V20Z",
            "Movimentação financeira",
            "Registre entradas, ofertas, despesas e a origem do lançamento."));

        var cmbTipo = Combo(
            ("Entrada", "ENTRADA"),
            ("Despesa", "SAIDA"));

        cmbTipo.SelectedValue = mov?.Tipo ?? tipo ?? "ENTRADA";

        root.Children.Add(MovimentoHero(
            ComboValue(cmbTipo) ?? "ENTRADA",
            out var heroIcon,
            out var heroTitle,
            out var heroSubtitle));

        var data = new DatePicker
        {
            SelectedDate = DateTime.TryParse(mov?.DataMovimento, out var d)
                ? d
                : DateTime.Today,
            Style = (Style)Application.Current.FindResource("DateInput"),
            Height = 40,
            Margin = new Thickness(0, 0, 0, 8)
        };

        var descricao = Input(mov?.Descricao ?? "", "Descrição");
        var categoria = Input(mov?.Categoria ?? (cmbTipo.SelectedValue?.ToString() == "SAIDA" ? "Despesa geral" : "Oferta"), "Categoria");
        var valor = Input(mov?.Valor.ToString("N2", PtBr) ?? "0,00", "Valor");

        var forma = Combo(
            ("Dinheiro", "Dinheiro"),
            ("Pix", "Pix"),
            ("Cartão de Crédito", "Cartão de Crédito"),
            ("Cartão de Débito", "Cartão de Débito"));

        // The non-whitespace check guarantees mov and its FormaPagamento are non-null in the else
        // branch.
        forma.SelectedValue = string.IsNullOrWhiteSpace(mov?.FormaPagamento)
            ? "Dinheiro"
            : mov.FormaPagamento;

        var obs = Input(mov?.Observacoes ?? "", "Observações");
        obs.Height = 74;
        obs.AcceptsReturn = true;
        obs.TextWrapping = TextWrapping.Wrap;

        var conta = Combo(
            _dados.Contas.Select(c => (c.Nome, c.Id)).ToArray());

        // New movements default to the first account; when there are no accounts, the selection
        // stays null.
        conta.SelectedValue = mov?.ContaId
            ?? _dados.Contas.FirstOrDefault()?.Id;

        var classe = Combo(
            new[] { ("Geral", "") }
                .Concat(_classes.Select(c => (c.Nome, c.Id)))
                .ToArray());

        classe.SelectedValue = mov?.ClasseId ?? "";

        cmbTipo.SelectionChanged += (_, _) =>
        {
            var novoTipo = ComboValue(cmbTipo);

            AtualizarMovimentoHero(
                heroIcon,
                heroTitle,
                heroSubtitle,
                novoTipo ?? "ENTRADA");

            // The category is replaced only while it is empty or still a default. For example,
            // "Oferta" becomes "Despesa geral" when the type switches to SAIDA, but a typed
            // "Aluguel" is kept.
            if (string.IsNullOrWhiteSpace(categoria.Text) ||
                categoria.Text is "Oferta" or "Despesa geral")
            {
                categoria.Text = novoTipo == "SAIDA"
                    ? "Despesa geral"
                    : "Oferta";
            }
        };

        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 2)
        };

        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        AddFormField(grid, "Tipo", cmbTipo, 0, 0, 1);
        AddFormField(grid, "Data", data, 0, 1, 1);
        AddFormField(grid, "Descrição", descricao, 1, 0, 1);
        AddFormField(grid, "Categoria", categoria, 1, 1, 1);
        AddFormField(grid, "Valor", valor, 2, 0, 1);
        AddFormField(grid, "Forma de pagamento", forma, 2, 1, 1);
        AddFormField(grid, "Conta", conta, 3, 0, 1);
        AddFormField(grid, "Classe / Origem", classe, 3, 1, 1);
        AddFormField(grid, "Observações", obs, 4, 0, 2);

        root.Children.Add(grid);

        root.Children.Add(FormButtons(dlg, async () =>
        {
            // A value that cannot be parsed throws before any request is built or sent.
            if (!decimal.TryParse(valor.Text, System.Globalization.NumberStyles.Number, PtBr, out var valorDecimal))
                throw new InvalidOperationException("Informe um valor válido.");

            var req = new FinanceiroMovimentoRequest
            {
                Tipo = ComboValue(cmbTipo) ?? "ENTRADA",
                DataMovimento = (data.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
                Descricao = descricao.Text.Trim(),
                Categoria = categoria.Text.Trim(),
                Valor = valorDecimal,
                ContaId = ComboValue(conta),
                ClasseId = string.IsNullOrWhiteSpace(ComboValue(classe)) ? null : ComboValue(classe),
                FormaPagamento = ComboValue(forma) ?? "Dinheiro",
                Observacoes = string.IsNullOrWhiteSpace(obs.Text) ? null : obs.Text.Trim()
            };

            if (string.IsNullOrWhiteSpace(req.Descricao) || string.IsNullOrWhiteSpace(req.Categoria))
                throw new InvalidOperationException("Descrição e categoria são obrigatórias.");

            // The presence of the original movement decides create versus update; an edit reuses
            // mov.Id.
            if (mov is null)
                await ApiService.Instance.CriarMovimentacaoFinanceira(req);
            else
                await ApiService.Instance.AtualizarMovimentacaoFinanceira(mov.Id, req);

            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            dlg.DialogResult = true;
        }));

        dlg.Content = DialogScroll(root);

        // ShowDialog blocks until the window closes; a cancelled or closed dialog skips the
        // reload.
        if (dlg.ShowDialog() == true)
            await CarregarAsync();
    }
}
