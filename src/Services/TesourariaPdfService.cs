/*
 * Draws two treasury PDFs with SkiaSharp on 595×842-point pages: a general quarterly report and a
 * closing report. Each public entry point renders the same content twice. The first pass goes to
 * memory only to count pages. The second pass writes the file, so every footer can show "Página
 * n/total". Both passes drive a private PdfWriter that owns the current canvas, the vertical
 * cursor Y, the page counter and a table-header flag. Drawing helpers call its Ensure before
 * drawing so content breaks onto new pages. Text shown goes through San, which re-decodes
 * mis-encoded strings, and often through Trim for column widths.
 */
using System.IO;
using EBD_Ixvito.Models;
using SkiaSharp;

namespace EBD_Ixvito.Services;

public static class TesourariaPdfService
{
    /// <summary>
    /// Fixed pt-BR culture used for currency, date and month-name formatting and for the upper and
    /// lower casing of headings, so output does not depend on the machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private static readonly SKColor Navy = new(0x0B, 0x1B, 0x31);
    private static readonly SKColor Blue = new(0x31, 0x57, 0xD5);
    private static readonly SKColor Green = new(0x16, 0xA3, 0x4A);
    private static readonly SKColor Red = new(0xDC, 0x26, 0x26);
    private static readonly SKColor Amber = new(0xD6, 0x99, 0x1C);
    private static readonly SKColor Slate = new(0x47, 0x55, 0x69);
    private static readonly SKColor Muted = new(0x64, 0x74, 0x8B);
    private static readonly SKColor Border = new(0xD8, 0xE1, 0xEC);
    private static readonly SKColor Soft = new(0xF8, 0xFA, 0xFC);
    /// <summary>
    /// The icon is searched for and decoded at most once per process, on the first header drawn; a
    /// null value makes the header fall back to text.
    /// </summary>
    private static readonly Lazy<SKBitmap?> AppIcon = new(LoadLargestAppIcon);
    /// <summary>
    /// Page size in PDF points (72 per inch), which is A4.
    /// </summary>
    private const float PageW = 595, PageH = 842;
    /// <summary>
    /// The left margin is wider than the right one; every table row, rule and wrapped line is laid
    /// out between MarginLeft and PageW - MarginRight.
    /// </summary>
    private const float MarginLeft = 85, MarginTop = 85, MarginRight = 57, MarginBottom = 57;
    /// <summary>
    /// 595 - 85 - 57 = 453 points, the width used for text wrapping, justification and the two
    /// signature columns.
    /// </summary>
    private const float ContentW = PageW - MarginLeft - MarginRight;

    /// <summary>
    /// Writes the general quarterly report to the file at caminho, using only dashboard data; there
    /// is no closing record, so closing-only fields are omitted.
    /// </summary>
    public static void GerarRelatorio(
        string caminho,
        TesourariaDashboardDto dados,
        UsuarioDto usuario,
        IEnumerable<UsuarioDto>? assinantes = null)
    {
        var periodo = PeriodoExtenso(dados.Periodo.Trimestre, dados.Periodo.Ano);
        // Unlike closings, the general report number always ends in the fixed suffix GERAL, built
        // from the dashboard's year and quarter.
        var reportNumber = $"Relatório Nº FIN-{dados.Periodo.Ano}-T{dados.Periodo.Trimestre}-GERAL";
        // Per-account rows are rebuilt from the dashboard's accounts and movements, with opening
        // balances derived backwards from the current balances.
        var contas = BuildAccountRows(dados);
        var signers = NormalizeSigners(assinantes);
        // The measuring pass passes null totalPages, so footers read "Página n". The page flow
        // must not depend on that footer text, or the count would not match the file.
        int totalPages = MeasurePages(doc => RenderRelatorio(doc, dados, usuario, signers, periodo, reportNumber, contas, null));
        using var stream = new SKFileWStream(caminho);
        using var doc = SKDocument.CreatePdf(stream);
        // The second pass repeats the same layout with the measured total, so each footer reads
        // "Página n/total".
        RenderRelatorio(doc, dados, usuario, signers, periodo, reportNumber, contas, totalPages);
        doc.Close();
    }

    /// <summary>
    /// Shared body of both passes of the general report; the returned count is the number of pages
    /// the writer began.
    /// </summary>
    private static int RenderRelatorio(SKDocument doc, TesourariaDashboardDto dados, UsuarioDto usuario, List<UsuarioDto> signers, string periodo, string reportNumber, List<FinanceiroFechamentoContaDto> contas, int? totalPages)
    {
        var writer = new PdfWriter(doc, "Relatório Financeiro", periodo, reportNumber, totalPages);
        DrawOpening(writer, dados, usuario, "RELATÓRIO FINANCEIRO DA TESOURARIA", periodo, null, contas);
        DrawMovements(writer, dados.Movimentacoes, "Extrato de movimentações do período");
        DrawSignatures(writer, signers, "Relatório financeiro");
        writer.Finish();
        return writer.PageCount;
    }

    /// <summary>
    /// Writes the closing report. Totals come from the stored closing record, while the movement
    /// statement still comes from the dashboard.
    /// </summary>
    public static void GerarFechamento(
        string caminho,
        FinanceiroFechamentoDto fechamento,
        TesourariaDashboardDto dados,
        UsuarioDto usuario,
        IEnumerable<UsuarioDto>? assinantes = null)
    {
        var periodo = PeriodoExtenso(fechamento.Trimestre, fechamento.Ano);
        var reportNumber = ReportNumber(fechamento);
        // Stored per-account closing rows win; only when the closing has none are rows rebuilt
        // from dashboard data.
        var contas = fechamento.Contas.Count > 0 ? fechamento.Contas : BuildAccountRows(dados);
        var signers = NormalizeSigners(assinantes);
        int totalPages = MeasurePages(doc => RenderFechamento(doc, fechamento, dados, usuario, signers, periodo, reportNumber, contas, null));
        using var stream = new SKFileWStream(caminho);
        using var doc = SKDocument.CreatePdf(stream);
        RenderFechamento(doc, fechamento, dados, usuario, signers, periodo, reportNumber, contas, totalPages);
        doc.Close();
    }

    /// <summary>
    /// Same section order as RenderRelatorio, but passes the closing record so header values,
    /// identification rows and notes come from it.
    /// </summary>
    private static int RenderFechamento(SKDocument doc, FinanceiroFechamentoDto fechamento, TesourariaDashboardDto dados, UsuarioDto usuario, List<UsuarioDto> signers, string periodo, string reportNumber, List<FinanceiroFechamentoContaDto> contas, int? totalPages)
    {
        var writer = new PdfWriter(doc, "Fechamento Financeiro", periodo, reportNumber, totalPages);
        DrawOpening(writer, dados, usuario, "RELATÓRIO DE FECHAMENTO FINANCEIRO", periodo, fechamento, contas);
        DrawMovements(writer, dados.Movimentacoes, "Extrato usado no fechamento");
        DrawSignatures(writer, signers, "Fechamento financeiro");
        writer.Finish();
        return writer.PageCount;
    }

