/*
 * Handlers and helpers for a WPF treasury page. They navigate to reports, format period and date
 * labels, and drive the statement's filters and paging, and they build the per-movement context
 * menu and the details dialog in code. Every filter and paging handler sets `_movPage` and re-runs
 * `AplicarFiltroMovimentosPremium` over the shared `_movimentosFiltrados` list. The
 * `_configurandoFiltros` flag silences those handlers while controls are set from code. Movements
 * marked `EhOfertaRelatorio` always go to a separate correction dialog and are never deleted here.
 * Receipts open through the shell only for http(s) links or local files of allowed types. Image
 * receipts are downscaled and re-encoded to JPEG before upload, under a 5 MB limit.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace EBD_Ixvito.Views.Pages;

public partial class TesourariaPage : Page, EBD_Ixvito.Services.IRefreshable
{
    private void BtnVerRelatorios_Click(object sender, RoutedEventArgs e)
    {
        // Navigation happens only when the main window is a `MainShell`; in any other case the
        // click does nothing.
        if (Application.Current.MainWindow is EBD_Ixvito.Views.MainShell shell) shell.NavigateToPage("Relatorios");
    }

    private static string FormatarPeriodo(EBD_Ixvito.Models.TesourariaPeriodoDto? periodo)
    {
        // A null period or a non-positive quarter or year gives an empty label, so a partly loaded
        // period shows nothing instead of "0º Trimestre". For example, `Trimestre` 2 renders as
        // "2º Trimestre de " followed by the year.
        if (periodo == null || periodo.Trimestre <= 0 || periodo.Ano <= 0)
            return "";
        return $"{periodo.Trimestre}º Trimestre de {periodo.Ano}";
    }

    private static string DataSaldoAnterior(EBD_Ixvito.Models.TesourariaPeriodoDto? periodo)
    {
        // The previous balance is dated the day before the period starts, so a start on the first
        // of a month shows the last day of the month before, in parentheses. A null or unparseable
        // start gives an empty string.
        if (periodo == null || !DateTime.TryParse(periodo.Inicio, out var inicio))
            return "";
        return $"({inicio.AddDays(-1):dd/MM/yyyy})";
    }

    private EBD_Ixvito.Models.FinanceiroFechamentoDto? FechamentoPeriodoAtual()
    {
        if (_dados == null)
            return null;

        // Among the closings for the selected year and quarter, the one with the latest
        // `FechadoEm` wins. Unparseable timestamps sort as `DateTime.MinValue`, so any parseable
        // one beats them. The result is null when nothing is loaded or nothing matches.
        return _dados.Fechamentos
            .Where(f => f.Ano == _ano && f.Trimestre == _trimestre)
            .OrderByDescending(f => DateTime.TryParse(f.FechadoEm, out var fechado) ? fechado : DateTime.MinValue)
            .FirstOrDefault();
    }

    private static string FormatarDataHoraCurta(string? value)
    {
        // Null or unparseable input shows "-"; parsed values are rendered with the `PtBr` culture.
        if (!DateTime.TryParse(value, out var dt))
            return "-";
        return dt.ToString("dd/MM/yyyy HH:mm", PtBr);
    }

    private void ExtratoFiltro_Changed(object sender, RoutedEventArgs e)
    {
        // Skipped while controls are being set from code, so a bulk reset refilters once instead
        // of once per control.
        if (_configurandoFiltros) return;
        _movPage = 1;
        AplicarFiltroMovimentosPremium();
    }

    private void MovPageSize_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_configurandoFiltros) return;
        // A non-numeric or non-positive selection keeps the previous page size, but the page still
        // resets to 1.
        if (int.TryParse(ComboValue(CmbMovPageSize), out var size) && size > 0)
            _movPageSize = size;
        _movPage = 1;
        AplicarFiltroMovimentosPremium();
    }

    private void BtnLimparExtrato_Click(object sender, RoutedEventArgs e)
    {
        if (_dados == null) return;
        // The flag makes the Changed handlers of the six controls below return early, and
        // `finally` clears it even if a setter throws. The single refilter then runs after the
        // reset.
        _configurandoFiltros = true;
        try
        {
            // Dates go back to the loaded period's bounds, and every combo goes back to its first
            // item.
            DpExtratoInicio.SelectedDate = PeriodoDate(_dados.Periodo.Inicio);
            DpExtratoFim.SelectedDate = PeriodoDate(_dados.Periodo.Fim);
            CmbExtratoClasse.SelectedIndex = 0;
            CmbExtratoForma.SelectedIndex = 0;
            CmbExtratoTipo.SelectedIndex = 0;
            CmbExtratoCategoria.SelectedIndex = 0;
        }
        finally
        {
            _configurandoFiltros = false;
        }
        _movPage = 1;
        AplicarFiltroMovimentosPremium();
    }

    private void BtnMovFirst_Click(object sender, RoutedEventArgs e)
    {
        _movPage = 1;
        AplicarFiltroMovimentosPremium();
    }

    private void BtnMovPrev_Click(object sender, RoutedEventArgs e)
    {
        // Clamped so that Previous on page 1 stays on page 1.
        _movPage = Math.Max(1, _movPage - 1);
        AplicarFiltroMovimentosPremium();
    }

    private void BtnMovNext_Click(object sender, RoutedEventArgs e)
    {
        // Total pages is ceil(count / size), with a minimum of 1 so an empty result still has page
        // 1. For example, 45 items at 20 per page give 3 pages, and Next on page 3 stays on 3.
        var total = Math.Max(1, (int)Math.Ceiling(_movimentosFiltrados.Count / (double)_movPageSize));
        _movPage = Math.Min(total, _movPage + 1);
        AplicarFiltroMovimentosPremium();
    }

    private void BtnMovLast_Click(object sender, RoutedEventArgs e)
    {
        // Same formula as Next; with 0 filtered items the last page is 1.
        _movPage = Math.Max(1, (int)Math.Ceiling(_movimentosFiltrados.Count / (double)_movPageSize));
        AplicarFiltroMovimentosPremium();
    }

    private async void BtnNovaMovimentacao_Click(object sender, RoutedEventArgs e)
        => await AbrirMovimentoDialogPremium();

    /// <summary>
    /// Opens the movement dialog with no existing movement and the type preset to "ENTRADA"; the
    /// next handler presets "SAIDA".
    /// </summary>
    private async void BtnNovaEntrada_Click(object sender, RoutedEventArgs e)
        => await AbrirMovimentoDialogPremium(null, "ENTRADA");

    private async void BtnNovaDespesa_Click(object sender, RoutedEventArgs e)
        => await AbrirMovimentoDialogPremium(null, "SAIDA");

    private async void BtnNovaConta_Click(object sender, RoutedEventArgs e)
        => await AbrirContaDialog();

    private async void BtnTransferencia_Click(object sender, RoutedEventArgs e)
        => await AbrirTransferenciaDialog();

    private void BtnGerenciarContas_Click(object sender, RoutedEventArgs e)
    {
        // Only the tab key changes here; `AtualizarTabsPremium` redraws from `_tabAtual`.
        _tabAtual = "contas";
        AtualizarTabsPremium();
    }

    private void BtnTodasMovimentacoes_Click(object sender, RoutedEventArgs e)
    {
        _tabAtual = "extrato";
        // Entering the statement from the summary always starts at page 1.
        _movPage = 1;
        AtualizarTabsPremium();
    }

    private void GridMovimentos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void BtnMovimentoMenu_Click(object sender, RoutedEventArgs e)
    {
        // The clicked control's `Tag` must carry the movement and the sender must be a `Button`,
        // because the menu is anchored to it.
        if ((sender as FrameworkElement)?.Tag is not EBD_Ixvito.Models.FinanceiroMovimentoDto mov ||
            sender is not Button btn)
            return;

        // A new menu is built on every click, styled from application resources; `FindResource`
        // throws if a key is absent.
        var menu = new ContextMenu
        {
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("AppFontFamily"),
            Background = (System.Windows.Media.Brush)Application.Current.FindResource("SurfaceBrush"),
            BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("BorderBrush")
        };

        menu.Items.Add(MovementMenuItem("Ver detalhes", "M12,9A3,3 0 0,1 15,12A3,3 0 0,1 12,15A3,3 0 0,1 9,12A3,3 0 0,1 12,9M12,4.5C17,4.5 21.27,7.61 23,12C21.27,16.39 17,19.5 12,19.5C7,19.5 2.73,16.39 1,12C2.73,7.61 7,4.5 12,4.5Z", async () =>
            await AbrirDetalhesMovimentoDialog(mov)));
        // Report offerings get "Corrigir oferta", which opens their own dialog; other movements
        // open the general editor.
        menu.Items.Add(MovementMenuItem(mov.EhOfertaRelatorio ? "Corrigir oferta" : "Editar", "M20.7,7.04C21.1,6.65 21.1,6 20.7,5.63L18.37,3.29C18,2.9 17.35,2.9 16.96,3.29L15.13,5.12L18.87,8.86M3,17.25V21H6.75L17.81,9.93L14.07,6.19L3,17.25Z", async () =>
        {
            if (mov.EhOfertaRelatorio)
                await AbrirOfertaRelatorioDialog(mov);
            else
                await AbrirMovimentoDialogPremium(mov);
        }));

        // The Remove entry is offered only for manual movements, matching the refusal in
        // `ExcluirMovimentoAsync`.
        if (!mov.EhOfertaRelatorio)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(MovementMenuItem("Remover", "M9,3V4H4V6H5V19A2,2 0 0,0 7,21H17A2,2 0 0,0 19,19V6H20V4H15V3H9M7,6H17V19H7V6Z", async () =>
                await ExcluirMovimentoAsync(mov), "DangerBrush"));
        }

        // `PlacementTarget` is set before `IsOpen` so the menu opens positioned against the
        // clicked button.
        btn.ContextMenu = menu;
        menu.PlacementTarget = btn;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds a menu item whose icon is a path parsed from geometry markup and filled with
    /// `brushKey`; the Remove entry passes "DangerBrush".
    /// </summary>
    private static System.Windows.Controls.MenuItem MovementMenuItem(string text, string path, Func<Task> action, string brushKey = "TextSecondaryBrush")
    {
        var item = new System.Windows.Controls.MenuItem { Header = text };
        item.Icon = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(path),
            Width = 15,
            Height = 15,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Fill = (System.Windows.Media.Brush)Application.Current.FindResource(brushKey)
        };
        // Errors from the async action are shown in a "Tesouraria" error dialog instead of
        // escaping the event handler.
        item.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception ex) { EBD_Ixvito.Services.EbdDialog.ShowError(ex.Message, "Tesouraria"); }
        };
        return item;
    }

    private void BtnToggleValores_Click(object sender, RoutedEventArgs e)
    {
        // The whole screen redraws from `_valoresOcultos`; the details dialog reads the same flag
        // to show "R$ *****".
        _valoresOcultos = !_valoresOcultos;
        AtualizarTela();
    }

    private async void BtnEditarMovimento_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not EBD_Ixvito.Models.FinanceiroMovimentoDto mov)
            return;
        // Same routing as the menu's edit entry: report offerings open the offering dialog.
        if (mov.EhOfertaRelatorio)
        {
            await AbrirOfertaRelatorioDialog(mov);
            return;
        }
        await AbrirMovimentoDialogPremium(mov);
    }

    private async void BtnExcluirMovimento_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not EBD_Ixvito.Models.FinanceiroMovimentoDto mov)
            return;
        await ExcluirMovimentoAsync(mov);
    }

    private async Task ExcluirMovimentoAsync(EBD_Ixvito.Models.FinanceiroMovimentoDto mov)
    {
        // Report offerings are refused with an info message before any confirmation is asked.
        if (mov.EhOfertaRelatorio)
        {
            EBD_Ixvito.Services.EbdDialog.ShowInfo("Esta entrada veio da oferta enviada no relatório/chamada da classe e não pode ser excluída pela Tesouraria.", "Oferta do relatório");
            return;
        }

        if (!EBD_Ixvito.Services.EbdDialog.ConfirmDelete($"Excluir a movimentação \"{mov.Descricao}\"?", "Excluir movimentação", "Excluir"))
            return;

        try
        {
            // After the server deletes the movement, `CarregarAsync` reloads everything so lists
            // and totals reflect it. On failure only an error is shown and nothing is reloaded.
            await EBD_Ixvito.Services.ApiService.Instance.ExcluirMovimentacaoFinanceira(mov.Id);
            await CarregarAsync();
        }
        catch (Exception ex)
        {
            EBD_Ixvito.Services.EbdDialog.ShowError(ex.Message, "Tesouraria");
        }
    }

    /// <summary>
    /// Builds the details dialog in code and shows it modally. It returns a completed task so it
    /// fits the `Func&lt;Task&gt;` menu actions.
    /// </summary>
    private Task AbrirDetalhesMovimentoDialog(EBD_Ixvito.Models.FinanceiroMovimentoDto mov)
    {
        var dlg = FinanceiroFormWindow("Detalhes da Movimentacao", 620);
        var root = new StackPanel { Margin = new Thickness(22) };
        // The header uses one of two icon geometries, chosen by whether `Tipo` is "SAIDA".
        root.Children.Add(FormHeader(mov.Tipo == "SAIDA"
            ? "M11,4H13V16L18.5,10.5L19.92,11.92L12,19.84L4.08,11.92L5.5,10.5L11,16V4Z"
            : "M13,20H11V8L5.5,13.5L4.08,12.08L12,4.16L19.92,12.08L18.5,13.5L13,8V20Z",
            mov.Descricao,
            $"{mov.TipoLabel} registrada em {mov.DataHoraFormatada}."));

        var valueBorder = CardMini();
        valueBorder.Margin = new Thickness(0, 0, 0, 12);
        var valueGrid = new Grid();
        valueGrid.ColumnDefinitions.Add(new ColumnDefinition());
        valueGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        valueGrid.Children.Add(new StackPanel
        {
            Children =
            {
                Text(mov.Categoria, 13, "TextSecondaryBrush", FontWeights.SemiBold),
                Text(mov.ClasseOrigem, 12, "TextSecondaryBrush", null, new Thickness(0, 5, 0, 0))
            }
        });
        // Outflows use `DangerBrush` and everything else uses `SuccessBrush`; the amount is masked
        // when values are hidden.
        valueGrid.Children.Add(Text(_valoresOcultos ? "R$ *****" : mov.ValorComSinal, 20, mov.Tipo == "SAIDA" ? "DangerBrush" : "SuccessBrush", FontWeights.Bold));
        valueBorder.Child = valueGrid;
        // Moves the amount, the grid's second child, into the Auto column so it sits to the right
        // of the category block.
        Grid.SetColumn(((Grid)valueBorder.Child).Children[1], 1);
        root.Children.Add(valueBorder);

        var details = new Grid();
        details.ColumnDefinitions.Add(new ColumnDefinition());
        details.ColumnDefinitions.Add(new ColumnDefinition());
        // Fills a two-column grid: two rows of paired cards, then Observações on row 2 spanning
        // both columns.
        AddInfo(details, "Conta", mov.ContaNome ?? "-", 0, 0);
        AddInfo(details, "Forma de pagamento", mov.FormaPagamento, 0, 1);
        AddInfo(details, "Responsavel", mov.ResponsavelLabel, 1, 0);
        AddInfo(details, "Origem", mov.EhOfertaRelatorio ? "Relatorio/chamada" : "Lancamento manual", 1, 1);
        AddInfo(details, "Observacoes", string.IsNullOrWhiteSpace(mov.Observacoes) ? "-" : mov.Observacoes!, 2, 0, 2);
        root.Children.Add(details);

        var proofBorder = CardMini();
        proofBorder.Margin = new Thickness(0, 8, 0, 0);
        var proofGrid = new Grid();
        proofGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        proofGrid.ColumnDefinitions.Add(new ColumnDefinition());
        proofGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        proofGrid.Children.Add(IconCircle("M14,2H6A2,2 0 0,0 4,4V20A2,2 0 0,0 6,22H18A2,2 0 0,0 20,20V8L14,2M13,9V3.5L18.5,9H13M8,13H16V15H8V13M8,17H13V19H8V17Z", "#3157D5", "#E8EEFF"));
        proofGrid.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Text(mov.TemComprovante ? "Comprovante anexado" : "Sem comprovante", 13, "TextBrush", FontWeights.Bold),
                Text(mov.ComprovanteNome ?? "Nenhum arquivo foi anexado a esta movimentacao.", 11, "TextSecondaryBrush", null, new Thickness(0, 4, 0, 0))
            }
        });
        // The text block goes to column 1, and the icon keeps column 0 at 44 px.
        Grid.SetColumn(proofGrid.Children[1], 1);
        // The Open button exists only when `TemComprovante` is true.
        if (mov.TemComprovante)
        {
            var open = new Button { Content = "Abrir", Style = (Style)Application.Current.FindResource("BtnGhost"), Height = 34, Width = 92 };
            open.Click += (_, _) => AbrirComprovante(mov);
            Grid.SetColumn(open, 2);
            proofGrid.Children.Add(open);
        }
        proofBorder.Child = proofGrid;
        root.Children.Add(proofBorder);

        var close = new Button { Content = "Fechar", Style = (Style)Application.Current.FindResource("BtnPrimary"), Width = 110, Height = 38, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        // Setting `DialogResult` closes the modal window and lets `ShowDialog` return.
        close.Click += (_, _) => dlg.DialogResult = true;
        root.Children.Add(close);

        dlg.Content = DialogScroll(root);
        dlg.ShowDialog();
        return Task.CompletedTask;
    }

    private static void AddInfo(Grid grid, string label, string value, int row, int column, int columnSpan = 1)
    {
        // Rows are added on demand as Auto height, so callers can use any row index; asking for
        // row 2 on an empty grid adds three rows.
        while (grid.RowDefinitions.Count <= row)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var border = CardMini();
        // The margins form an 8 px gutter. Column 0 gets (0,0,8,8), column 1 gets (8,0,0,8), and a
        // card spanning from column 0 gets (0,0,0,8).
        border.Margin = new Thickness(column == 0 ? 0 : 8, 0, column == 0 && columnSpan == 1 ? 8 : 0, 8);
        border.Child = new StackPanel
        {
            Children =
            {
                Text(label, 11, "TextSecondaryBrush", FontWeights.SemiBold),
                Text(value, 13, "TextBrush", FontWeights.Bold, new Thickness(0, 5, 0, 0))
            }
        };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        Grid.SetColumnSpan(border, columnSpan);
        grid.Children.Add(border);
    }

    private static void AbrirComprovante(EBD_Ixvito.Models.FinanceiroMovimentoDto mov)
    {
        // The URL takes precedence over the stored path.
        var ref_ = mov.ComprovanteUrl ?? mov.ComprovantePath;
        if (string.IsNullOrWhiteSpace(ref_))
            return;

        // Only absolute URIs parse, so relative paths are silently ignored.
        if (!Uri.TryCreate(ref_, UriKind.Absolute, out var uri))
            return;

        string destino;
        // http(s) links open in the default handler. Local files open only with the listed
        // extensions, and anything else returns without action.
        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        {
            destino = uri.AbsoluteUri;
        }
        else if (uri.IsFile &&
                 System.IO.Path.GetExtension(uri.LocalPath).ToLowerInvariant() is ".pdf" or ".jpg" or ".jpeg" or ".png" or ".webp")
        {
            destino = uri.LocalPath;
        }
        else
        {
            return;
        }

        // `UseShellExecute` lets the operating system choose the browser or viewer for the target.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = destino,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Returns the path to upload: the original PDF, the original image, or a temporary JPEG. It
    /// throws `InvalidOperationException` for a missing file, a disallowed type or an oversize
    /// file.
    /// </summary>
    private static string PrepararComprovanteParaUpload(string filePath)
    {
        var fi = new System.IO.FileInfo(filePath);
        if (!fi.Exists)
            throw new InvalidOperationException("Arquivo nao encontrado.");

        var ext = fi.Extension.ToLowerInvariant();
        if (ext == ".pdf")
        {
            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes, and PDFs are checked without
            // conversion.
            if (fi.Length > 5 * 1024 * 1024)
                throw new InvalidOperationException("O comprovante deve ter no maximo 5 MB.");
            return filePath;
        }

        if (ext is not (".jpg" or ".jpeg" or ".png" or ".webp"))
            throw new InvalidOperationException("Formato invalido. Envie JPG, PNG, WEBP ou PDF.");

        try
        {
            // `OnLoad` decodes the pixels while the decoder is created; only the first frame is
            // used.
            var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                new Uri(filePath),
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            var frame = decoder.Frames[0];
            var maxSide = Math.Max(frame.PixelWidth, frame.PixelHeight);
            System.Windows.Media.Imaging.BitmapSource source = frame;
            // The longest side is capped at 1600 px, so 4000×3000 scales by 0.4 to 1600×1200.
            // Smaller images are only re-encoded.
            if (maxSide > 1600)
            {
                var scale = 1600d / maxSide;
                source = new System.Windows.Media.Imaging.TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));
            }

            // A GUID in the name gives each call its own file in the temp folder.
            var outPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"ebd_comprovante_{Guid.NewGuid():N}.jpg");
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 82 };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using (var stream = System.IO.File.Create(outPath))
                encoder.Save(stream);

            var compressed = new System.IO.FileInfo(outPath);
            // This throw sits inside the try, so the catch below handles it. The original file is
            // returned if it is itself within 5 MB, and otherwise the catch's own message is
            // thrown.
            if (compressed.Length > 5 * 1024 * 1024)
                throw new InvalidOperationException("A imagem continua acima de 5 MB mesmo apos compressao.");

            return outPath;
        }
        catch
        {
            // Any failure to decode, scale or encode falls back to the original file when it is at
            // most 5 MB.
            if (fi.Length > 5 * 1024 * 1024)
                throw new InvalidOperationException("A imagem nao pode ser comprimida e esta acima de 5 MB.");
            return filePath;
        }
    }
}
