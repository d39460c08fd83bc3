/*
 * Builds and runs the modal dialog that creates or edits a treasury movement, plus the row
 * handlers that open it or delete a movement. One method builds its controls in code and keeps its
 * working state in local variables that nested functions and event handlers capture. The type
 * selector decides which form is visible: choosing TRANSFERENCIA hides the movement grid and shows
 * the transfer grid. When the user saves, the type selected at that moment picks the path. It
 * either sends a transfer request, or creates or updates the movement and then uploads an optional
 * receipt. A true dialog result reloads the page data.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages;

public partial class TesourariaPage : Page, IRefreshable
{
    #region Tela, cards e tabelas

    private async Task AbrirMovimentoDialogPremium(FinanceiroMovimentoDto? mov = null, string? tipo = null)
    {
        // Without loaded data there are no accounts to offer, so the dialog is not opened at all.
        if (_dados == null) return;
        var dlg = FinanceiroFormWindow(mov == null ? "Nova Movimentação Financeira" : "Editar Movimentação Financeira", 920);
        var content = new StackPanel { Margin = new Thickness(26) };
        content.Children.Add(FormHeader("M19,13H13V19H11V13H5V11H11V5H13V11H19V13Z", mov == null ? "Nova Movimentação Financeira" : "Editar Movimentação Financeira", "Registre entradas, ofertas, despesas, comprovantes e origem do lançamento."));

        var contasAtivas = _dados.Contas.Where(c => c.Ativa).ToList();
        // The preselected account is chosen in this order: the active account marked Padrao, then
        // an active account of type CAIXA (case-insensitive), then the first active account, then
        // the first account of any status. It is null only when there are no accounts.
        var contaPadrao = contasAtivas.FirstOrDefault(c => c.Padrao)
            ?? contasAtivas.FirstOrDefault(c => string.Equals(c.Tipo, "CAIXA", StringComparison.OrdinalIgnoreCase))
            ?? contasAtivas.FirstOrDefault()
            ?? _dados.Contas.FirstOrDefault();
        // The transfer option exists only for new movements, so an edited movement can switch
        // between entry and expense but can never become a transfer.
        var cmbTipo = mov == null
            ? Combo(("Entrada", "ENTRADA"), ("Despesa", "SAIDA"), ("Transferência", "TRANSFERENCIA"))
            : Combo(("Entrada", "ENTRADA"), ("Despesa", "SAIDA"));
        // The preselected type is the edited movement's type, then the caller's tipo argument,
        // then ENTRADA.
        cmbTipo.SelectedValue = mov?.Tipo ?? tipo ?? "ENTRADA";
        var categoria = Combo();
        // The category list follows the type (offerings and donations for an entry, magazines and
        // materials for an expense); an edited movement keeps its category, listed first when it
        // is not one of the type's.
        var categorias = new MovimentoDialogState { categoria = categoria, cmbTipo = cmbTipo, mov = mov! };
        categorias.AtualizarCategorias();
        cmbTipo.SelectionChanged += categorias.OnTipoChangedCategorias;
        // The edited movement's date string is parsed back into a date. If it is missing or fails
        // to parse, the picker shows today.
        var data = new DatePicker { SelectedDate = DateTime.TryParse(mov?.DataMovimento, out var dt) ? dt : DateTime.Today, Style = (Style)Application.Current.FindResource("DateInput"), Height = 42, Margin = new Thickness(0, 0, 0, 8) };
        var descricao = Input(mov?.Descricao ?? "", "Descrição");
        // The amount is shown in pt-BR format. For example, 1234.5 becomes "1.234,50", and a new
        // movement starts at "0,00". SalvarCore parses this same format back.
        var (valorBorder, valor) = MoneyInput(mov?.Valor.ToString("N2", PtBr) ?? "0,00");
        var forma = Combo(("Dinheiro", "Dinheiro"), ("Pix", "Pix"), ("Cartão de Crédito", "Cartão de Crédito"), ("Cartão de Débito", "Cartão de Débito"));
        // A blank or missing payment method falls back to Dinheiro, which is the first option.
        forma.SelectedValue = string.IsNullOrWhiteSpace(mov?.FormaPagamento) ? "Dinheiro" : mov.FormaPagamento;
        // This list holds every account, active or not, so an edited movement's account stays
        // selectable. The default account is labelled with "(padrão)".
        var conta = Combo(_dados.Contas.Select(c => (c.Padrao ? $"{c.Nome} (padrão)" : c.Nome, c.Id)).ToArray());
        // The edited movement's account wins. Otherwise the chosen default is used, then the first
        // account.
        conta.SelectedValue = mov?.ContaId ?? contaPadrao?.Id ?? _dados.Contas.FirstOrDefault()?.Id;
        // The "Geral" entry carries an empty value and is always listed first. It is preselected
        // when the movement has no class.
        var classe = Combo(new[] { ("Geral", "") }.Concat(_classes.Select(c => (c.Nome, c.Id))).ToArray());
        classe.SelectedValue = mov?.ClasseId ?? "";
        var obs = Input(mov?.Observacoes ?? "", "Observações");
        obs.Height = 86; obs.AcceptsReturn = true; obs.TextWrapping = TextWrapping.Wrap;
        // Only active accounts can take part in a transfer. Each label shows the balance the
        // origin check compares against.
        var transferenciaOrigem = Combo(contasAtivas.Select(c => ($"{c.Nome} - Saldo: R$ {c.SaldoExibicao:N2}", c.Id)).ToArray());
        transferenciaOrigem.SelectedValue = contaPadrao?.Id ?? contasAtivas.FirstOrDefault()?.Id;
        var transferenciaDestino = Combo(contasAtivas.Select(c => ($"{c.Nome} - Saldo: R$ {c.SaldoExibicao:N2}", c.Id)).ToArray());
        // The destination starts as the first active account that differs from the origin. With a
        // single active account it ends up null, and saving then refuses the transfer.
        transferenciaDestino.SelectedValue = contasAtivas.FirstOrDefault(c => !string.Equals(c.Id, transferenciaOrigem.SelectedValue?.ToString(), StringComparison.OrdinalIgnoreCase))?.Id ?? contasAtivas.Skip(1).FirstOrDefault()?.Id;
        var transferData = new DatePicker { SelectedDate = DateTime.Today, Style = (Style)Application.Current.FindResource("DateInput"), Height = 42, Margin = new Thickness(0, 0, 0, 8) };
        var (transferValorBorder, transferValor) = MoneyInput("0,00");
        var transferenciaDetalhes = Input("", "Detalhes opcionais");
        transferenciaDetalhes.Height = 78; transferenciaDetalhes.AcceptsReturn = true; transferenciaDetalhes.TextWrapping = TextWrapping.Wrap;

        // Holds the path of a validated receipt file. It stays null until the user picks a valid
        // file, and a later cancelled pick leaves the earlier choice in place.
        string? comprovanteLocal = null;
        TextBlock comprovanteLabel = null!;
        // An edited movement that already has a receipt shows that file's name, or a generic text
        // when the name is missing. Otherwise the label shows the accepted formats and size.
        comprovanteLabel = Text(mov?.TemComprovante == true ? (mov.ComprovanteNome ?? "Comprovante anexado") : "JPG, PNG, WEBP ou PDF até 5MB", 11, "TextSecondaryBrush", null, new Thickness(0, 7, 0, 0));
        var comprovanteBtn = new Button { Style = (Style)Application.Current.FindResource("BtnGhost"), Height = 42 };
        var comprovanteContent = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        comprovanteContent.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M14,2H6A2,2 0 0,0 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2M13,9V3.5L18.5,9H13M12,12L16,16H13.5V20H10.5V16H8L12,12Z"), Width = 16, Height = 16, Fill = (Brush)Application.Current.FindResource("TextSecondaryBrush"), Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 8, 0) });
        comprovanteContent.Children.Add(new TextBlock { Text = "Enviar comprovante" });
        comprovanteBtn.Content = comprovanteContent;
        comprovanteBtn.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "Comprovantes|*.jpg;*.jpeg;*.png;*.webp;*.pdf|Imagens|*.jpg;*.jpeg;*.png;*.webp|PDF|*.pdf", Title = "Selecionar comprovante" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            var file = new System.IO.FileInfo(dialog.FileName);
            // The limit is 5 * 1024 * 1024 = 5,242,880 bytes, so a 5,300,000-byte file is refused
            // and the previous choice is kept.
            if (file.Length > 5 * 1024 * 1024) { Toast("Comprovante deve ter até 5MB."); return; }
            var ext = file.Extension.ToLowerInvariant();
            // The extension is checked again, in lowercase, because the name typed into the dialog
            // can end in something the filter does not list.
            if (ext is not (".jpg" or ".jpeg" or ".png" or ".webp" or ".pdf")) { Toast("Formato de comprovante não suportado."); return; }
            comprovanteLocal = file.FullName;
            comprovanteLabel.Text = file.Name;
        };
        var comprovanteBox = new StackPanel();
        comprovanteBox.Children.Add(comprovanteBtn);
        comprovanteBox.Children.Add(comprovanteLabel);

        Grid? fields = null;
        Grid? transferFields = null;

        // This runs once before either grid exists, so the null checks let that first call only
        // set the window title.
        void UpdateTipoUi()
        {
            var isTransferencia = cmbTipo.SelectedValue?.ToString() == "TRANSFERENCIA";
            if (fields != null) fields.Visibility = isTransferencia ? Visibility.Collapsed : Visibility.Visible;
            if (transferFields != null) transferFields.Visibility = isTransferencia ? Visibility.Visible : Visibility.Collapsed;
            dlg.Title = isTransferencia
                ? (mov == null ? "Nova Transferência" : "Editar Transferência")
                : (mov == null ? "Nova Movimentação Financeira" : "Editar Movimentação Financeira");
        }

        UpdateTipoUi();
        cmbTipo.SelectionChanged += (_, _) => UpdateTipoUi();

        // Reads the type at click time, so switching the selector just before saving changes which
        // request is sent.
        Task SalvarMovimentoAsync()
        {
            var isTransferencia = cmbTipo.SelectedValue?.ToString() == "TRANSFERENCIA";
            return isTransferencia ? SalvarTransferenciaAsync() : SalvarCore();
        }

        async Task SalvarTransferenciaAsync()
        {
            var totalText = transferValor.Text.Trim();
            if (totalText.StartsWith("R$", StringComparison.OrdinalIgnoreCase))
                totalText = totalText[2..].Trim();
            // The amount is first parsed as pt-BR after dropping a leading "R$". For example, "R$
            // 150,00" becomes 150.00. If that fails or gives zero or less, ParseCurrency gets the
            // raw text as a second attempt.
            if (!decimal.TryParse(totalText, NumberStyles.Any, PtBr, out var valorNorm) || valorNorm <= 0)
            {
                valorNorm = ParseCurrency(transferValor.Text);
            }
            if (valorNorm <= 0)
            {
                Toast("Valor da transferência deve ser maior que zero.");
                return;
            }
            var contaOrigemId = transferenciaOrigem.SelectedValue?.ToString();
            var contaDestinoId = transferenciaDestino.SelectedValue?.ToString();
            var contaOrigem = _dados!.Contas.FirstOrDefault(c => string.Equals(c.Id, contaOrigemId, StringComparison.OrdinalIgnoreCase));
            var contaDestino = _dados.Contas.FirstOrDefault(c => string.Equals(c.Id, contaDestinoId, StringComparison.OrdinalIgnoreCase));
            // Both ids must match a loaded account and differ from each other, compared
            // case-insensitively.
            if (contaOrigem == null || contaDestino == null || string.Equals(contaOrigem.Id, contaDestino.Id, StringComparison.OrdinalIgnoreCase))
            {
                Toast("Selecione contas de origem e destino diferentes.");
                return;
            }
            // An amount equal to the shown balance is allowed. Only a strictly larger amount is
            // refused.
            if (contaOrigem.SaldoExibicao < valorNorm)
            {
                Toast("Saldo insuficiente na conta de origem.");
                return;
            }
            // The server writes both legs (an expense on the origin, an entry on the destination)
            // from one request. Transfers are only created here, never edited.
            var transferencia = new FinanceiroTransferenciaRequest
            {
                ContaOrigemId = contaOrigem.Id,
                ContaDestinoId = contaDestino.Id,
                Valor = valorNorm,
                DataMovimento = (transferData.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
                Observacoes = string.IsNullOrWhiteSpace(transferenciaDetalhes.Text) ? null : transferenciaDetalhes.Text.Trim()
            };
            // The dialog result is set only after the request returns, so an exception here leaves
            // the dialog open.
            await ApiService.Instance.TransferirEntreContas(transferencia);
            dlg.DialogResult = true;
            Toast("Transferência registrada.");
        }

        async Task SalvarCore()
        {
            var valorText = valor.Text.Trim();
            if (valorText.StartsWith("R$", StringComparison.OrdinalIgnoreCase)) valorText = valorText[2..].Trim();
            // Thousands dots are removed and the decimal comma becomes a dot before the invariant
            // parse. For example, "1.234,56" becomes "1234,56", then "1234.56", which parses to
            // 1234.56. If the text does not parse, the amount stays 0.
            valorText = valorText.Replace(".", "").Replace(",", ".");
            decimal valorNorm = 0;
            if (decimal.TryParse(valorText, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedValor)) valorNorm = parsedValor;
            // The "Geral" class has an empty value, sent as no class at all.
            var classeId = classe.SelectedValue?.ToString();
            // A server refusal throws, and FormButtons shows it with the dialog still open.
            if (mov == null)
            {
                var request = new FinanceiroMovimentoRequest
                {
                    Tipo = cmbTipo.SelectedValue?.ToString() ?? "ENTRADA",
                    DataMovimento = (data.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
                    Descricao = descricao.Text.Trim(),
                    Categoria = categoria.SelectedValue?.ToString() ?? "",
                    Valor = valorNorm,
                    FormaPagamento = forma.SelectedValue?.ToString() ?? "Dinheiro",
                    ContaId = conta.SelectedValue?.ToString(),
                    ClasseId = string.IsNullOrEmpty(classeId) ? null : classeId,
                    Observacoes = obs.Text.Trim()
                };
                // A null response leaves criadoId null, which ConcluirMovimentoAsync handles by
                // closing without an upload.
                var criadoId = (await ApiService.Instance.CriarMovimentacaoFinanceira(request))?.Id;
                // The new movement becomes the edited one, so a save after a failed receipt upload
                // updates it instead of creating it again.
                if (!string.IsNullOrWhiteSpace(criadoId)) mov = new FinanceiroMovimentoDto { Id = criadoId };
                await ConcluirMovimentoAsync(criadoId, "Movimentação registrada.");
                return;
            }
            // On update, an empty selection or a blank description falls back to the movement's
            // stored value. Account, class, amount and notes are always taken from the form.
            var updateRequest = new FinanceiroMovimentoRequest
            {
                Tipo = cmbTipo.SelectedValue?.ToString() ?? mov.Tipo ?? "ENTRADA",
                DataMovimento = (data.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
                Descricao = (string.IsNullOrWhiteSpace(descricao.Text) ? mov.Descricao : descricao.Text.Trim()),
                Categoria = categoria.SelectedValue?.ToString() ?? mov.Categoria,
                Valor = valorNorm,
                FormaPagamento = forma.SelectedValue?.ToString() ?? mov.FormaPagamento,
                ContaId = conta.SelectedValue?.ToString(),
                ClasseId = string.IsNullOrEmpty(classeId) ? null : classeId,
                Observacoes = obs.Text.Trim()
            };
            // After a create whose upload failed, mov holds only the new Id, so the fallbacks in
            // this request resolve to null or ENTRADA.
            await ApiService.Instance.AtualizarMovimentacaoFinanceira(mov.Id, updateRequest);
            await ConcluirMovimentoAsync(mov.Id, "Movimentação atualizada.");
        }

        // The receipt is sent only after the movement is saved, and only when the picked file
        // still exists: to the edited movement, or to the id the server gave the new one. With no
        // id the dialog still closes, since saving again would record the movement twice.
        async Task ConcluirMovimentoAsync(string? id, string mensagem)
        {
            if (comprovanteLocal != null && File.Exists(comprovanteLocal))
            {
                if (string.IsNullOrWhiteSpace(id)) { dlg.DialogResult = true; Toast("Movimentação salva, mas a API não retornou o ID para anexar o comprovante."); return; }
                // If the upload throws, the dialog result is never set, so the dialog stays open
                // with the movement already saved.
                await ApiService.Instance.UploadComprovanteMovimentacao(id, comprovanteLocal);
            }
            // Setting a true dialog result closes the modal window, and ShowDialog then returns
            // true to trigger the reload.
            dlg.DialogResult = true;
            Toast(mensagem);
        }

        // Seletor visual: Entrada / Saída / Transferência
        var selectorGrid = new Grid();
        // Three equal columns hold the entry, expense and transfer buttons. When editing, the
        // third column stays empty.
        selectorGrid.ColumnDefinitions.Add(new ColumnDefinition());
        selectorGrid.ColumnDefinitions.Add(new ColumnDefinition());
        selectorGrid.ColumnDefinitions.Add(new ColumnDefinition());

        // Função auxiliar para criar botão-tipo
        Border CreateTipoBtn(string tipoVal, string titulo, string subtitulo, string geometry, string cor, string corBg)
        {
            // BrushConverter returns an object, so each colour string is cast to a Brush with a
            // fallback for strings it cannot turn into one.
            var btn = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1.5),
                BorderBrush = new BrushConverter().ConvertFromString(cor) as Brush ?? Brushes.Gray,
                Background = new BrushConverter().ConvertFromString(corBg) as Brush ?? Brushes.White,
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 10, 0),
                Cursor = Cursors.Hand
            };
            var sp = new StackPanel();
            var icon = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(geometry),
                Width = 20, Height = 20,
                Fill = new BrushConverter().ConvertFromString(cor) as Brush ?? Brushes.Gray,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 0, 8)
            };
            sp.Children.Add(icon);
            sp.Children.Add(new TextBlock { Text = titulo, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new BrushConverter().ConvertFromString("#081735") as Brush, Margin = new Thickness(0, 0, 0, 4) });
            sp.Children.Add(new TextBlock { Text = subtitulo, FontSize = 11, Foreground = new BrushConverter().ConvertFromString("#6E7D98") as Brush, TextWrapping = TextWrapping.Wrap, MaxWidth = 180 });
            btn.Child = sp;

            // The Tag keeps the type value, and a click simply selects that value in the combo.
            // The combo's SelectionChanged handlers then switch the visible form and the category
            // list, so the buttons and the combo cannot disagree.
            btn.Tag = tipoVal;
            btn.MouseLeftButtonUp += (_, _) => cmbTipo.SelectedValue = tipoVal;

            return btn;
        }

        var btnEntrada = CreateTipoBtn("ENTRADA", "Registrar Entrada", "Ofertas, doações e outras entradas.", "M13,20H11V8L5.5,13.5L4.08,12.08L12,4.16L19.92,12.08L18.5,13.5L13,8V20Z", "#16A34A", "#DCFCE7");
        Grid.SetColumn(btnEntrada, 0);
        selectorGrid.Children.Add(btnEntrada);
        var btnSaida = CreateTipoBtn("SAIDA", "Registrar Saída", "Despesas e pagamentos da EBD.", "M11,4H13V16L18.5,10.5L19.92,11.92L12,19.84L4.08,11.92L5.5,10.5L11,16V4Z", "#EF4444", "#FEE2E2");
        Grid.SetColumn(btnSaida, 1);
        selectorGrid.Children.Add(btnSaida);

        // This mirrors the combo, which offers TRANSFERENCIA only for a new movement.
        if (mov == null)
        {
            var btnTransferencia = CreateTipoBtn("TRANSFERENCIA", "Transferência", "Mover valor entre contas.", "M7,7H17L13,3L14.4,1.6L20.8,8L14.4,14.4L13,13L17,9H7V7M17,17H7L11,21L9.6,22.4L3.2,16L9.6,9.6L11,11L7,15H17V17Z", "#3157D5", "#E8EEFF");
            // Being the last button, it has no right margin.
            btnTransferencia.Margin = new Thickness(0, 0, 0, 14);
            Grid.SetColumn(btnTransferencia, 2);
            selectorGrid.Children.Add(btnTransferencia);
        }
        content.Children.Add(selectorGrid);

        // The assignment inside the call stores the grid in the variable UpdateTipoUi checks, so
        // that later calls can toggle its visibility.
        content.Children.Add(fields = new Grid { Margin = new Thickness(0, 0, 0, 2) });
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        AddFormField(fields, "Tipo", cmbTipo, 0, 0);
        AddFormField(fields, "Data", data, 0, 1);
        AddFormField(fields, "Descrição", descricao, 1, 0);
        AddFormField(fields, "Categoria", categoria, 1, 1);
        AddFormField(fields, "Valor", valorBorder, 2, 0);
        AddFormField(fields, "Forma de pagamento", forma, 2, 1);
        AddFormField(fields, "Conta", conta, 3, 0);
        AddFormField(fields, "Classe / Origem", classe, 3, 1);
        AddFormField(fields, "Comprovante (opcional)", comprovanteBox, 4, 0, 1);
        AddFormField(fields, "Observações (opcional)", obs, 4, 1, 1);

        // The transfer grid starts collapsed. The UpdateTipoUi call below makes it visible if the
        // preselected type is a transfer.
        content.Children.Add(transferFields = new Grid { Margin = new Thickness(0, 0, 0, 2), Visibility = Visibility.Collapsed });
        transferFields.ColumnDefinitions.Add(new ColumnDefinition());
        transferFields.ColumnDefinitions.Add(new ColumnDefinition());
        AddFormField(transferFields, "Conta de origem *", transferenciaOrigem, 0, 0, 2);
        AddFormField(transferFields, "Conta de destino *", transferenciaDestino, 1, 0, 2);
        AddFormField(transferFields, "Valor *", transferValorBorder, 2, 0);
        AddFormField(transferFields, "Data *", transferData, 2, 1);
        AddFormField(transferFields, "Detalhes (opcional)", transferenciaDetalhes, 3, 0, 2);

        transferenciaOrigem.SelectionChanged += (_, _) =>
        {
            // When the new origin equals the destination, the destination moves to the first other
            // active account, or to null if there is none.
            if (transferenciaDestino.SelectedValue?.ToString() == transferenciaOrigem.SelectedValue?.ToString())
                transferenciaDestino.SelectedValue = contasAtivas.FirstOrDefault(c => !string.Equals(c.Id, transferenciaOrigem.SelectedValue?.ToString(), StringComparison.OrdinalIgnoreCase))?.Id;
        };
        cmbTipo.SelectionChanged += (_, _) => UpdateTipoUi();

        // Now that both grids exist, this call applies the visibility that the first call had to
        // skip.
        UpdateTipoUi();

        // FormButtons receives the save delegate, and the dialog stays open until a save path sets
        // a true dialog result.
        content.Children.Add(FormButtons(dlg, () => SalvarMovimentoAsync()));
        dlg.Content = DialogScroll(content);
        // The page data is reloaded only after a successful save, because cancelling leaves the
        // dialog result false or null.
        if (dlg.ShowDialog() == true) await CarregarAsync();
    }

    private async void EditarMovimento_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag must carry the movement. Any other sender is ignored.
        if ((sender as FrameworkElement)?.Tag is not FinanceiroMovimentoDto movimento) return;
        // Movements flagged EhOfertaRelatorio open their own dialog. All others open the general
        // dialog with no tipo argument, so their stored type is preselected.
        if (movimento.EhOfertaRelatorio)
            await AbrirOfertaRelatorioDialog(movimento);
        else
            await AbrirMovimentoDialogPremium(movimento, null);
    }

    private async void ExcluirMovimento_Click(object sender, RoutedEventArgs e)
    {
        // The same Tag check applies here, and deletion itself, including any confirmation, is
        // left to ExcluirMovimentoAsync.
        if ((sender as FrameworkElement)?.Tag is not FinanceiroMovimentoDto movimento) return;
        await ExcluirMovimentoAsync(movimento);
    }
    #endregion
}