    /// <summary>
    /// Renders into an in-memory stream that is discarded, keeping only the page count. The result
    /// is at least 1, so a footer never shows a total of 0.
    /// </summary>
    private static int MeasurePages(Func<SKDocument, int> render)
    {
        using var stream = new SKDynamicMemoryWStream();
        using var doc = SKDocument.CreatePdf(stream);
        var pages = render(doc);
        doc.Close();
        return Math.Max(1, pages);
    }

    /// <summary>
    /// Draws the first page: header card, then sections 1 to 5. When fechamento is null, every
    /// figure falls back to the dashboard summary.
    /// </summary>
    private static void DrawOpening(
        PdfWriter writer,
        TesourariaDashboardDto dados,
        UsuarioDto usuario,
        string title,
        string periodo,
        FinanceiroFechamentoDto? fechamento,
        List<FinanceiroFechamentoContaDto> contas)
    {
        // The only explicit page start; every later page is opened by Ensure when content no
        // longer fits.
        writer.NewPage();
        // Each closing figure overrides its dashboard counterpart; for example, SaldoInicial
        // replaces Resumo.SaldoAnterior when a closing is given.
        var saldoInicial = fechamento?.SaldoInicial ?? dados.Resumo.SaldoAnterior;
        var entradas = fechamento?.TotalEntradas ?? dados.Resumo.TotalEntradas;
        var saidas = fechamento?.TotalSaidas ?? dados.Resumo.TotalSaidas;
        // Without a closing, transfer totals are summed from the account rows, because the
        // dashboard summary has no transfer fields.
        var transferenciasEntrada = fechamento?.TotalTransferenciasEntrada ?? contas.Sum(c => c.TransferenciasEntrada);
        var transferenciasSaida = fechamento?.TotalTransferenciasSaida ?? contas.Sum(c => c.TransferenciasSaida);
        var saldoFinal = fechamento?.SaldoFinal ?? dados.Resumo.SaldoAtual;
        // Operational result leaves transfers out. For example, 500 in and 320 out gives 180,
        // whatever moved between accounts.
        var resultado = entradas - saidas;
        // Computed once so the header card and the identification row show the same timestamp.
        var emitidoEm = EmissionDate(fechamento);

        DrawInstitutionalHeader(writer, usuario, title, periodo, fechamento, emitidoEm, saldoInicial, entradas, saidas, saldoFinal);

        // keepWithNext of 90 moves the heading to a new page unless a few label rows fit under it.
        writer.Section("1. Identificação", 90, 0);
        writer.LabelValue("Instituição", usuario?.IgrejaNome ?? "EBD Ixvito");
        writer.LabelValue("Período", periodo);
        // The closing's quarter and year take precedence over the dashboard period, matching the
        // text built by PeriodoExtenso in the callers.
        writer.LabelValue("Intervalo", PeriodoIntervalo(fechamento?.Trimestre ?? dados.Periodo.Trimestre, fechamento?.Ano ?? dados.Periodo.Ano));
        writer.LabelValue("Data de emissão", emitidoEm.ToString("dd/MM/yyyy HH:mm", PtBr));
        writer.LabelValue("Responsável pela emissão", usuario?.Nome ?? "-");
        // These three rows exist only for closings; the general report shows five identification
        // rows instead of eight.
        if (fechamento != null)
        {
            writer.LabelValue("Fechado por", fechamento.UsuarioNome ?? "-");
            writer.LabelValue("Data do fechamento", FormatDateTime(fechamento.FechadoEm));
            writer.LabelValue("Número do relatório", ReportNumber(fechamento));
        }

        writer.Section("2. Critério contábil adotado", 45, 22);
        const string criterio = "Este demonstrativo considera o saldo inicial de cada conta na data de abertura do período, acrescido das entradas operacionais, deduzido das saídas operacionais e ajustado pelas transferências entre contas. Transferências internas alteram os saldos individuais das contas, mas não compõem receita ou despesa do período.";
        writer.Justified(criterio);

        writer.Section("3. Resumo do período", 95, 22);
        DrawSummaryTable(writer, new[]
        {
            ("Saldo inicial do período", Money(saldoInicial), Slate),
            ("Receitas / entradas operacionais", Money(entradas), Green),
            ("Despesas / saídas operacionais", Money(saidas), Red),
            ("Resultado operacional", Money(resultado), resultado < 0 ? Red : Blue),
            ("Transferências recebidas", Money(transferenciasEntrada), Slate),
            ("Transferências enviadas", Money(transferenciasSaida), Slate),
            ("Saldo final consolidado", Money(saldoFinal), Blue)
        });

        // Reserves room for the heading plus either the column header or the empty-table message,
        // so section 4 does not start alone at a page bottom.
        writer.Ensure(45 + (contas.Count > 0 ? 30 : 18));
        writer.Section("4. Demonstrativo por conta", contas.Count > 0 ? 58 : 34, 22);
        DrawAccountsTable(writer, contas);

        writer.Section("5. Observações", 42, 22f);
        // A null closing or blank notes both produce the fixed sentence, so section 5 is never
        // empty.
        var observacoes = string.IsNullOrWhiteSpace(fechamento?.Observacoes)
            ? "Não há observações adicionais registradas para este demonstrativo."
            : fechamento!.Observacoes!;
        writer.Justified(observacoes);
    }

    /// <summary>
    /// Draws label/value rows with a rounded border around them; the value is right-aligned in the
    /// row's own colour.
    /// </summary>
    private static void DrawSummaryTable(PdfWriter writer, IEnumerable<(string Label, string Value, SKColor Color)> rows)
    {
        // Reserves the whole table up front (34 + 7 × 22 = 188 points for seven rows), so the
        // table never splits and the border drawn afterwards stays on one page.
        writer.Ensure(34 + rows.Count() * 22);
        var startY = writer.Y;
        foreach (var row in rows)
        {
            // The separator sits 16 points below each row's text baseline; rows are 22 points
            // apart.
            writer.Canvas.DrawLine(MarginLeft, writer.Y + 16, PageW - MarginRight, writer.Y + 16, writer.Paints.Line);
            writer.Canvas.DrawText(row.Label, MarginLeft + 8, writer.Y + 10, SKTextAlign.Left, writer.Fonts.Body10, writer.Paints.Slate);
            writer.Canvas.DrawText(row.Value, PageW - MarginRight - 8, writer.Y + 10, SKTextAlign.Right, writer.Fonts.Bold10, Paint(row.Color));
            writer.Y += 22;
        }
        // The border is drawn after the rows because its bottom edge depends on where Y ended.
        writer.Canvas.DrawRoundRect(new SKRect(MarginLeft, startY - 8, PageW - MarginRight, writer.Y - 4), 8, 8, writer.Paints.TableBorder);
    }

