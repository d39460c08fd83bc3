/*
 * Shows one quarter's treasury: summary cards, account cards, expenses by category as a list and
 * donut chart, a monthly income/expense column chart, and a filtered, paged statement.
 * CarregarAsync reads the dashboard and classes through ApiService, then ConfigurarFiltrosExtrato
 * fills the statement filters and AtualizarTela redraws everything from _dados, ending in
 * AtualizarTabsPremium, which re-runs the statement filter. Code that changes the choosers itself
 * sets _configurandoFiltros around the change, and Periodo_Changed returns while it is set, so no
 * extra load starts. Charts are drawn off screen into PNG images. Closing or reopening a quarter
 * goes through the API and then reloads, and PDF exports go through TesourariaPdfService.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using Microsoft.Win32;
using SkiaSharp;
using Colors = System.Windows.Media.Colors;
using MessageBox = System.Windows.MessageBox;

namespace EBD_Ixvito.Views.Pages;

public partial class TesourariaPage : Page, IRefreshable
{
    /// <summary>
    /// Null until the first successful load; the drawing methods and the button handlers return
    /// while it is null.
    /// </summary>
    private TesourariaDashboardDto? _dados;
    /// <summary>
    /// Replaced on every successful load; an API answer with no list leaves it empty.
    /// </summary>
    private List<ClasseDto> _classes = new();
    private int _ano;
    /// <summary>
    /// Quarter number 1 to 4; together with _ano it is what CarregarAsync asks the API for.
    /// </summary>
    private int _trimestre;
    /// <summary>
    /// Read only when drawing, so after it changes AtualizarTela must run again for the cards,
    /// charts and category labels to follow.
    /// </summary>
    private bool _valoresOcultos;
    /// <summary>"contas" (accounts and charts) or "extrato" (the statement).</summary>
    private string _tabAtual = "contas";
    /// <summary>
    /// While true, Periodo_Changed ignores selection changes; set only around changes the code
    /// makes itself.
    /// </summary>
    private bool _configurandoFiltros;
    /// <summary>
    /// 1-based page of the statement; AplicarFiltroMovimentosPremium clamps it into range before
    /// use.
    /// </summary>
    private int _movPage = 1;
    private int _movPageSize = 20;
    /// <summary>
    /// The whole filtered statement, not one page; the grid shows a slice of it.
    /// </summary>
    private List<FinanceiroMovimentoDto> _movimentosFiltrados = new();

    /// <summary>
    /// Opens on the current quarter. The lists of the choosers are filled while
    /// _configurandoFiltros is set, so filling them does not load anything; the page loads once
    /// it is shown.
    /// </summary>
    public TesourariaPage()
    {
        InitializeComponent();
        _ano = DateTime.Today.Year;
        // Month to quarter, e.g. May: (5 - 1) / 3 + 1 = 2.
        _trimestre = (DateTime.Today.Month - 1) / 3 + 1;
        _configurandoFiltros = true;
        // For 2025 this offers 2026 down to 2021: Range(2021, 6) reversed, so next year comes
        // first. Each item uses the year text as both label and value.
        PreencherCombo(CmbAno, Enumerable.Range(_ano - 4, 6).Reverse().Select(a => (a.ToString(), a.ToString())));
        CmbAno.SelectedValue = _ano.ToString();
        PreencherCombo(CmbTrimestre, Enumerable.Range(1, 4).Select(t => ($"{t}º trimestre", t.ToString())));
        CmbTrimestre.SelectedValue = _trimestre.ToString();
        // An empty value means no type filter; the other values are compared with each movement's
        // Tipo.
        PreencherCombo(CmbExtratoTipo, [("Todos os tipos", ""), ("Entradas", "ENTRADA"), ("Despesas", "SAIDA")]);
        PreencherCombo(CmbMovPageSize, new[] { 10, 20, 50, 100 }.Select(n => ($"{n} por página", n.ToString())));
        CmbMovPageSize.SelectedValue = _movPageSize.ToString();
        _configurandoFiltros = false;
        // Every Loaded event triggers a full reload.
        Loaded += async (_, _) => await CarregarAsync();
    }

    /// <summary>
    /// The refresh hook simply runs the same load.
    /// </summary>
    public Task RefreshAsync() => CarregarAsync();

    /// <summary>
    /// Reads the chosen quarter's dashboard and the classes (the dialogs and the class filter
    /// offer them). A failed read keeps what is on screen and says why.
    /// </summary>
    private async Task CarregarAsync()
    {
        try
        {
            // The two reads run one after the other. If the dashboard read throws, nothing is
            // replaced. If the classes read throws, _dados keeps the previous dashboard.
            var painel = await ApiService.Instance.ObterTesourariaDashboard(_ano, _trimestre);
            _classes = (await ApiService.Instance.ListarClasses())?.Itens ?? new();
            // A null response becomes an empty dashboard rather than null, so the drawing code
            // still runs.
            _dados = painel?.Dados ?? new TesourariaDashboardDto();
        }
        catch (Exception ex)
        {
            EbdDialog.ShowError(ex.Message, "Tesouraria");
            return;
        }
        // Filters come first: the dates they fill in are read by the statement filter that
        // AtualizarTela runs.
        ConfigurarFiltrosExtrato();
        AtualizarTela();
    }

    private async void Periodo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Both choosers must hold numbers; otherwise nothing is reloaded.
        if (_configurandoFiltros || !int.TryParse(ComboValue(CmbAno), out var ano) || !int.TryParse(ComboValue(CmbTrimestre), out var trimestre))
            return;
        (_ano, _trimestre) = (ano, trimestre);
        // The statement's dates start again at the new quarter's first and last days.
        _configurandoFiltros = true;
        // Cleared dates make ConfigurarFiltrosExtrato's ??= take the new quarter's bounds. The
        // flag keeps this change from being taken as a user choice.
        DpExtratoInicio.SelectedDate = DpExtratoFim.SelectedDate = null;
        _configurandoFiltros = false;
        // A new quarter shows its statement from the first page.
        _movPage = 1;
        await CarregarAsync();
    }

    /// <summary>
    /// Offers the classes, payment forms and categories there are, keeping each filter's choice
    /// while it is still offered. Empty dates take the quarter's first and last days.
    /// </summary>
    private void ConfigurarFiltrosExtrato()
    {
        _configurandoFiltros = true;
        try
        {
            // ??= keeps a date the user picked; only an empty picker gets the period bound. _dados
            // is non-null here because this runs only after a successful load.
            DpExtratoInicio.SelectedDate ??= PeriodoDate(_dados!.Periodo.Inicio);
            DpExtratoFim.SelectedDate ??= PeriodoDate(_dados.Periodo.Fim);
            // The class filter's value is the class Id, which is what each movement's ClasseId is
            // compared with.
            PreencherCombo(CmbExtratoClasse, new[] { ("Todas as classes", "") }.Concat(_classes.Select(c => (c.Nome, c.Id))));
            // Payment forms come only from this quarter's movements: blanks are dropped,
            // duplicates removed, and the rest sorted alphabetically.
            PreencherCombo(CmbExtratoForma, new[] { ("Todas as formas", "") }.Concat(_dados.Movimentacoes
                .Select(m => m.FormaPagamento).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct().OrderBy(f => f).Select(f => (f, f))));
            PreencherCombo(CmbExtratoCategoria, new[] { ("Todas as categorias", "") }.Concat(_dados.Movimentacoes
                .Select(m => m.Categoria).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c).Select(c => (c, c))));
        }
        finally
        {
            _configurandoFiltros = false;
        }
    }

    /// <summary>
    /// Draws everything from _dados: the cards, the accounts, the categories, both charts and the
    /// statement. With _valoresOcultos every amount shows as "•••" and the statement's value
    /// column is hidden.
    /// </summary>
    private void AtualizarTela()
    {
        if (_dados == null) return;
        // Every amount on the cards goes through this, so hiding values needs no other branch.
        string Valor(decimal valor) => _valoresOcultos ? "R$ •••" : Money(valor);
        var resumo = _dados.Resumo;

        TbPeriodo.Text = FormatarPeriodo(_dados.Periodo);
        TbSaldoAtual.Text = Valor(resumo.SaldoAtual);
        TbSaldoAnterior.Text = $"Saldo anterior {DataSaldoAnterior(_dados.Periodo)}: {Valor(resumo.SaldoAnterior)}";
        TbEntradas.Text = Valor(resumo.TotalEntradas);
        TbEntradasCount.Text = $"{resumo.EntradasCount} lançamento(s)";
        TbSaidas.Text = Valor(resumo.TotalSaidas);
        TbSaidasCount.Text = $"{resumo.SaidasCount} lançamento(s)";
        TbResultado.Text = Valor(resumo.ResultadoPeriodo);
        BtnToggleValores.Content = _valoresOcultos ? "Mostrar valores" : "Ocultar valores";

        // A null closing means the chosen quarter is open.
        var fechamento = FechamentoPeriodoAtual();
        TbFechamento.Text = fechamento == null
            ? "Trimestre aberto"
            : $"Trimestre fechado em {FormatarDataHoraCurta(fechamento.FechadoEm)} por {fechamento.UsuarioNome}";
        BtnFechamento.Content = fechamento == null ? "Fechar trimestre" : "Reabrir trimestre";
        // The closing PDF needs a recorded closing, so the button is enabled only when one exists.
        BtnPdfFechamento.IsEnabled = fechamento != null;

        // Account cards are rebuilt on each draw. Colours cycle by position, so the sixth account
        // reuses the first pair (5 % 5 = 0).
        PnlContas.Children.Clear();
        for (var i = 0; i < _dados.Contas.Count; i++)
            PnlContas.Children.Add(ContaCard(_dados.Contas[i], _coresContas[i % _coresContas.Length], Valor(_dados.Contas[i].SaldoExibicao)));

        // Select's index overload passes i, so each list row gets the same palette colour as its
        // pie slice.
        LstCategorias.ItemsSource = _dados.DespesasPorCategoria.Select(CriarCategoriaVM).ToList();
        // Each category becomes its own single-value series, which makes it one slice. The inner
        // radius turns the pie into a donut.
        ImgCategorias.Source = ImagemGrafico(new SKPieChart
        {
            Width = 260, Height = 180, Background = SKColors.Transparent,
            Series = _dados.DespesasPorCategoria.Select((c, i) => (ISeries)new PieSeries<decimal>
            {
                Name = c.Categoria, Values = [c.Total], InnerRadius = 40,
                Fill = new SolidColorPaint(SKColor.Parse(ChartColors[i % ChartColors.Length]))
            }).ToArray()
        });
        // Income and expense columns use fixed palette entries 1 and 4, and one axis label per
        // month.
        ImgFluxo.Source = ImagemGrafico(new SKCartesianChart
        {
            Width = 640, Height = 260, Background = SKColors.Transparent,
            LegendPosition = LiveChartsCore.Measure.LegendPosition.Bottom,
            Series =
            [
                new ColumnSeries<decimal> { Name = "Entradas", Values = _dados.Mensal.Select(m => m.Entradas).ToArray(), Fill = new SolidColorPaint(SKColor.Parse(ChartColors[1])) },
                new ColumnSeries<decimal> { Name = "Despesas", Values = _dados.Mensal.Select(m => m.Saidas).ToArray(), Fill = new SolidColorPaint(SKColor.Parse(ChartColors[4])) }
            ],
            XAxes = [new Axis { Labels = _dados.Mensal.Select(m => m.Label).ToArray() }],
            YAxes = [new Axis { Labeler = FormatarValorEixo }]
        });

        // With values hidden, the statement's amount column is removed rather than masked.
        ColValor.Visibility = _valoresOcultos ? Visibility.Collapsed : Visibility.Visible;
        // Redrawing the tabs also refilters and repaginates the statement.
        AtualizarTabsPremium();
    }

    /// <summary>An account in its colour pair (icon and balance), with its type and an edit button.</summary>
    private UIElement ContaCard(FinanceiroContaDto conta, (string Stroke, string Fill) cor, string saldo)
    {
        var card = new Border { Style = (Style)FindResource("RelPremiumCard"), Width = 260, Margin = new Thickness(0, 0, 12, 12) };
        var painel = new StackPanel();
        var topo = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var icone = IconCircle(IconBancoPath, cor.Stroke, cor.Fill);
        ((FrameworkElement)icone).Margin = new Thickness(0, 0, 10, 0);
        topo.Children.Add(icone);
        var editar = new Button { Content = "Editar", Style = (Style)FindResource("BtnGhost"), Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
        // The handler captures this card's account, so Editar opens NovaConta for that account.
        editar.Click += async (_, _) => await NovaConta(conta);
        // Docked right and added before the names; as the last child, the names panel fills the
        // space left in the DockPanel.
        DockPanel.SetDock(editar, Dock.Right);
        topo.Children.Add(editar);
        var nomes = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        nomes.Children.Add(Text(conta.Nome, 14, "TextBrush", FontWeights.Bold));
        // For a default, active account the subtitle reads "{Tipo} · padrão"; an inactive one gets
        // " · inativa" appended.
        nomes.Children.Add(Text($"{conta.Tipo}{(conta.Padrao ? " · padrão" : "")}{(conta.Ativa ? "" : " · inativa")}", 11, "TextSecondaryBrush"));
        topo.Children.Add(nomes);
        painel.Children.Add(topo);
        var valor = Text(saldo, 20, "TextBrush", FontWeights.Bold);
        // The balance takes the card's stroke colour, so it matches the icon.
        valor.Foreground = BrushFrom(cor.Stroke);
        painel.Children.Add(valor);
        card.Child = painel;
        return card;
    }

    /// <summary>Renders a LiveCharts chart off screen and hands it to a WPF Image.</summary>
    private static ImageSource ImagemGrafico(InMemorySkiaSharpChart grafico)
    {
        // The SkiaSharp image and the encoded data are disposed at the end of the method; ToArray
        // has copied the bytes by then.
        using var imagem = grafico.GetImage();
        using var png = imagem.Encode(SKEncodedImageFormat.Png, 100);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes during EndInit, so the bitmap does not keep using the stream. Freeze
        // makes it immutable and usable from other threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new System.IO.MemoryStream(png.ToArray());
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Shows the accounts tab or the statement tab, and redraws the statement so a page reset
    /// made before the call shows.
    /// </summary>
    private void AtualizarTabsPremium()
    {
        // Any value other than "extrato" shows the accounts tab.
        var extrato = _tabAtual == "extrato";
        PainelContas.Visibility = extrato ? Visibility.Collapsed : Visibility.Visible;
        PainelExtrato.Visibility = extrato ? Visibility.Visible : Visibility.Collapsed;
        BtnGerenciarContas.Style = (Style)FindResource(extrato ? "TabCard" : "TabCardActive");
        BtnTodasMovimentacoes.Style = (Style)FindResource(extrato ? "TabCardActive" : "TabCard");
        AplicarFiltroMovimentosPremium();
    }

    /// <summary>
    /// Keeps the movements inside the chosen dates (either may be empty) that match the chosen
    /// type, category, class and payment form (an empty choice matches all), then shows page
    /// _movPage, brought back into 1..page count.
    /// </summary>
    private void AplicarFiltroMovimentosPremium()
    {
        if (_dados == null) return;
        var (inicio, fim) = (DpExtratoInicio.SelectedDate, DpExtratoFim.SelectedDate);
        var (tipo, categoria, classe, forma) = (ComboValue(CmbExtratoTipo), ComboValue(CmbExtratoCategoria), ComboValue(CmbExtratoClasse), ComboValue(CmbExtratoForma));
        _movimentosFiltrados = _dados.Movimentacoes.Where(m =>
        {
            // Comparison uses the date part only. If a movement's date gives no value, the lifted
            // comparisons are false, so it is dropped whenever either bound is set and kept when
            // both bounds are empty.
            var dia = PeriodoDate(m.DataMovimento)?.Date;
            return (inicio == null || dia >= inicio) && (fim == null || dia <= fim)
                && (string.IsNullOrEmpty(tipo) || m.Tipo == tipo)
                && (string.IsNullOrEmpty(categoria) || m.Categoria == categoria)
                && (string.IsNullOrEmpty(classe) || m.ClasseId == classe)
                && (string.IsNullOrEmpty(forma) || m.FormaPagamento == forma);
        }).ToList();

        // For example, 45 movements at 20 per page give Ceiling(2.25) = 3 pages; 0 movements still
        // give 1 page.
        var paginas = Math.Max(1, (int)Math.Ceiling(_movimentosFiltrados.Count / (double)_movPageSize));
        // If filtering leaves 15 movements while on page 3, there is 1 page and page 1 is shown.
        _movPage = Math.Clamp(_movPage, 1, paginas);
        // Page 2 at 20 per page skips 20 movements and takes the next 20.
        GridMovimentos.ItemsSource = _movimentosFiltrados.Skip((_movPage - 1) * _movPageSize).Take(_movPageSize).ToList();
        TbMovPagina.Text = $"Página {_movPage} de {paginas} · {_movimentosFiltrados.Count} movimentação(ões)";
        BtnMovFirst.IsEnabled = BtnMovPrev.IsEnabled = _movPage > 1;
        BtnMovNext.IsEnabled = BtnMovLast.IsEnabled = _movPage < paginas;
    }

    private async void BtnPdfRelatorio_Click(object sender, RoutedEventArgs e)
    {
        if (_dados == null) return;
        // The local copy means the PDF uses the dashboard as it was at the click, even if a reload
        // replaces _dados while the file is written.
        var dados = _dados;
        // For example, the second quarter of 2025 suggests Relatorio_Financeiro_T2_2025.pdf.
        await ExportarPdfAsync($"Relatorio_Financeiro_T{dados.Periodo.Trimestre}_{dados.Periodo.Ano}.pdf",
            (caminho, usuario, assinantes) => TesourariaPdfService.GerarRelatorio(caminho, dados, usuario, assinantes));
    }

    private async void BtnPdfFechamento_Click(object sender, RoutedEventArgs e)
    {
        if (_dados == null) return;
        var (dados, fechamento) = (_dados, FechamentoPeriodoAtual());
        // A guard besides the disabled button: without a closing there is nothing to report.
        if (fechamento == null)
        {
            EbdDialog.ShowInfo("Feche o trimestre para gerar o relatório de fechamento.", "Tesouraria");
            return;
        }
        await ExportarPdfAsync($"Fechamento_Financeiro_T{fechamento.Trimestre}_{fechamento.Ano}.pdf",
            (caminho, usuario, assinantes) => TesourariaPdfService.GerarFechamento(caminho, fechamento, dados, usuario, assinantes));
    }

    /// <summary>
    /// Asks who signs (cancelling there stops), then where to save; the PDF is written off the UI
    /// thread and opened with the default viewer.
    /// </summary>
    private async Task ExportarPdfAsync(string arquivo, Action<string, UsuarioDto, List<UsuarioDto>> gerar)
    {
        var assinantes = await EscolherAssinaturasAsync();
        // Only null stops the export; an empty list continues with no signers.
        if (assinantes == null) return;
        var dlg = new SaveFileDialog { FileName = arquivo, Filter = "PDF (*.pdf)|*.pdf" };
        if (dlg.ShowDialog() != true) return;
        // With no session user, the PDF gets a blank UsuarioDto.
        var (caminho, usuario) = (dlg.FileName, SessionService.Instance.Usuario ?? new UsuarioDto());
        try
        {
            // An exception thrown by the generator comes back through await and is caught below,
            // so no success message is shown and no file is opened.
            await Task.Run(() => gerar(caminho, usuario, assinantes));
            EbdDialog.ShowSuccess("PDF gerado com sucesso.", "Sucesso");
            // UseShellExecute is needed to open a file path with the program associated with it.
            Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
        }
        catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
    }

    /// <summary>
    /// Closes the chosen quarter (the server freezes its totals and per-account balances) or, when
    /// it is closed, reopens it by deleting that closing.
    /// </summary>
    private async void BtnFechamento_Click(object sender, RoutedEventArgs e)
    {
        if (_dados == null) return;
        var fechamento = FechamentoPeriodoAtual();
        var periodo = FormatarPeriodo(_dados.Periodo);
        try
        {
            if (fechamento == null)
            {
                if (!EbdDialog.Confirm($"Fechar o {periodo}? Os saldos de cada conta ficam gravados no fechamento.", "Fechar trimestre", "Fechar", "Cancelar"))
                    return;
                // The request uses the chosen _ano and _trimestre, not the period inside _dados.
                await ApiService.Instance.CriarFechamentoFinanceiro(new FinanceiroFechamentoRequest { Ano = _ano, Trimestre = _trimestre });
            }
            else
            {
                if (!EbdDialog.Confirm($"Reabrir o {periodo}? O fechamento gravado será excluído.", "Reabrir trimestre", "Reabrir", "Cancelar"))
                    return;
                await ApiService.Instance.ExcluirFechamentoFinanceiro(fechamento.Id);
            }
            // Reloading lets FechamentoPeriodoAtual see the new state; it is skipped when either
            // confirmation is declined.
            await CarregarAsync();
        }
        catch (Exception ex)
        {
            EbdDialog.ShowError(ex.Message, "Tesouraria");
        }
    }

    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// One palette is shared by the pie, the category list and the column chart; indexes wrap
    /// modulo its six entries.
    /// </summary>
    private static readonly string[] ChartColors = ["#3157D5", "#16A34A", "#F59E0B", "#7C3AED", "#EF4444", "#0F9B8E"];
    private static readonly (string Stroke, string Fill)[] _coresContas =
    [
        ("#F59E0B", "#FEF3C7"), ("#16A34A", "#DCFCE7"), ("#3157D5", "#E8EEFF"), ("#7C3AED", "#EDE9FE"), ("#0F9B8E", "#CCFBF1")
    ];

    /// <summary>
    /// Axis labels have no decimals and use the current culture's number format; when values are
    /// hidden they are masked like the cards.
    /// </summary>
    private string FormatarValorEixo(double value) => _valoresOcultos ? "•••" : $"R$ {value:N0}";

    /// <summary>
    /// Pairs of bank code and display name; the final entry has an empty code.
    /// </summary>
    private static readonly (string Codigo, string Nome)[] BancosBrasil =
    [
        ("001", "Banco do Brasil"),
        ("237", "Bradesco"),
        ("104", "Caixa Econômica Federal"),
        ("341", "Itaú Unibanco"),
        ("033", "Santander"),
        ("756", "Sicoob"),
        ("748", "Sicredi"),
        ("077", "Banco Inter"),
        ("260", "Nubank"),
        ("336", "C6 Bank"),
        ("208", "BTG Pactual"),
        ("041", "Banrisul"),
        ("212", "Banco Original"),
        ("422", "Banco Safra"),
        ("004", "Banco do Nordeste"),
        ("070", "BRB - Banco de Brasília"),
        ("085", "Cooperativa Central de Crédito Ailos"),
        ("", "Outro / Não informado")
    ];

    /// <summary>
    /// Uses _dados without a null check; it is called only from AtualizarTela, after that method's
    /// null check. Each share is taken of the quarter's total expenses.
    /// </summary>
    private TesourariaPage.CategoriaVM CriarCategoriaVM(EBD_Ixvito.Models.FinanceiroCategoriaDto c, int i) =>
        new(c, ChartColors[i % ChartColors.Length], _dados.Resumo.TotalSaidas, _valoresOcultos);

    /// <summary>
    /// Read-only row shown by LstCategorias: the name, a label with amount and share, and a colour
    /// matching its slice.
    /// </summary>
    private sealed class CategoriaVM
    {
        public CategoriaVM(EBD_Ixvito.Models.FinanceiroCategoriaDto dto, string color, decimal totalGeral, bool ocultarValores)
        {
            Categoria = dto.Categoria;
            Total = dto.Total;
            // For example, 250 out of 1000 gives 25.0%. A total of zero or less gives 0, which
            // avoids dividing by zero.
            var share = totalGeral > 0 ? dto.Total / totalGeral * 100 : 0;
            // Hiding values masks the amount but still shows the percentage.
            TotalLabel = ocultarValores ? $"••• ({share:N1}%)" : $"{Money(dto.Total)} ({share:N1}%)";
            Brush = BrushFrom(color);
        }

        public string Categoria { get; }
        public decimal Total { get; }
        public string TotalLabel { get; }
        public System.Windows.Media.Brush Brush { get; }
    }
}
