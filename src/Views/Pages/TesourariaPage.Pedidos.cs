/*
 * Builds two dialogs for the treasury page entirely in code: the list of magazine orders for the
 * page's _ano and _trimestre, and the form that creates or edits one order. The list dialog keeps
 * pedidos and alterado in local variables shared by its local functions. Carregar refills the grid
 * from the server; Abrir hands the current filter class and the loaded orders to
 * AbrirPedidoRevistaForm, whose items become the magazine presets. When the list closes after any
 * save or delete, the page reloads through CarregarAsync. In the form, items live in an
 * ObservableCollection of ItemPedidoVM whose changes recompute the total, and the save checks the
 * fields before sending a create or an update.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages;

public partial class TesourariaPage
{
    /// <summary>
    /// Path markup passed to FormHeader as the icon of both dialogs in this file.
    /// </summary>
    private const string IconRevistaPath = "M19,2L14,6.5V17.5L19,13V2M6.5,5C4.55,5 2.45,5.4 1,6.5V21.16C1,21.41 1.25,21.66 1.5,21.66C1.6,21.66 1.65,21.59 1.75,21.59C3.1,20.94 5.05,20.5 6.5,20.5C8.45,20.5 10.55,20.9 12,22C13.35,21.15 15.8,20.5 17.5,20.5C19.15,20.5 20.85,20.81 22.25,21.56C22.35,21.61 22.4,21.59 22.5,21.59C22.75,21.59 23,21.34 23,21.09V6.5C22.4,6.05 21.75,5.75 21,5.5V19C19.9,18.65 18.7,18.5 17.5,18.5C15.8,18.5 13.35,19.15 12,20V6.5C10.55,5.4 8.45,5 6.5,5Z";

    /// <summary>
    /// The handler is async void so the button can await the whole dialog, including the page
    /// reload after it closes.
    /// </summary>
    private async void BtnPedidosRevista_Click(object sender, RoutedEventArgs e)
        => await AbrirPedidosRevistaDialog();

    /// <summary>
    /// The magazine orders of the chosen quarter, filtered by class. An order concluded and paid
    /// from an account is an expense of that account, so the page reloads after any change.
    /// </summary>
    private async Task AbrirPedidosRevistaDialog()
    {
        var dlg = FinanceiroFormWindow("Pedidos de revista", 920);
        var form = new StackPanel { Margin = new Thickness(26) };
        form.Children.Add(FormHeader(IconRevistaPath, "Pedidos de revista", $"{_trimestre}º trimestre de {_ano}"));

        // The first option has an empty value and stands for every class; the others offer each
        // class's name with its Id as the value.
        var classe = Combo(new[] { ("Todas as classes", "") }.Concat(_classes.Select(c => (c.Nome, c.Id))).ToArray());
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, MinHeight = 160, MaxHeight = 420,
            Style = (Style)FindResource("EbdDataGrid"), RowStyle = (Style)FindResource("EbdDataGridRow"),
            CellStyle = (Style)FindResource("EbdDataGridCell"), ColumnHeaderStyle = (Style)FindResource("EbdDataGridColumnHeader")
        };
        // Each tuple gives the header, the bound property and a width string, which
        // DataGridLengthConverter reads: "100" is a fixed width and "2*" is a double share of the
        // leftover space.
        foreach (var (titulo, campo, largura) in new[] { ("Data", "DataPedidoFormatada", "100"), ("Classe", "ClasseNome", "2*"), ("Status", "StatusLabel", "*"),
                     ("Revistas", "QuantidadeTotal", "80"), ("Conta", "ContaNome", "*"), ("Total", "TotalFormatado", "110") })
            grid.Columns.Add(new DataGridTextColumn { Header = titulo, Binding = new Binding(campo), Width = (DataGridLength)new DataGridLengthConverter().ConvertFromString(largura)! });
        var total = Text("", 13, "TextSecondaryBrush", FontWeights.SemiBold, new Thickness(0, 8, 0, 0));
        // Replaced on each load and read by Abrir, so the form's presets always come from the last
        // list fetched.
        var pedidos = new List<PedidoRevistaDto>();
        // Set only after a successful save or delete, and read once the dialog closes to decide
        // whether the page reloads.
        var alterado = false;

        async Task Carregar()
        {
            try
            {
                // The query uses the filter's class and the page's year and quarter; a null
                // response leaves an empty list.
                pedidos = (await ApiService.Instance.ListarPedidosRevista(ComboValue(classe), _ano, _trimestre))?.Itens ?? new();
                grid.ItemsSource = pedidos;
                // For example, orders of 10 and 5 magazines give "2 pedido(s) · 15 revista(s) ·"
                // followed by the sum of their totals written by Money.
                total.Text = $"{pedidos.Count} pedido(s) · {pedidos.Sum(p => p.QuantidadeTotal)} revista(s) · {Money(pedidos.Sum(p => p.Total))}";
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, dlg.Title); }
        }

        // The form gets the quarter's orders, whose items are the presets offered when a magazine
        // is added. Only a save reloads the list.
        async Task Abrir(PedidoRevistaDto? pedido)
        {
            // AbrirPedidoRevistaForm returns true only after a save; a cancelled form neither
            // marks the change nor reloads.
            if (AbrirPedidoRevistaForm(pedido, ComboValue(classe), pedidos))
            {
                alterado = true;
                await Carregar();
            }
        }

        async Task AbrirSelecionado()
        {
            if (grid.SelectedItem is not PedidoRevistaDto item) return;
            try
            {
                // The full order is fetched by Id before the form opens, and if the response has
                // no Dados, no form appears.
                var pedido = (await ApiService.Instance.ObterPedidoRevista(item.Id))?.Dados;
                if (pedido != null) await Abrir(pedido);
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, dlg.Title); }
        }

        async Task ExcluirSelecionado()
        {
            if (grid.SelectedItem is not PedidoRevistaDto pedido) return;
            // A cancelled confirmation returns before any request is sent.
            if (!EbdDialog.ConfirmDelete($"Excluir o pedido de revistas de {pedido.ClasseNome} ({pedido.TotalFormatado})? A despesa lançada por ele também sai.", "Excluir pedido", "Excluir"))
                return;
            try
            {
                await ApiService.Instance.ExcluirPedidoRevista(pedido.Id);
                alterado = true;
                await Carregar();
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, dlg.Title); }
        }

        var barra = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var botoes = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        // The buttons are docked to the right and added before the filter, so the filter, added
        // last, takes the remaining space on the left.
        DockPanel.SetDock(botoes, Dock.Right);
        // Abrir(null) opens the form for a new order; the other two actions act on the selected
        // row and do nothing when no row is selected.
        foreach (var (texto, estilo, acao) in new (string, string, Func<Task>)[] { ("Novo pedido", "BtnPrimary", () => Abrir(null)),
                     ("Abrir", "BtnSecondary", AbrirSelecionado), ("Excluir", "BtnGhost", ExcluirSelecionado) })
        {
            var botao = new Button { Content = texto, Height = 40, Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource(estilo) };
            // Each action catches its own request errors and shows them with the dialog title.
            botao.Click += async (_, _) => await acao();
            botoes.Children.Add(botao);
        }
        barra.Children.Add(botoes);
        var filtro = new StackPanel { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        filtro.Children.Add(Label("Classe"));
        filtro.Children.Add(classe);
        barra.Children.Add(filtro);
        form.Children.Add(barra);
        form.Children.Add(grid);
        form.Children.Add(total);
        // IsCancel lets Esc close the modal window as well as a click.
        var fechar = new Button { Content = "Fechar", IsCancel = true, Width = 120, Height = 40, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0), Style = (Style)FindResource("BtnGhost") };
        form.Children.Add(fechar);

        classe.SelectionChanged += async (_, _) => await Carregar();
        grid.MouseDoubleClick += async (_, _) => await AbrirSelecionado();
        // The first load waits for the window to load, so the grid is filled while the dialog is
        // already on screen.
        dlg.Loaded += async (_, _) => await Carregar();
        dlg.Content = DialogScroll(form);
        // ShowDialog blocks until the window closes, and only then is alterado checked.
        dlg.ShowDialog();
        if (alterado)
            await CarregarAsync();
    }

    /// <summary>
    /// A new order (pedido null: the chosen quarter, the class of the filter, ordered today by the
    /// logged user) or an opened one. Items come from AdicionarRevistaDialog; their quantity can be
    /// changed in the list, and the total follows (subtotal less the discount, as the server works
    /// it out). Fields the form does not show go back as they came. Returns true once saved.
    /// </summary>
    private bool AbrirPedidoRevistaForm(PedidoRevistaDto? pedido, string? classeId, List<PedidoRevistaDto> pedidos)
    {
        var dlg = FinanceiroFormWindow(pedido == null ? "Novo pedido de revistas" : "Editar pedido de revistas", 920);
        var form = new StackPanel { Margin = new Thickness(26) };
        form.Children.Add(FormHeader(IconRevistaPath, dlg.Title, pedido?.PeriodoLabel ?? $"{_trimestre}º Trimestre de {_ano}"));
        form.Children.Add(InfoBanner("Um pedido concluído com uma conta escolhida é lançado como despesa dessa conta, no valor do total."));

        var classe = Combo(_classes.Select(c => (c.Nome, c.Id)).ToArray());
        // The order's own class comes first, then the list filter's class, then the first class on
        // offer.
        classe.SelectedValue = pedido?.ClasseId ?? (string.IsNullOrEmpty(classeId) ? _classes.FirstOrDefault()?.Id : classeId);
        // PeriodoDate reads the stored order date, and an order without a readable date opens on
        // today.
        var dataPedido = new DatePicker { SelectedDate = PeriodoDate(pedido?.DataPedido) ?? DateTime.Today, Height = 40, Style = (Style)FindResource("DateInput") };
        var status = Combo(("Concluído", "CONCLUIDO"), ("Rascunho", "RASCUNHO"), ("Cancelado", "CANCELADO"));
        status.SelectedValue = pedido?.Status ?? "CONCLUIDO";
        // The discount is written in pt-BR with at most two decimals: 12.5 shows as "12,5" and 0
        // as "0".
        var desconto = Input((pedido?.DescontoPercentual ?? 0).ToString("0.##", PtBr), "Desconto (%)");
        var (obsBox, obs) = TextArea(pedido?.Observacoes ?? "", 500, "Observações do pedido", 70);
        // The accounts are all offered, so an order paid from an account now inactive still shows it.
        var conta = Combo(new[] { ("Sem conta (não lança despesa)", "") }.Concat((_dados?.Contas ?? new()).Select(c => (c.Nome, c.Id))).ToArray());
        // The empty value means no account, and on save it becomes a null ContaId.
        conta.SelectedValue = pedido?.ContaId ?? "";
        var forma = Combo(("Dinheiro", "Dinheiro"), ("Pix", "Pix"), ("Cartão de Crédito", "Cartão de Crédito"), ("Cartão de Débito", "Cartão de Débito"));
        // If the order has no payment method, the form starts on Dinheiro.
        forma.SelectedValue = string.IsNullOrWhiteSpace(pedido?.FormaPagamento) ? "Dinheiro" : pedido.FormaPagamento;
        var dataPagamento = new DatePicker { SelectedDate = PeriodoDate(pedido?.DataPagamento), Height = 40, Style = (Style)FindResource("DateInput") };
        var (obsFinBox, obsFin) = TextArea(pedido?.ObservacoesFinanceiras ?? "", 500, "Observações financeiras", 70);

        var dados = new Grid();
        dados.ColumnDefinitions.Add(new ColumnDefinition());
        dados.ColumnDefinitions.Add(new ColumnDefinition());
        dados.ColumnDefinitions.Add(new ColumnDefinition());
        AddFormField(dados, "Classe *", classe, 0, 0);
        AddFormField(dados, "Data do pedido *", dataPedido, 0, 1);
        AddFormField(dados, "Status", status, 0, 2);
        AddFormField(dados, "Observações", obsBox, 1, 0, 2);
        AddFormField(dados, "Desconto (%)", desconto, 1, 2);
        form.Children.Add(dados);

        // ── Revistas ─────────────────────────────────────────────────
        form.Children.Add(SectionDivider("Revistas"));
        // Existing items are copied into editable view models, with a null description shown as
        // empty text.
        var itens = new ObservableCollection<ItemPedidoVM>((pedido?.Itens ?? new()).Select(i => new ItemPedidoVM
        {
            Tipo = i.Tipo, Titulo = i.Titulo, Descricao = i.Descricao ?? "", PrecoUnitario = i.PrecoUnitario, Quantidade = i.Quantidade
        }));
        var lista = new DataGrid
        {
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single,
            MinHeight = 120, ItemsSource = itens,
            Style = (Style)FindResource("EbdDataGrid"), RowStyle = (Style)FindResource("EbdDataGridRow"),
            CellStyle = (Style)FindResource("EbdDataGridCell"), ColumnHeaderStyle = (Style)FindResource("EbdDataGridColumnHeader")
        };
        lista.Columns.Add(new DataGridTextColumn { Header = "Tipo", Binding = new Binding(nameof(ItemPedidoVM.Tipo)), IsReadOnly = true, Width = 100 });
        lista.Columns.Add(new DataGridTextColumn { Header = "Título", Binding = new Binding(nameof(ItemPedidoVM.Titulo)), IsReadOnly = true, Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        lista.Columns.Add(new DataGridTextColumn { Header = "Descrição", Binding = new Binding(nameof(ItemPedidoVM.Descricao)), IsReadOnly = true, Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        lista.Columns.Add(new DataGridTextColumn { Header = "Preço unitário", Binding = new Binding(nameof(ItemPedidoVM.PrecoUnitario)) { StringFormat = "R$ {0:N2}", ConverterCulture = PtBr }, IsReadOnly = true, Width = 120 });
        // Quantity is the only column without IsReadOnly, so it is the only value the user can
        // type into the list.
        lista.Columns.Add(new DataGridTextColumn { Header = "Quantidade", Binding = new Binding(nameof(ItemPedidoVM.Quantidade)), Width = 100 });
        var totalTexto = Text("", 14, "TextBrush", FontWeights.Bold, new Thickness(0, 8, 0, 0));
        totalTexto.HorizontalAlignment = HorizontalAlignment.Right;

        // Each item raises only its own field, so the total is worked out here again on every
        // change of an item, of the list or of the discount.
        void AtualizarTotal()
        {
            // For example, a subtotal of 200.00 with a discount of "12,5" gives 25.00 off and a
            // total of 175.00. A discount that does not parse counts as 0 here; only the save
            // rejects it.
            var subtotal = itens.Sum(i => i.Quantidade * i.PrecoUnitario);
            var percentual = decimal.TryParse(desconto.Text, NumberStyles.Number, PtBr, out var p) ? p : 0m;
            var valorDesconto = Math.Round(subtotal * percentual / 100, 2);
            totalTexto.Text = $"{itens.Sum(i => i.Quantidade)} revista(s) · Subtotal {Money(subtotal)} · Desconto {Money(valorDesconto)} · Total {Money(subtotal - valorDesconto)}";
        }
        // Items already in the list are subscribed here and added ones in the Adicionar handler,
        // because CollectionChanged only reports additions and removals, not quantity edits.
        foreach (var item in itens) item.PropertyChanged += (_, _) => AtualizarTotal();
        itens.CollectionChanged += (_, _) => AtualizarTotal();
        desconto.TextChanged += (_, _) => AtualizarTotal();
        AtualizarTotal();

        var adicionar = new Button { Content = "Adicionar revista", Height = 40, Margin = new Thickness(0, 0, 8, 0), Style = (Style)FindResource("BtnSecondary") };
        adicionar.Click += (_, _) =>
        {
            // The presets are the magazines already ordered in the quarter, each title and price once.
            var catalogo = pedidos.SelectMany(x => x.Itens).Select(i => (i.Tipo, i.Titulo, i.Descricao ?? "", i.PrecoUnitario)).Distinct().ToArray();
            var escolha = new AdicionarRevistaDialog(catalogo);
            // A cancelled dialog, or one with no Resultado, adds nothing.
            if (escolha.ShowDialog() != true || escolha.Resultado is not { } r) return;
            var item = new ItemPedidoVM { Tipo = r.Tipo, Titulo = r.Titulo, Descricao = r.Descricao, PrecoUnitario = r.PrecoUnitario, Quantidade = r.Quantidade };
            item.PropertyChanged += (_, _) => AtualizarTotal();
            itens.Add(item);
        };
        var remover = new Button { Content = "Remover revista", Height = 40, Style = (Style)FindResource("BtnGhost") };
        remover.Click += (_, _) => { if (lista.SelectedItem is ItemPedidoVM item) itens.Remove(item); };
        form.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10), Children = { adicionar, remover } });
        form.Children.Add(lista);
        form.Children.Add(totalTexto);

        // ── Pagamento ────────────────────────────────────────────────
        form.Children.Add(SectionDivider("Pagamento"));
        var pagamento = new Grid();
        pagamento.ColumnDefinitions.Add(new ColumnDefinition());
        pagamento.ColumnDefinitions.Add(new ColumnDefinition());
        pagamento.ColumnDefinitions.Add(new ColumnDefinition());
        AddFormField(pagamento, "Conta", conta, 0, 0);
        AddFormField(pagamento, "Forma de pagamento", forma, 0, 1);
        AddFormField(pagamento, "Data do pagamento", dataPagamento, 0, 2);
        AddFormField(pagamento, "Observações financeiras", obsFinBox, 1, 0, 3);
        form.Children.Add(pagamento);

        form.Children.Add(FormButtons(dlg, async () =>
        {
            // A quantity edit still open in the list is committed before the items are read.
            lista.CommitEdit(DataGridEditingUnit.Row, true);
            // Each failed check throws with the message to show, so the save stops before any
            // request is sent.
            if (string.IsNullOrEmpty(ComboValue(classe))) throw new InvalidOperationException("Selecione a classe.");
            if (itens.Count == 0) throw new InvalidOperationException("Adicione ao menos uma revista.");
            if (itens.Any(i => i.Quantidade <= 0)) throw new InvalidOperationException("A quantidade de cada revista deve ser maior que zero.");
            // The discount must parse in pt-BR and lie between 0 and 100 inclusive; "150" and
            // "abc" are both refused.
            if (!decimal.TryParse(desconto.Text, NumberStyles.Number, PtBr, out var percentual) || percentual < 0 || percentual > 100)
                throw new InvalidOperationException("Informe um desconto entre 0 e 100%.");
            var req = new PedidoRevistaRequest
            {
                ClasseId = ComboValue(classe)!,
                Ano = pedido?.Ano ?? _ano,
                Trimestre = pedido?.Trimestre ?? _trimestre,
                DataPedido = (dataPedido.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd"),
                Status = ComboValue(status) ?? "CONCLUIDO",
                ResponsavelId = pedido == null ? SessionService.Instance.Usuario?.Id : pedido.ResponsavelId,
                Categoria = pedido?.Categoria ?? "Revistas da EBD",
                FormaPagamento = ComboValue(forma) ?? "Dinheiro",
                Observacoes = string.IsNullOrWhiteSpace(obs.Text) ? null : obs.Text.Trim(),
                DescontoPercentual = percentual,
                ContaId = string.IsNullOrEmpty(ComboValue(conta)) ? null : ComboValue(conta),
                DataPagamento = dataPagamento.SelectedDate?.ToString("yyyy-MM-dd"),
                ObservacoesFinanceiras = string.IsNullOrWhiteSpace(obsFin.Text) ? null : obsFin.Text.Trim(),
                Itens = itens.Select(i => new PedidoRevistaItemRequest
                {
                    Tipo = i.Tipo, Titulo = i.Titulo, Descricao = string.IsNullOrEmpty(i.Descricao) ? null : i.Descricao,
                    Quantidade = i.Quantidade, PrecoUnitario = i.PrecoUnitario
                }).ToList()
            };
            // Whether the order is created or updated depends only on the order passed in.
            if (pedido == null) await ApiService.Instance.CriarPedidoRevista(req);
            else await ApiService.Instance.AtualizarPedidoRevista(pedido.Id, req);
            // Setting DialogResult closes the window, and it runs only after the request succeeds.
            dlg.DialogResult = true;
        }));

        dlg.Content = DialogScroll(form);
        // The result is true only when the save closed the dialog; closing it any other way gives
        // false.
        return dlg.ShowDialog() == true;
    }
}