    /// <summary>
    /// Draws the card at the top of the first page: icon, church name, title, period, report badge,
    /// emission data and four metric boxes. Then it moves Y past the card.
    /// </summary>
    private static void DrawInstitutionalHeader(
        PdfWriter writer,
        UsuarioDto usuario,
        string title,
        string periodo,
        FinanceiroFechamentoDto? fechamento,
        DateTime emitidoEm,
        decimal saldoInicial,
        decimal entradas,
        decimal saidas,
        decimal saldoFinal)
    {
        // 216 points covers the 200-point card plus the space below it, so the card never
        // straddles a page break.
        writer.Ensure(216);
        // The card runs from x 48 to 547, 37 points beyond the left margin on both sides, and 200
        // points tall from Y - 8.
        var card = new SKRect(MarginLeft - 37, writer.Y - 8, PageW - MarginLeft + 37, writer.Y + 192);
        using (var background = new SKPaint { IsAntialias = true, Color = new SKColor(0xFB, 0xFC, 0xFE) })
            writer.Canvas.DrawRoundRect(card, 16, 16, background);
        using (var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = Border })
            writer.Canvas.DrawRoundRect(card, 16, 16, border);
        // Narrow amber accent strip along the card's left edge, inset 16 points at top and bottom.
        using (var band = new SKPaint { IsAntialias = true, Color = Amber })
            writer.Canvas.DrawRoundRect(new SKRect(card.Left, card.Top + 16, card.Left + 4, card.Bottom - 16), 2, 2, band);

        var iconX = card.Left + 42;
        var iconY = card.Top + 42;
        writer.Canvas.DrawCircle(iconX, iconY, 22, Paint(Amber));
        // Touching Value triggers the one-time icon search; without an icon, the letters EBD are
        // drawn inside the amber circle.
        var icon = AppIcon.Value;
        if (icon != null)
        {
            var size = 30f;
            writer.Canvas.DrawBitmap(icon, new SKRect(iconX - size / 2, iconY - size / 2, iconX + size / 2, iconY + size / 2));
        }
        else
        {
            writer.Canvas.DrawText("EBD", iconX, iconY + 5, SKTextAlign.Center, writer.Fonts.Bold10, writer.Paints.White);
        }

        // The text column starts 80 points into the card, to the right of the 22-point-radius icon
        // circle centred 42 points in.
        var x = card.Left + 80;
        writer.Canvas.DrawText(San(usuario?.IgrejaNome ?? "Igreja").ToUpper(PtBr), x, card.Top + 28, SKTextAlign.Left, writer.Fonts.Bold9, writer.Paints.Slate);
        writer.Canvas.DrawText(title, x, card.Top + 52, SKTextAlign.Left, writer.Fonts.Title, writer.Paints.Dark);
        using (var rule = new SKPaint { IsAntialias = true, StrokeWidth = 2, Color = Amber })
            writer.Canvas.DrawLine(x, card.Top + 62, x + 150, card.Top + 62, rule);
        writer.Canvas.DrawText(periodo, x, card.Top + 86, SKTextAlign.Left, writer.Fonts.Bold11, writer.Paints.Blue);
        writer.Canvas.DrawText("Tesouraria da Escola Biblica Dominical", x, card.Top + 104, SKTextAlign.Left, writer.Fonts.Body9, writer.Paints.Muted);

        var rightX = card.Right - 16;
        // The badge is sized to its measured text plus 22 points of padding and is right-aligned
        // to the card's inner edge.
        if (!string.IsNullOrWhiteSpace(writer.ReportNumber))
        {
            // Trim keeps the badge within about 30 characters so it cannot run into the title on
            // the left.
            var badgeText = Trim(writer.ReportNumber, 30);
            var badgeWidth = writer.Fonts.Bold8.MeasureText(badgeText) + 22;
            var badge = new SKRect(rightX - badgeWidth, card.Top + 14, rightX, card.Top + 33);
            using (var badgeBackground = new SKPaint { IsAntialias = true, Color = new SKColor(0xFB, 0xF4, 0xE0) })
                writer.Canvas.DrawRoundRect(badge, 6, 6, badgeBackground);
            using (var badgeBorder = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = new SKColor(0xC9, 0x9A, 0x2E) })
                writer.Canvas.DrawRoundRect(badge, 6, 6, badgeBorder);
            writer.Canvas.DrawText(badgeText, badge.MidX, badge.MidY + 3, SKTextAlign.Center, writer.Fonts.Bold8, Paint(new SKColor(0x8A, 0x66, 0x12)));
        }
        // Formatted with the current culture, unlike the identification row, which formats with
        // pt-BR.
        writer.Canvas.DrawText($"Emitido em {emitidoEm:dd/MM/yyyy HH:mm}", rightX, card.Top + 90, SKTextAlign.Right, writer.Fonts.Body8, writer.Paints.Muted);
        writer.Canvas.DrawText("Responsável: " + Trim(usuario?.Nome, 22), rightX, card.Top + 106, SKTextAlign.Right, writer.Fonts.Body8, writer.Paints.Muted);

        var metricsY = card.Top + 128;
        using (var divider = new SKPaint { IsAntialias = true, StrokeWidth = 1, Color = Border })
            writer.Canvas.DrawLine(card.Left + 16, metricsY - 12, card.Right - 16, metricsY - 12, divider);
        // With the 499-point card, each box is (499 - 60) / 4 = 109.75 points wide. The offsets
        // 16, 22, 28 and 34 leave 6-point gaps between boxes.
        var metricWidth = (card.Width - 60) / 4;
        DrawHeaderMetric(writer, card.Left + 16, metricsY, metricWidth, "SALDO INICIAL", Money(saldoInicial), Slate);
        DrawHeaderMetric(writer, card.Left + 22 + metricWidth, metricsY, metricWidth, "RECEITAS", "+" + Money(entradas), Green);
        DrawHeaderMetric(writer, card.Left + 28 + metricWidth * 2, metricsY, metricWidth, "DESPESAS", "-" + Money(saidas), Red);
        DrawHeaderMetric(writer, card.Left + 34 + metricWidth * 3, metricsY, metricWidth, "SALDO FINAL", Money(saldoFinal), Blue);
        // Moves the cursor below the card (200 points tall plus margin) so section 1 starts under
        // it.
        writer.Y += 218;
    }

    /// <summary>
    /// Draws one 44-point-tall box at (x, y) with a coloured side bar and value text in that
    /// colour. The caller's Y is not changed.
    /// </summary>
    private static void DrawHeaderMetric(PdfWriter writer, float x, float y, float w, string label, string value, SKColor color)
    {
        var rect = new SKRect(x, y, x + w, y + 44);
        using (var background = new SKPaint { IsAntialias = true, Color = new SKColor(0xF4, 0xF7, 0xFB) })
            writer.Canvas.DrawRoundRect(rect, 8, 8, background);
        using (var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = Border })
            writer.Canvas.DrawRoundRect(rect, 8, 8, border);
        writer.Canvas.DrawRoundRect(new SKRect(rect.Left, rect.Top + 6, rect.Left + 4, rect.Bottom - 6), 2, 2, Paint(color));
        writer.Canvas.DrawText(label, x + 13, y + 17, SKTextAlign.Left, writer.Fonts.Body7, writer.Paints.Muted);
        writer.Canvas.DrawText(value, x + 13, y + 34, SKTextAlign.Left, writer.Fonts.Bold10, Paint(color));
    }

    /// <summary>
    /// Draws one 30-point row per account. After a page break, it repeats the column header on the
    /// new page.
    /// </summary>
    private static void DrawAccountsTable(
        PdfWriter writer,
        List<FinanceiroFechamentoContaDto> contas)
    {
        // An empty list prints a sentence instead of the column header.
        if (contas.Count == 0)
        {
            writer.Justified("Nenhuma conta financeira foi encontrada para este período.");
            return;
        }

        DrawAccountsHeader(writer);
        foreach (var conta in contas)
        {
            // Each row needs 36 points. If Ensure opens a page, NewPage sets NeedTableHeader, so
            // the header is redrawn before the row.
            writer.Ensure(36);
            if (writer.NeedTableHeader)
                DrawAccountsHeader(writer);
            var y = writer.Y;
            writer.Canvas.DrawLine(MarginLeft, y + 28, PageW - MarginRight, y + 28, writer.Paints.Line);
            // Column x positions (235, 309, 383, 457 and the right margin) must match
            // DrawAccountsHeader, since both use right-aligned text at the same coordinates.
            writer.Canvas.DrawText(Trim(conta.ContaNome, 20), MarginLeft + 4, y + 10, SKTextAlign.Left, writer.Fonts.Bold8, writer.Paints.Dark);
            writer.Canvas.DrawText(Trim(conta.Tipo, 12), MarginLeft + 4, y + 23, SKTextAlign.Left, writer.Fonts.Body7, writer.Paints.Muted);
            writer.Canvas.DrawText(Money(conta.SaldoInicial), 235, y + 16, SKTextAlign.Right, writer.Fonts.Body8, writer.Paints.Slate);
            writer.Canvas.DrawText(Money(conta.TotalEntradas), 309, y + 16, SKTextAlign.Right, writer.Fonts.Body8, Paint(Green));
            writer.Canvas.DrawText(Money(conta.TotalSaidas), 383, y + 16, SKTextAlign.Right, writer.Fonts.Body8, Paint(Red));
            // The transfer column shows the net value. For example, 50 received and 20 sent shows
            // 30.
            writer.Canvas.DrawText(Money(conta.TransferenciasEntrada - conta.TransferenciasSaida), 457, y + 16, SKTextAlign.Right, writer.Fonts.Body8, writer.Paints.Slate);
            // A negative final balance turns red; zero or positive stays blue.
            writer.Canvas.DrawText(Money(conta.SaldoFinal), PageW - MarginRight - 4, y + 16, SKTextAlign.Right, writer.Fonts.Bold8, Paint(conta.SaldoFinal < 0 ? Red : Blue));
            writer.Y += 30;
        }
    }

    /// <summary>
    /// Draws the shaded column-header band and clears NeedTableHeader, so rows on the same page do
    /// not repeat it.
    /// </summary>
    private static void DrawAccountsHeader(PdfWriter writer)
    {
        writer.Ensure(28);
        var y = writer.Y;
        writer.Canvas.DrawRoundRect(new SKRect(MarginLeft, y - 2, PageW - MarginRight, y + 20), 5, 5, writer.Paints.Header);
        writer.Canvas.DrawText("Conta", MarginLeft + 4, y + 13, SKTextAlign.Left, writer.Fonts.Bold7, writer.Paints.Slate);
        writer.Canvas.DrawText("Inicial", 235, y + 13, SKTextAlign.Right, writer.Fonts.Bold7, writer.Paints.Slate);
        writer.Canvas.DrawText("Entradas", 309, y + 13, SKTextAlign.Right, writer.Fonts.Bold7, writer.Paints.Slate);
        writer.Canvas.DrawText("Saídas", 383, y + 13, SKTextAlign.Right, writer.Fonts.Bold7, writer.Paints.Slate);
        writer.Canvas.DrawText("Transf.", 457, y + 13, SKTextAlign.Right, writer.Fonts.Bold7, writer.Paints.Slate);
        writer.Canvas.DrawText("Final", PageW - MarginRight - 4, y + 13, SKTextAlign.Right, writer.Fonts.Bold7, writer.Paints.Slate);
        writer.Y += 25;
        writer.NeedTableHeader = false;
    }

    /// <summary>
    /// Draws section 6: intro text, column header and one 33-point row per movement, in date order.
    /// </summary>
    private static void DrawMovements(PdfWriter writer, IEnumerable<FinanceiroMovimentoDto> movimentos, string title)
    {
        writer.Section("6. " + title, 132f, 22f);
        writer.Justified("O quadro abaixo apresenta as movimentações registradas no período. Lançamentos de transferência são demonstrados no extrato para rastreabilidade, sem compor o resultado operacional.");
        writer.Y += 8f;
        // The header is drawn before the empty check, so an empty statement still shows the column
        // band above the message.
        DrawMovementsHeader(writer);
        // Dates that do not parse sort as DateTime.MinValue, so they come first. Movements with
        // equal dates are ordered by description.
        var rows = movimentos.OrderBy(m => DateTime.TryParse(m.DataMovimento, out var data) ? data : DateTime.MinValue).ThenBy(m => m.Descricao).ToList();
        if (rows.Count == 0)
        {
            writer.Justified("Nenhuma movimentação financeira registrada no período.");
            return;
        }

        foreach (var mov in rows)
        {
            // If Ensure breaks the page, the movement header is redrawn before the row, as in the
            // accounts table.
            writer.Ensure(38);
            if (writer.NeedTableHeader)
                DrawMovementsHeader(writer);
            var y = writer.Y;
            // SAIDA rows are red and every other type green; transfers of either type are
            // recoloured slate, matching their exclusion from the result.
            var color = mov.Tipo == "SAIDA" ? Red : Green;
            if (IsTransfer(mov))
                color = Slate;
            writer.Canvas.DrawLine(MarginLeft, y + 31, PageW - MarginRight, y + 31, writer.Paints.Line);
            writer.Canvas.DrawText(mov.DataFormatada, MarginLeft + 4, y + 11, SKTextAlign.Left, writer.Fonts.Body7, writer.Paints.Dark);
            writer.Canvas.DrawText(Trim(mov.TipoLabel, 10), 149, y + 11, SKTextAlign.Left, writer.Fonts.Bold7, Paint(color));
            writer.Canvas.DrawText(Trim(mov.Descricao, 34), 203, y + 8, SKTextAlign.Left, writer.Fonts.Bold7, writer.Paints.Dark);
            // Category and origin class are joined with " - " and cut to 42 characters; null parts
            // become empty text in the concatenation.
            writer.Canvas.DrawText(Trim(mov.Categoria + " - " + mov.ClasseOrigem, 42), 203, y + 21, SKTextAlign.Left, writer.Fonts.Body7, writer.Paints.Muted);
            writer.Canvas.DrawText(Trim(mov.ContaNome, 18), 418, y + 11, SKTextAlign.Left, writer.Fonts.Body7, writer.Paints.Slate);
            writer.Canvas.DrawText(mov.ValorComSinal, PageW - MarginRight - 4, y + 9, SKTextAlign.Right, writer.Fonts.Bold7, Paint(color));
            writer.Canvas.DrawText(Trim(mov.FormaPagamento, 18), PageW - MarginRight - 4, y + 23, SKTextAlign.Right, writer.Fonts.Body7, writer.Paints.Muted);
            writer.Y += 33;
        }
    }

    /// <summary>
    /// Column positions must stay in step with the row drawing in DrawMovements (149, 203, 418 and
    /// the right margin).
    /// </summary>
    private static void DrawMovementsHeader(PdfWriter writer)
    {
        writer.Ensure(28);
        var y = writer.Y;
        writer.Canvas.DrawRoundRect(new SKRect(MarginLeft, y - 2, PageW - MarginRight, y + 20), 5, 5, writer.Paints.Header);
        writer.Canvas.DrawText("Data", MarginLeft + 4, y + 13, SKTextAlign.Left, writer.Fonts.Bold7, writer.Paints.Slate);
        writer.Canvas.DrawText("Tipo", 149, y + 13, SKTextAlign.Left, writer.Fonts.Bold7, writer.Paints.Slate);
        writer.Canvas.DrawText("Descrição / categoria", 203, y + 13, SKTextAlign.Left, writer.Fonts.Bold7, writer.Paints.Slate);
        writer.Canvas.DrawText("Conta", 418, y + 13, SKTextAlign.Left, writer.Fonts.Bold7, writer.Paints.Slate);
        writer.Canvas.DrawText("Valor / forma", PageW - MarginRight - 4, y + 13, SKTextAlign.Right, writer.Fonts.Bold7, writer.Paints.Slate);
        writer.Y += 25;
        writer.NeedTableHeader = false;
    }

    /// <summary>
    /// Draws section 7: declaration text, the responsible treasurer next to the superintendent, a
    /// date line, then further signers two per row.
    /// </summary>
    private static void DrawSignatures(PdfWriter writer, List<UsuarioDto> signers, string tipo)
    {
        // Reserves 210 points so the declaration and the first signature row stay together on one
        // page.
        writer.Ensure(210);
        writer.Section("7. Declaração e assinaturas", 150, 22);
        writer.Justified($"Declaramos, para fins de controle interno, que o presente {tipo.ToLower(PtBr)} foi gerado a partir dos registros disponíveis no sistema EBD Ixvito e deverá ser conferido com os comprovantes físicos e digitais arquivados pela tesouraria.");
        writer.Y += 30;

        // The first normalized signer fills the responsible-treasurer slot. The superintendent
        // slot has no name, so it prints only its role under the line.
        var first = signers.FirstOrDefault();
        DrawSignatureRow(writer, (first?.Nome, "Tesoureiro(a) Responsável", first?.Email), (null, "Superintendente da EBD", null));
        writer.Y += 6;
        writer.Canvas.DrawText("Data: ____/____/____", PageW / 2, writer.Y, SKTextAlign.Center, writer.Fonts.Body10, writer.Paints.Slate);
        writer.Y += 16;

        // Signers after the first are laid out in pairs. With an odd count, the last row has no
        // right column and no right line.
        var remaining = signers.Skip(1).ToList();
        for (int i = 0; i < remaining.Count; i += 2)
        {
            writer.Y += 18;
            var left = (remaining[i].Nome, "Tesoureiro(a)", remaining[i].Email);
            (string? Nome, string Cargo, string? Email)? right = i + 1 < remaining.Count
                ? (remaining[i + 1].Nome, "Tesoureiro(a)", remaining[i + 1].Email)
                : null;
            DrawSignatureRow(writer, left, right);
        }
    }

    private static void DrawSignatureRow(
        PdfWriter writer,
        (string? Nome, string Cargo, string? Email)? left,
        (string? Nome, string Cargo, string? Email)? right)
    {
        writer.Ensure(86);
        var lineY = writer.Y + 8;
        var columnWidth = ContentW / 2f;
        var leftX = MarginLeft + columnWidth / 2f;
        var rightX = MarginLeft + columnWidth + columnWidth / 2f;
        var lineHalf = (columnWidth - 48) / 2f;

        if (left != null)
            writer.Canvas.DrawLine(leftX - lineHalf, lineY, leftX + lineHalf, lineY, writer.Paints.LineStrong);
        if (right != null)
            writer.Canvas.DrawLine(rightX - lineHalf, lineY, rightX + lineHalf, lineY, writer.Paints.LineStrong);

        var captionTop = lineY + 18f;
        var leftHeight = left != null ? DrawSignatureCaption(writer, leftX, captionTop, left.Value.Nome, left.Value.Cargo, left.Value.Email) : 0;
        var rightHeight = right != null ? DrawSignatureCaption(writer, rightX, captionTop, right.Value.Nome, right.Value.Cargo, right.Value.Email) : 0;
        // Y advances by the taller caption, so a column with a name, role and e-mail sets the row
        // height.
        writer.Y = captionTop + Math.Max(leftHeight, rightHeight) + 6;
    }

    /// <summary>
    /// Returns the caption height. The height is 15 with only a role, 28 with name and role, and 40
    /// with name, role and e-mail.
    /// </summary>
    private static float DrawSignatureCaption(PdfWriter writer, float centerX, float topY, string? name, string role, string? email)
    {
        var y = topY;
        writer.Canvas.DrawText(San(string.IsNullOrWhiteSpace(name) ? role : name!), centerX, y, SKTextAlign.Center, writer.Fonts.Bold10, writer.Paints.Dark);
        y += 15;
        if (!string.IsNullOrWhiteSpace(name))
        {
            writer.Canvas.DrawText(San(role), centerX, y, SKTextAlign.Center, writer.Fonts.Body9, writer.Paints.Muted);
            y += 13;
        }
        if (!string.IsNullOrWhiteSpace(email))
        {
            writer.Canvas.DrawText(San(email!), centerX, y, SKTextAlign.Center, writer.Fonts.Body8, writer.Paints.Muted);
            y += 12;
        }
        return y - topY;
    }

    /// <summary>
    /// Builds per-account rows from dashboard data, splitting each account's movements into
    /// operational and transfer, entries and exits.
    /// </summary>
    private static List<FinanceiroFechamentoContaDto> BuildAccountRows(TesourariaDashboardDto dados)
    {
        // Materialized once because every account filters the full movement list again.
        var movimentos = dados.Movimentacoes.ToList();
        return dados.Contas
            .Select(conta =>
            {
                var contaMovimentos = movimentos.Where(m => m.ContaId == conta.Id).ToList();
                var entradas = contaMovimentos.Where(m => m.Tipo == "ENTRADA" && !IsTransfer(m)).Sum(m => m.Valor);
                var saidas = contaMovimentos.Where(m => m.Tipo == "SAIDA" && !IsTransfer(m)).Sum(m => m.Valor);
                var transfEntrada = contaMovimentos.Where(m => m.Tipo == "ENTRADA" && IsTransfer(m)).Sum(m => m.Valor);
                var transfSaida = contaMovimentos.Where(m => m.Tipo == "SAIDA" && IsTransfer(m)).Sum(m => m.Valor);
                // The shown balance is taken as the period's final balance; the opening balance is
                // then derived by undoing the period's movements.
                var saldoFinal = conta.SaldoExibicao;
                // For example, a final balance of 1000, entries 300, exits 100, transfers in 50
                // and transfers out 20 give 1000 - 300 + 100 - 50 + 20 = 770 as the opening
                // balance.
                return new FinanceiroFechamentoContaDto
                {
                    ContaId = conta.Id,
                    ContaNome = conta.Nome,
                    Tipo = conta.Tipo,
                    TotalEntradas = entradas,
                    TotalSaidas = saidas,
                    TransferenciasEntrada = transfEntrada,
                    TransferenciasSaida = transfSaida,
                    SaldoFinal = saldoFinal,
                    SaldoInicial = saldoFinal - entradas + saidas - transfEntrada + transfSaida
                };
            })
            .ToList();
    }

    /// <summary>
    /// Drops signers with blank names and keeps one per Id, the first in input order; a null
    /// argument yields an empty list.
    /// </summary>
    private static List<UsuarioDto> NormalizeSigners(IEnumerable<UsuarioDto>? assinantes)
        => (assinantes ?? Enumerable.Empty<UsuarioDto>())
            .Where(u => !string.IsNullOrWhiteSpace(u.Nome))
            .GroupBy(u => u.Id)
            .Select(g => g.First())
            .ToList();

    /// <summary>
    /// A movement counts as a transfer if any of its origin type, category or payment method equals
    /// the transfer marker, ignoring case.
    /// </summary>
    private static bool IsTransfer(FinanceiroMovimentoDto mov)
        => string.Equals(mov.OrigemTipo, "TRANSFERENCIA", StringComparison.OrdinalIgnoreCase)
           || string.Equals(mov.Categoria, "Transferencia", StringComparison.OrdinalIgnoreCase)
           || string.Equals(mov.FormaPagamento, "Transferencia", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Quarters 1 to 4 get an ordinal label; any other number falls through to a plain "Trimestre n
    /// de ano" form.
    /// </summary>
    private static string PeriodoExtenso(int trimestre, int ano)
        => trimestre switch
        {
            1 => $"1º Trimestre de {ano}",
            2 => $"2º Trimestre de {ano}",
            3 => $"3º Trimestre de {ano}",
            4 => $"4º Trimestre de {ano}",
            _ => $"Trimestre {trimestre} de {ano}"
        };

    /// <summary>
    /// The quarter is clamped to 1..4 before the date math. Quarter 3 gives start month 7, July 1,
    /// and end September 30, printed as pt-BR month names with the year.
    /// </summary>
    private static string PeriodoIntervalo(int trimestre, int ano)
    {
        var mesInicial = (Math.Max(1, Math.Min(4, trimestre)) - 1) * 3 + 1;
        var inicio = new DateTime(ano, mesInicial, 1);
        var fim = inicio.AddMonths(3).AddDays(-1);
        return $"{inicio.ToString("MMMM/yyyy", PtBr)} a {fim.ToString("MMMM/yyyy", PtBr)}";
    }

    /// <summary>
    /// Suffix: the closing Id without hyphens, first six characters, upper-cased. For example,
    /// "ab12-cd34-…" becomes AB12CD. A blank Id gives 000001.
    /// </summary>
    private static string ReportNumber(FinanceiroFechamentoDto fechamento)
    {
        var sufixo = string.IsNullOrWhiteSpace(fechamento.Id)
            ? "000001"
            : fechamento.Id.Replace("-", "").Substring(0, Math.Min(6, fechamento.Id.Replace("-", "").Length)).ToUpperInvariant();
        return $"Relatório Nº FIN-{fechamento.Ano}-T{fechamento.Trimestre}-{sufixo}";
    }

    /// <summary>
    /// Normally the current local time. Only when the parsed closing time is not earlier than now
    /// does it return the closing time plus one minute.
    /// </summary>
    private static DateTime EmissionDate(FinanceiroFechamentoDto? fechamento)
    {
        var local = DateTime.Now;
        if (fechamento == null || !DateTime.TryParse(fechamento.FechadoEm, out var fechado) || local > fechado)
            return local;
        return fechado.AddMinutes(1);
    }

    /// <summary>
    /// Currency formatting in pt-BR, as in R$ 1.234,50.
    /// </summary>
    private static string Money(decimal value)
        => value.ToString("C", PtBr);

    /// <summary>
    /// Repairs the text with San, then cuts it. Anything longer than max keeps max - 1 characters
    /// plus "...", so the result can be two characters longer than max.
    /// </summary>
    private static string Trim(string? value, int max)
    {
        var s = San(value);
        return s.Length <= max ? s : s[..Math.Max(0, max - 1)] + "...";
    }

    /// <summary>
    /// Tries to repair text whose UTF-8 bytes were read as single-byte characters. It returns the
    /// repaired string only when the repair looks cleaner, and the input otherwise.
    /// </summary>
    private static string San(string? s)
    {
        if (string.IsNullOrEmpty(s)) return s ?? "";
        // Fast path: strings without any of the marker sequences are returned unchanged without
        // allocation.
        if (s.IndexOf('Ã') < 0 && s.IndexOf('Â') < 0 && s.IndexOf("â€", StringComparison.Ordinal) < 0)
            return s;
        try
        {
            // Each char becomes exactly one byte, so the byte array matches the input length;
            // chars with no mapping become '?'.
            var cp1252 = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
                cp1252[i] = ToCp1252(s[i]);
            // Decodes the bytes as UTF-8, which turns multi-character sequences back into single
            // characters when they were valid UTF-8.
            var fixedUtf8 = System.Text.Encoding.UTF8.GetString(cp1252);
            // The repair is rejected if decoding produced the Unicode replacement character, or if
            // it added '?' characters beyond those already in the input.
            if (!fixedUtf8.Contains('�'))
            {
                var originalMarks = s.Count(ch => ch == '?');
                var fixedMarks = fixedUtf8.Count(ch => ch == '?');
                if (fixedMarks <= originalMarks) return fixedUtf8;
            }
        }
        catch { /* mantém o original */ }
        // Reached when the input contains a marker but the repair was rejected or threw; the input
        // is returned as is.
        return s;
    }

    /// <summary>
    /// Maps a char back to one byte: chars up to 0xFF keep their code, the listed chars get their
    /// table byte, and anything else becomes '?'.
    /// </summary>
    private static byte ToCp1252(char c)
    {
        if (c <= 0xFF) return (byte)c;
        return c switch
        {
            '€' => 0x80, '‚' => 0x82, 'ƒ' => 0x83, '„' => 0x84, '…' => 0x85, '†' => 0x86, '‡' => 0x87,
            'ˆ' => 0x88, '‰' => 0x89, 'Š' => 0x8A, '‹' => 0x8B, 'Œ' => 0x8C, 'Ž' => 0x8E,
            '‘' => 0x91, '’' => 0x92, '“' => 0x93, '”' => 0x94, '•' => 0x95, '–' => 0x96, '—' => 0x97,
            '˜' => 0x98, '™' => 0x99, 'š' => 0x9A, '›' => 0x9B, 'œ' => 0x9C, 'ž' => 0x9E, 'Ÿ' => 0x9F,
            _ => (byte)'?'
        };
    }

    /// <summary>
    /// A parseable value is reformatted in pt-BR; anything else is shown raw, and null becomes "-".
    /// </summary>
    private static string FormatDateTime(string? value)
        => DateTime.TryParse(value, out var data)
            ? data.ToString("dd/MM/yyyy HH:mm", PtBr)
            : value ?? "-";

    /// <summary>
    /// Layout state for one rendering pass: the SkiaSharp document, the current page canvas, the
    /// cursor Y, the page counter and the shared table-header flag. Helpers must call Ensure before
    /// drawing so that Canvas and Y refer to a page with room.
    /// </summary>
    private sealed class PdfWriter
    {
        private readonly SKDocument _doc;
        private readonly string _title;
        private readonly string _period;
        private readonly string _reportNumber;
        private readonly int? _totalPages;
        /// <summary>
        /// Number of pages begun so far; 0 means no page is open, which Finish checks before ending
        /// a page.
        /// </summary>
        private int _page;

        public PdfWriter(SKDocument doc, string title, string period, string reportNumber, int? totalPages)
        {
            _doc = doc;
            _title = title;
            _period = period;
            _reportNumber = reportNumber;
            _totalPages = totalPages;
        }

        public string ReportNumber => _reportNumber;
        /// <summary>
        /// Replaced on every NewPage; it is unset until the first NewPage, so drawing must not
        /// happen before DrawOpening starts the first page.
        /// </summary>
        public SKCanvas Canvas { get; private set; } = null!;
        /// <summary>
        /// Baseline of the next item in page points from the top, reset to MarginTop on each new
        /// page.
        /// </summary>
        public float Y { get; set; }
        /// <summary>
        /// Shared by the accounts and movements tables: set on every page start and cleared by
        /// whichever header is drawn next.
        /// </summary>
        public bool NeedTableHeader { get; set; }
        public int PageCount => _page;
        public FontBag Fonts { get; } = new();
        public PaintBag Paints { get; } = new();

        /// <summary>
        /// Closes the open page, if any, opens the next and draws the running header (title,
        /// period, rule) and footer (rules, system line, report number, page number).
        /// </summary>
        public void NewPage()
        {
            // Only ends a page that was begun, so the first call does not end a page that does not
            // exist.
            if (_page > 0) _doc.EndPage();
            _page++;
            Canvas = _doc.BeginPage(PageW, PageH);
            Canvas.Clear(SKColors.White);
            Canvas.DrawText(San(_title), MarginLeft, 42, SKTextAlign.Left, Fonts.Bold8, Paints.Dark);
            Canvas.DrawText(San(_period), PageW - MarginRight, 42, SKTextAlign.Right, Fonts.Bold8, Paints.Blue);
            Canvas.DrawLine(MarginLeft, 68, PageW - MarginRight, 68, Paints.Line);
            Canvas.DrawLine(MarginLeft, PageH - 42, PageW - MarginRight, PageH - 42, Paints.Line);
            Canvas.DrawText("Gerado automaticamente pelo sistema EBD Ixvito", MarginLeft, PageH - 28, SKTextAlign.Left, Fonts.Body7, Paints.Muted);
            Canvas.DrawText(Trim(_reportNumber, 34), MarginLeft, PageH - 17, SKTextAlign.Left, Fonts.Body7, Paints.Muted);
            var pageInfo = _totalPages.HasValue ? $"Página {_page}/{_totalPages.Value}" : $"Página {_page}";
            Canvas.DrawText(pageInfo, PageW - MarginRight, PageH - 24, SKTextAlign.Right, Fonts.Body7, Paints.Muted);
            // Content always restarts at the top margin, below the running header rule at y 68.
            Y = MarginTop;
            NeedTableHeader = true;
        }

        /// <summary>
        /// Ends the last open page; when no page was begun there is nothing to end. The document
        /// itself is closed by the caller.
        /// </summary>
        public void Finish()
        {
            if (_page <= 0) return;
            _doc.EndPage();
        }

        /// <summary>
        /// Starts a new page only when Y + height would pass the bottom limit of 842 - 57 = 785.
        /// For example, at Y 760 a 36-point row moves to the next page.
        /// </summary>
        public void Ensure(float height)
        {
            if (Y + height <= PageH - MarginBottom)
                return;
            NewPage();
            NeedTableHeader = true;
        }

        /// <summary>
        /// Draws a numbered section heading with a blue side marker, advancing Y by 22 points.
        /// keepWithNext reserves room for the content that must follow on the same page.
        /// </summary>
        public void Section(string text, float keepWithNext = 0, float topGap = 22f)
        {
            // The top gap is skipped at the top of a fresh page, so headings there do not start
            // lower than the margin.
            if (Y > MarginTop + 4)
                Y += topGap;
            // 34 points for the heading itself plus the reserved follow-up height.
            Ensure(34 + keepWithNext);
            Canvas.DrawRect(new SKRect(MarginLeft, Y - 13, MarginLeft + 3, Y + 2), Paints.Blue);
            Canvas.DrawText(San(text), MarginLeft + 10, Y, SKTextAlign.Left, Fonts.Bold11, Paints.Dark);
            Y += 22;
        }

        /// <summary>
        /// Label and value are drawn on one baseline; values start at x 227, so long labels can run
        /// into them.
        /// </summary>
        public void LabelValue(string label, string value)
        {
            Ensure(20);
            Canvas.DrawText(San(label) + ":", MarginLeft, Y, SKTextAlign.Left, Fonts.Bold9, Paints.Slate);
            Canvas.DrawText(San(value), 227, Y, SKTextAlign.Left, Fonts.Body9, Paints.Dark);
            Y += 16;
        }

        /// <summary>
        /// Centred single line; Y advances by the font size plus 5 points.
        /// </summary>
        public void Center(string text, SKFont font, SKPaint paint)
        {
            Ensure(18);
            Canvas.DrawText(San(text), PageW / 2, Y, SKTextAlign.Center, font, paint);
            Y += font.Size + 5;
        }

        /// <summary>
        /// Wraps to the content width and draws each line on its own 15-point baseline. Ensure runs
        /// per line, so a long paragraph can continue on the next page.
        /// </summary>
        public void Justified(string text)
        {
            foreach (var (line, isLast) in Wrap(text, ContentW, Fonts.Body10))
            {
                Ensure(16);
                DrawJustifiedLine(line, isLast);
                Y += 15;
            }
        }

        /// <summary>
        /// Spreads words so the line fills the content width; single-word lines and the last line
        /// stay left-aligned.
        /// </summary>
        private void DrawJustifiedLine(string line, bool isLast)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Uses the whole line string in this branch, so any spacing inside it is kept as is.
            if (words.Length <= 1 || isLast)
            {
                Canvas.DrawText(line, MarginLeft, Y, SKTextAlign.Left, Fonts.Body10, Paints.Slate);
                return;
            }

            var totalWordsWidth = words.Sum(w => Fonts.Body10.MeasureText(w));
            // For example, five words measuring 353 points give gaps of (453 - 353) / 4 = 25
            // points. Lines already wider than 453 get a gap of 0.
            var gap = Math.Max(0, (ContentW - totalWordsWidth) / (words.Length - 1));
            var x = MarginLeft;
            foreach (var word in words)
            {
                Canvas.DrawText(word, x, Y, SKTextAlign.Left, Fonts.Body10, Paints.Slate);
                x += Fonts.Body10.MeasureText(word) + gap;
            }
        }

        /// <summary>
        /// Greedy word wrap on single spaces: words are added while the measured line fits the
        /// width. The flag marks the final line for left alignment.
        /// </summary>
        private static List<(string Line, bool IsLast)> Wrap(string text, float width, SKFont font)
        {
            var words = San(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var raw = new List<string>();
            var line = "";
            foreach (var word in words)
            {
                var candidate = string.IsNullOrEmpty(line) ? word : line + " " + word;
                // A word is only moved to a new line when the current line is not empty, so a word
                // wider than the width stands alone on an over-wide line.
                if (font.MeasureText(candidate) > width && !string.IsNullOrEmpty(line))
                {
                    raw.Add(line);
                    line = word;
                }
                else
                {
                    line = candidate;
                }
            }
            if (!string.IsNullOrWhiteSpace(line)) raw.Add(line);
            // Empty or blank text yields no lines, so Justified draws nothing and does not move Y.
            return raw.Select((l, i) => (l, i == raw.Count - 1)).ToList();
        }
    }

    /// <summary>
    /// Fonts for one writer: regular and bold typefaces at fixed point sizes, created once in the
    /// constructor.
    /// </summary>
    private sealed class FontBag
    {
        /// <summary>
        /// Each typeface tries Roboto, then Arial, then the default typeface, using whichever
        /// lookup first returns non-null.
        /// </summary>
        private readonly SKTypeface _regular = SKTypeface.FromFamilyName("Roboto") ?? SKTypeface.FromFamilyName("Arial") ?? SKTypeface.Default;
        private readonly SKTypeface _bold = SKTypeface.FromFamilyName("Roboto", SKFontStyle.Bold) ?? SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;

        public SKFont Body7 { get; }
        public SKFont Body8 { get; }
        public SKFont Body9 { get; }
        public SKFont Body10 { get; }
        public SKFont Bold7 { get; }
        public SKFont Bold8 { get; }
        public SKFont Bold9 { get; }
        public SKFont Bold10 { get; }
        public SKFont Bold11 { get; }
        public SKFont Bold12 { get; }
        public SKFont Title { get; }

        public FontBag()
        {
            Body7 = new(_regular, 7); Body8 = new(_regular, 8); Body9 = new(_regular, 9); Body10 = new(_regular, 10);
            Bold7 = new(_bold, 7); Bold8 = new(_bold, 8); Bold9 = new(_bold, 9); Bold10 = new(_bold, 10);
            Bold11 = new(_bold, 11); Bold12 = new(_bold, 12); Title = new(_bold, 17);
        }
    }

    /// <summary>
    /// Fill and stroke paints for one writer, mostly solid antialiased fills built by Paint from
    /// the class colours.
    /// </summary>
    private sealed class PaintBag
    {
        public SKPaint Dark { get; } = Paint(TesourariaPdfService.Navy);
        public SKPaint Slate { get; } = Paint(TesourariaPdfService.Slate);
        public SKPaint Muted { get; } = Paint(TesourariaPdfService.Muted);
        public SKPaint White { get; } = Paint(SKColors.White);
        public SKPaint Blue { get; } = Paint(TesourariaPdfService.Blue);
        public SKPaint Gold { get; } = Paint(Amber);
        public SKPaint SoftText { get; } = Paint(new SKColor(0xD9, 0xE5, 0xFF));
        public SKPaint Navy { get; } = Paint(TesourariaPdfService.Navy);
        public SKPaint Header { get; } = Paint(new SKColor(0xF1, 0xF5, 0xF9));
        public SKPaint HeaderMetric { get; } = Paint(new SKColor(0x16, 0x32, 0x57));
        /// <summary>
        /// Stroke style, so DrawRoundRect draws only the outline around the summary table instead
        /// of filling it.
        /// </summary>
        public SKPaint TableBorder { get; } = new() { Color = Border, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        public SKPaint Line { get; } = new() { Color = Border, IsAntialias = true, StrokeWidth = 1 };
        public SKPaint LineStrong { get; } = new() { Color = TesourariaPdfService.Slate, IsAntialias = true, StrokeWidth = 1 };
        public SKPaint Soft { get; } = Paint(TesourariaPdfService.Soft);
    }

    /// <summary>
    /// Creates a new antialiased paint on each call; used for one-off colours such as value text.
    /// </summary>
    private static SKPaint Paint(SKColor color) => new() { Color = color, IsAntialias = true };

    /// <summary>
    /// Searches the application base directory and each parent up to the root for top-level .ico
    /// files. It decodes the largest one by file size, and any exception gives null.
    /// </summary>
    private static SKBitmap? LoadLargestAppIcon()
    {
        try
        {
            var directories = new List<string>();
            // Collects the directory chain first, from the base directory up to the filesystem
            // root.
            for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
                directories.Add(directory.FullName);

            // Each directory listing is guarded separately, so one unreadable directory is skipped
            // without ending the search.
            var path = directories
                .SelectMany(root =>
                {
                    try { return Directory.EnumerateFiles(root, "*.ico", SearchOption.TopDirectoryOnly); }
                    catch { return Enumerable.Empty<string>(); }
                })
                .OrderByDescending(file => new FileInfo(file).Length)
                .FirstOrDefault();

            // No icon file found gives null without attempting a decode.
            return string.IsNullOrWhiteSpace(path) ? null : SKBitmap.Decode(path);
        }
        catch
        {
            return null;
        }
    }
}
