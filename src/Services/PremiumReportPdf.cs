/*
 * Renders a report model into an A4 PDF with SkiaSharp. Generate draws the whole document twice:
 * once into memory to count pages, then to the target file so every footer can show "page n of
 * total". Render opens the first page, draws the header card, and dispatches each block to a
 * drawing routine. All routines share one Writer, which holds the current canvas and the vertical
 * cursor Y. Before drawing, a routine calls Ensure with the height it needs; if that would run
 * past the bottom margin, Ensure starts a new page, which resets Y and redraws the running header
 * and footer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EBD_Ixvito.Models;
using SkiaSharp;

namespace EBD_Ixvito.Services;

public static class PremiumReportPdf
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    // Paleta: azul-marinho para o texto, azul e âmbar de destaque e
    // superfícies quase brancas para leitura impressa.
    private static readonly SKColor Navy   = new(11, 27, 49);
    private static readonly SKColor Blue   = new(49, 87, 213);
    private static readonly SKColor Slate  = new(71, 85, 105);
    private static readonly SKColor Muted  = new(100, 116, 139);
    private static readonly SKColor Border = new(216, 225, 236);
    private static readonly SKColor Gold   = new(201, 154, 46);
    /// <summary>
    /// Lazy, so the folder scan and decode run once per process, on the first header drawn; a null
    /// value makes the header draw a text badge instead.
    /// </summary>
    private static readonly Lazy<SKBitmap?> AppIcon = new(LoadLargestAppIcon);

    /// <summary>
    /// A4 in PDF points (595 × 842).
    /// </summary>
    private const float PageW = 595f, PageH = 842f;
    private const float MarginLeft = 50f, MarginTop = 80f, MarginRight = 46f, MarginBottom = 52f;
    /// <summary>
    /// Equals PageW minus both side margins: 595 − 50 − 46 = 499.
    /// </summary>
    private const float ContentW = 499f;

    public static void Generate(string caminho, ReportDocument doc, UsuarioDto usuario)
    {
        // The first pass passes null for the total, so its footers read "Página n"; only the page
        // count it returns is kept.
        var totalPages = MeasurePages(pdf => Render(pdf, doc, usuario, null));
        using var stream = new SKFileWStream(caminho);
        using var pdf = SKDocument.CreatePdf(stream);
        // Both passes run the same layout over the same data, so the count from the first pass
        // matches the page breaks of this one.
        Render(pdf, doc, usuario, totalPages);
        pdf.Close();
    }

    private static int MeasurePages(Func<SKDocument, int> render)
    {
        using var measureStream = new SKDynamicMemoryWStream();
        using var measurePdf = SKDocument.CreatePdf(measureStream);
        var pages = render(measurePdf);
        measurePdf.Close();
        // Never reports fewer than one page, so a footer can never read "n/0".
        return Math.Max(1, pages);
    }

    private static int Render(SKDocument pdf, ReportDocument doc, UsuarioDto? usuario, int? totalPages)
    {
        // A fresh Writer per pass, so the page counter and cursor start over for the second pass.
        var w = new Writer(pdf, doc.RunningTitle, doc.Period, doc.ReportNumber, totalPages);
        w.NewPage();
        DrawHeader(w, usuario, doc);
        foreach (var block in doc.Blocks) DrawBlock(w, block);
        // Closes the last open page; it must come before the document is closed.
        w.Finish();
        return w.PageCount;
    }

    private static void DrawHeader(Writer w, UsuarioDto? usuario, ReportDocument doc)
    {
        bool hasMetrics = doc.HeaderMetrics.Count > 0;
        // The extra 60 points hold the separator line and the row of metric cards at card.Top +
        // 128.
        float height = hasMetrics ? 192f : 132f;
        // The 22 points of slack cover the card's 8-point overhang above Y plus spacing below it.
        w.Ensure(height + 22);
        var top = w.Y;
        // The card is wider than the content column (x 30 to 565, versus 50 to 549) and starts 8
        // points above the cursor.
        var card = new SKRect(30, top - 8, 565, top + height);
        using (var fill = new SKPaint { IsAntialias = true, Color = new SKColor(251, 252, 254) })
            w.Canvas.DrawRoundRect(card, 16, 16, fill);
        using (var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = Border })
            w.Canvas.DrawRoundRect(card, 16, 16, border);
        using (var accent = new SKPaint { IsAntialias = true, Color = Gold })
            w.Canvas.DrawRoundRect(new SKRect(card.Left, card.Top + 16, card.Left + 4, card.Bottom - 16), 2, 2, accent);

        float iconCenterX = card.Left + 42;
        float iconCenterY = card.Top + 42;
        w.Canvas.DrawCircle(iconCenterX, iconCenterY, 22, new SKPaint { IsAntialias = true, Color = Gold });
        var icon = AppIcon.Value;
        if (icon is not null)
            w.Canvas.DrawBitmap(icon, new SKRect(iconCenterX - 15, iconCenterY - 15, iconCenterX + 15, iconCenterY + 15));
        else
            w.Canvas.DrawText("EBD", iconCenterX, iconCenterY + 5, SKTextAlign.Center, w.Fonts.Bold10, w.Paints.White);

        float left = card.Left + 80;
        w.Canvas.DrawText(San(usuario?.IgrejaNome ?? "Igreja").ToUpper(PtBr), left, card.Top + 28, SKTextAlign.Left, w.Fonts.Bold9, w.Paints.Slate);
        w.Canvas.DrawText(San(doc.DocTitle), left, card.Top + 52, SKTextAlign.Left, w.Fonts.Title, w.Paints.Dark);
        using (var rule = new SKPaint { IsAntialias = true, StrokeWidth = 2, Color = Gold })
            w.Canvas.DrawLine(left, card.Top + 62, left + 150, card.Top + 62, rule);
        w.Canvas.DrawText(San(doc.Period), left, card.Top + 86, SKTextAlign.Left, w.Fonts.Bold11, w.Paints.Blue);
        if (!string.IsNullOrWhiteSpace(doc.Subtitle))
            w.Canvas.DrawText(San(doc.Subtitle), left, card.Top + 104, SKTextAlign.Left, w.Fonts.Body9, w.Paints.Muted);

        float right = card.Right - 16;
        if (!string.IsNullOrWhiteSpace(doc.ReportNumber))
        {
            var number = Trim(doc.ReportNumber, 30);
            var pillWidth = w.Fonts.Bold8.MeasureText(number) + 22f;
            var pill = new SKRect(right - pillWidth, card.Top + 14, right, card.Top + 33);
            using var fill = new SKPaint { IsAntialias = true, Color = new SKColor(251, 244, 224) };
            w.Canvas.DrawRoundRect(pill, 6, 6, fill);
            using var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = Gold };
            w.Canvas.DrawRoundRect(pill, 6, 6, border);
            w.Canvas.DrawText(number, pill.MidX, pill.MidY + 3, SKTextAlign.Center, w.Fonts.Bold8, Paint(new SKColor(138, 102, 18)));
        }
        // The issue time comes from the local clock at render time, so the two passes can differ
        // by a minute; this does not change the layout.
        w.Canvas.DrawText($"Emitido em {DateTime.Now:dd/MM/yyyy HH:mm}", right, card.Top + 90, SKTextAlign.Right, w.Fonts.Body8, w.Paints.Muted);
        w.Canvas.DrawText("Responsável: " + Trim(usuario?.Nome, 22), right, card.Top + 106, SKTextAlign.Right, w.Fonts.Body8, w.Paints.Muted);

        if (hasMetrics)
        {
            // At most five metrics are shown; any beyond that are dropped. Widths are shared
            // equally: with five, (535 − 32 − 4 × 6) / 5 = 95.8 points each.
            var metrics = doc.HeaderMetrics.Take(5).ToList();
            var y = card.Top + 128;
            using (var separator = new SKPaint { IsAntialias = true, StrokeWidth = 1, Color = Border })
                w.Canvas.DrawLine(card.Left + 16, y - 12, card.Right - 16, y - 12, separator);
            const float gap = 6f;
            float cw = (card.Width - 32 - gap * (metrics.Count - 1)) / metrics.Count;
            for (int i = 0; i < metrics.Count; i++)
                DrawHeaderCard(w, card.Left + 16 + i * (cw + gap), y, cw, metrics[i]);
        }
        // Moves the cursor past the card plus a 24-point gap, without calling Ensure again.
        w.Y += height + 24;
    }

    private static void DrawHeaderCard(Writer w, float x, float y, float cw, ReportStat stat)
    {
        // Card colors are optional; a missing or unparseable hex falls back to slate.
        var accent = ParseColor(stat.ColorHex, Slate);
        var rect = new SKRect(x, y, x + cw, y + 44);
        using (var fill = new SKPaint { IsAntialias = true, Color = new SKColor(244, 247, 251) })
            w.Canvas.DrawRoundRect(rect, 8, 8, fill);
        using (var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = Border })
            w.Canvas.DrawRoundRect(rect, 8, 8, border);
        w.Canvas.DrawRoundRect(new SKRect(rect.Left, rect.Top + 6, rect.Left + 4, rect.Bottom - 6), 2, 2, Paint(accent));
        // Label and value are cut by character count, not measured width, so very wide glyphs can
        // still overflow a narrow card.
        w.Canvas.DrawText(Trim(stat.Label.ToUpper(PtBr), 16), x + 11, y + 17, SKTextAlign.Left, w.Fonts.Body7, w.Paints.Muted);
        w.Canvas.DrawText(Trim(stat.Value, 14), x + 11, y + 34, SKTextAlign.Left, w.Fonts.Bold11, Paint(accent));
    }

    private static void DrawBlock(Writer w, ReportBlock block)
    {
        // Block types not listed here are skipped silently.
        switch (block)
        {
            case SectionBlock section:
                w.Section(section.Title, section.Subtitle, ParseColor(section.AccentHex, Blue));
                break;
            case ParagraphBlock paragraph:
                w.Justified(paragraph.Text);
                break;
            case NoteBlock note:
                DrawNote(w, note);
                break;
            case StatsBlock stats:
                DrawStats(w, stats.Items);
                break;
            case TableBlock table:
                DrawTable(w, table);
                break;
            case BulletsBlock bullets:
                DrawBullets(w, bullets);
                break;
            case EmptyBlock empty:
                DrawEmpty(w, empty.Text);
                break;
            case SpacerBlock spacer:
                // A spacer only moves the cursor and never forces a page break; the next block's
                // Ensure handles any overflow.
                w.Y += spacer.Height;
                break;
        }
    }

    private static void DrawStats(Writer w, List<ReportStat> items)
    {
        if (items.Count == 0) return;
        const float gap = 8;
        // Stats are laid out in rows of up to four. A full row gives (499 − 3 × 8) / 4 = 118.75
        // points per card; a last row of two splits the full width between both cards.
        for (int start = 0; start < items.Count; start += 4)
        {
            var row = items.Skip(start).Take(4).ToList();
            float cw = (ContentW - gap * (row.Count - 1)) / row.Count;
            // Each row is kept whole on one page: a 46-point card plus 6 points of slack. The
            // cursor then advances 56.
            w.Ensure(46 + 6);
            float y = w.Y;
            for (int i = 0; i < row.Count; i++)
            {
                float x = MarginLeft + i * (cw + gap);
                var accent = ParseColor(row[i].ColorHex, Blue);
                var rect = new SKRect(x, y, x + cw, y + 46);
                using var fill = new SKPaint { IsAntialias = true, Color = new SKColor(246, 248, 252) };
                w.Canvas.DrawRoundRect(rect, 9, 9, fill);
                using var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = Border };
                w.Canvas.DrawRoundRect(rect, 9, 9, border);
                w.Canvas.DrawRoundRect(new SKRect(rect.Left, rect.Top + 7, rect.Left + 4, rect.Bottom - 7), 2, 2, Paint(accent));
                w.Canvas.DrawText(Trim(row[i].Label.ToUpper(PtBr), 22), x + 12, y + 18, SKTextAlign.Left, w.Fonts.Body7, w.Paints.Muted);
                w.Canvas.DrawText(Trim(row[i].Value, 16), x + 12, y + 36, SKTextAlign.Left, w.Fonts.Bold12, Paint(accent));
            }
            w.Y = y + 46 + 10;
        }
    }

    private static void DrawNote(Writer w, NoteBlock note)
    {
        var accent = ParseColor(note.AccentHex, Blue);
        // Text wraps 28 points narrower than the box to leave room for the accent bar and padding.
        var lines = Wrap(note.Text, ContentW - 28f, w.Fonts.Body9);
        float titleHeight = string.IsNullOrWhiteSpace(note.Title) ? 0 : 16;
        // Height is a 16-point top pad, an optional 16-point title and 13 points per wrapped line;
        // for example, a title and three lines give 16 + 16 + 39 = 71. The whole note is kept on
        // one page.
        float height = 16 + titleHeight + lines.Count * 13;
        w.Ensure(height + 6);
        float y = w.Y;
        var rect = new SKRect(MarginLeft, y, MarginLeft + ContentW, y + height);
        using (var fill = new SKPaint { IsAntialias = true, Color = new SKColor(245, 247, 251) })
            w.Canvas.DrawRoundRect(rect, 9, 9, fill);
        using (var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = Border })
            w.Canvas.DrawRoundRect(rect, 9, 9, border);
        w.Canvas.DrawRoundRect(new SKRect(rect.Left, rect.Top + 7, rect.Left + 4, rect.Bottom - 7), 2, 2, Paint(accent));

        float tx = y + 16;
        // 66 is MarginLeft + 16, which puts the text to the right of the accent bar.
        if (titleHeight > 0) { w.Canvas.DrawText(San(note.Title), 66, tx, SKTextAlign.Left, w.Fonts.Bold9, Paint(accent)); tx += titleHeight; }
        foreach (var line in lines) { w.Canvas.DrawText(line, 66, tx, SKTextAlign.Left, w.Fonts.Body9, w.Paints.Slate); tx += 13; }
        w.Y = y + height + 10;
    }

    private static void DrawBullets(Writer w, BulletsBlock b)
    {
        // A null color uses the shared slate paint; a present but unparseable hex also ends up
        // slate, through ParseColor's fallback.
        var paint = b.ColorHex is null ? w.Paints.Slate : Paint(ParseColor(b.ColorHex, Slate));
        foreach (var item in b.Items)
        {
            // Wrap width is 485, which leaves 12 points for the bullet glyph inside the 499-point
            // column.
            var lines = Wrap(item, 485, w.Fonts.Body9);
            for (int i = 0; i < lines.Count; i++)
            {
                // Ensure is checked per line, so a long item can split across pages; only its
                // first line gets the bullet.
                w.Ensure(14);
                if (i == 0) w.Canvas.DrawText("•", MarginLeft, w.Y + 9, SKTextAlign.Left, w.Fonts.Bold9, paint);
                w.Canvas.DrawText(lines[i], MarginLeft + 12, w.Y + 9, SKTextAlign.Left, w.Fonts.Body9, paint);
                w.Y += 14;
            }
        }
        w.Y += 4;
    }

    private static void DrawEmpty(Writer w, string text)
    {
        w.Ensure(30);
        var rect = new SKRect(MarginLeft, w.Y, MarginLeft + ContentW, w.Y + 30);
        using (var fill = new SKPaint { IsAntialias = true, Color = new SKColor(246, 248, 252) }) w.Canvas.DrawRoundRect(rect, 9, 9, fill);
        // Text is centered on the full page width, not on the content column.
        w.Canvas.DrawText(San(text), PageW / 2, w.Y + 19, SKTextAlign.Center, w.Fonts.Body9, w.Paints.Muted);
        w.Y += 38;
    }

    private static void DrawTable(Writer w, TableBlock t)
    {
        if (t.Columns.Count == 0) return;
        // Column widths are proportional to weight. Weights 2, 1 and 1 over 499 give 249.5, 124.75
        // and 124.75 points.
        float totalWeight = t.Columns.Sum(c => c.Weight);
        var widths = t.Columns.Select(c => c.Weight / totalWeight * ContentW).ToArray();

        DrawTableHeader(w, t, widths);
        bool zebra = false;
        foreach (var row in t.Rows)
        {
            w.Ensure(20);
            // NeedTableHeader is set by every NewPage, so after a row forces a page break the
            // column header is repeated and the striping restarts.
            if (w.NeedTableHeader) { DrawTableHeader(w, t, widths); zebra = false; }
            float y = w.Y;
            if (t.Zebra && zebra)
            {
                using var bg = new SKPaint { IsAntialias = true, Color = new SKColor(247, 249, 252) };
                w.Canvas.DrawRect(new SKRect(MarginLeft, y, MarginLeft + ContentW, y + 18), bg);
            }
            // Striping alternates per row: the first row after a header is never shaded, the
            // second is.
            zebra = !zebra;

            float x = MarginLeft;
            for (int i = 0; i < t.Columns.Count; i++)
            {
                // Rows shorter than the column list get empty cells; extra cells beyond the last
                // column are ignored.
                var cell = i < row.Length ? row[i] : new ReportCell("");
                var col = t.Columns[i];
                var font = cell.Bold ? w.Fonts.Bold8 : w.Fonts.Body8;
                var paint = cell.ColorHex is null ? w.Paints.Dark : Paint(ParseColor(cell.ColorHex, Navy));
                // Four points of padding on each side of the cell.
                var text = FitText(cell.Text, font, widths[i] - 8);
                float tx; SKTextAlign ta;
                switch (col.Align)
                {
                    case CellAlign.Right: tx = x + widths[i] - 4; ta = SKTextAlign.Right; break;
                    case CellAlign.Center: tx = x + widths[i] / 2; ta = SKTextAlign.Center; break;
                    default: tx = x + 4; ta = SKTextAlign.Left; break;
                }
                w.Canvas.DrawText(text, tx, y + 12, ta, font, paint);
                x += widths[i];
            }
            w.Canvas.DrawLine(MarginLeft, y + 18, MarginLeft + ContentW, y + 18, w.Paints.Line);
            w.Y += 18;
        }
        w.Y += 8;
    }

    private static void DrawTableHeader(Writer w, TableBlock t, float[] widths)
    {
        // Needs 26 points: a 20-point band starting 2 points above Y, plus a small margin.
        // Clearing NeedTableHeader afterwards tells the row loop the header on this page is
        // already drawn.
        w.Ensure(26);
        float y = w.Y;
        using (var fill = new SKPaint { IsAntialias = true, Color = new SKColor(241, 245, 249) })
            w.Canvas.DrawRoundRect(new SKRect(MarginLeft, y - 2, MarginLeft + ContentW, y + 18), 5, 5, fill);
        float x = MarginLeft;
        for (int i = 0; i < t.Columns.Count; i++)
        {
            var col = t.Columns[i];
            float tx; SKTextAlign ta;
            switch (col.Align)
            {
                case CellAlign.Right: tx = x + widths[i] - 4; ta = SKTextAlign.Right; break;
                case CellAlign.Center: tx = x + widths[i] / 2; ta = SKTextAlign.Center; break;
                default: tx = x + 4; ta = SKTextAlign.Left; break;
            }
            w.Canvas.DrawText(FitText(col.Header, w.Fonts.Bold7, widths[i] - 6), tx, y + 12, ta, w.Fonts.Bold7, w.Paints.Slate);
            x += widths[i];
        }
        w.Y += 24;
        w.NeedTableHeader = false;
    }

    private static string Trim(string? value, int max)
    {
        var clean = San(value);
        // Cuts by character count and spends one character on the ellipsis: Trim("abcdef", 4)
        // gives "abc…". Null input yields "".
        return clean.Length > max ? clean[..Math.Max(0, max - 1)] + "…" : clean;
    }

    /// <summary>Ajusta visualmente um texto à largura da célula, cortando-o com reticências.</summary>
    private static string FitText(string? text, SKFont font, float maxWidth)
    {
        text = San(text);
        // Text that already fits, or is empty, is returned as is.
        if (string.IsNullOrEmpty(text) || font.MeasureText(text) <= maxWidth) return text;
        var cut = text;
        while (cut.Length > 1 && font.MeasureText(cut + "…") > maxWidth) cut = cut[..^1];
        return cut + "…";
    }

    private static string San(string? s)
    {
        // Null becomes "", so every caller can draw the result directly.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        // The repair is tried only when one of these marker sequences is present; other strings
        // are returned unchanged.
        if (!s.Contains('Ã') && !s.Contains('Â') && !s.Contains("â€")) return s;
        try
        {
            var bytes = new byte[s.Length];
            // Each char is turned back into one byte through ToCp1252, and the bytes are then
            // decoded as UTF-8.
            for (int i = 0; i < s.Length; i++) bytes[i] = ToCp1252(s[i]);
            var r = System.Text.Encoding.UTF8.GetString(bytes);
            // The decoded text is accepted only if it has no replacement character and no more '?'
            // than the input. Chars that ToCp1252 cannot map become '?', so a rise in the count
            // means the round trip lost data, and the original text is kept.
            if (!r.Contains('�') && r.Count(ch => ch == '?') <= s.Count(ch => ch == '?')) return r;
        }
        catch { }
        return s;
    }

    private static byte ToCp1252(char c)
    {
        // Chars up to 0xFF map to themselves; only the listed chars get another byte, and every
        // other char becomes '?'.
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
    /// Builds a new antialiased fill paint on each call.
    /// </summary>
    private static SKPaint Paint(SKColor color) => new() { Color = color, IsAntialias = true };

    private static SKColor ParseColor(string? hex, SKColor fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        try
        {
            var raw = hex.Trim().TrimStart('#');
            // Six digits are read as RRGGBB with full opacity.
            if (raw.Length == 6) return new SKColor(Convert.ToByte(raw[..2], 16), Convert.ToByte(raw.Substring(2, 2), 16), Convert.ToByte(raw.Substring(4, 2), 16));
            // Eight digits are read as AARRGGBB, with alpha first: "#80FF0000" gives red at alpha
            // 0x80. Any other length, or non-hex digits (whose FormatException is caught below),
            // returns the fallback.
            if (raw.Length == 8) return new SKColor(Convert.ToByte(raw.Substring(2, 2), 16), Convert.ToByte(raw.Substring(4, 2), 16), Convert.ToByte(raw.Substring(6, 2), 16), Convert.ToByte(raw[..2], 16));
        }
        catch { }
        return fallback;
    }

    // Procura o maior ícone (.ico) em todos os ancestrais do diretório do executável,
    // sem acoplar o PDF a um caminho fixo.
    private static SKBitmap? LoadLargestAppIcon()
    {
        try
        {
            var roots = new List<string>();
            // Collects the executable's directory and every parent up to the root of the file
            // system.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
                roots.Add(dir.FullName);

            // Folders that cannot be listed give no files instead of stopping the search. The
            // chosen icon is simply the largest .ico by file size across all of these folders.
            var path = roots
                .SelectMany(root => { try { return Directory.EnumerateFiles(root, "*.ico", SearchOption.TopDirectoryOnly); } catch { return Enumerable.Empty<string>(); } })
                .OrderByDescending(p => new FileInfo(p).Length)
                .FirstOrDefault();
            // If no icon is found, null is returned; a failed decode also gives no bitmap, and the
            // header then shows the "EBD" text badge.
            return string.IsNullOrWhiteSpace(path) ? null : SKBitmap.Decode(path);
        }
        catch { return null; }
    }

    private static List<(string Text, bool Justify)> WrapJustify(string text, float width, SKFont font)
    {
        text = San(text);
        var result = new List<(string, bool)>();
        // Each line break starts a new paragraph. The last wrapped line of each paragraph is
        // marked so DrawJustifiedLine prints it left-aligned instead of stretching it.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var lines = Wrap(raw, width, font);
            for (int i = 0; i < lines.Count; i++)
                result.Add((lines[i], i == lines.Count - 1));
        }
        return result;
    }

    private static List<string> Wrap(string text, float width, SKFont font)
    {
        text = San(text);
        var result = new List<string>();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            // Runs of spaces collapse, because empty entries are dropped and words are rejoined
            // with single spaces.
            var words = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string current = "";
            foreach (var word in words)
            {
                var test = string.IsNullOrEmpty(current) ? word : current + " " + word;
                // Greedy wrapping: a word moves to the next line only when the current line is not
                // empty, so a single word wider than the limit stays on a line of its own,
                // unbroken.
                if (font.MeasureText(test) > width && !string.IsNullOrEmpty(current))
                {
                    result.Add(current);
                    current = word;
                }
                else current = test;
            }
            // Added even when empty, so a blank input line still takes up one line.
            result.Add(current);
        }
        return result.Count == 0 ? new List<string> { "" } : result;
    }

    // ------------------------------------------------------------------ writer
    private sealed class FontBag
    {
        /// <summary>
        /// Font choice falls back from Roboto to Arial to the platform default when a family is not
        /// installed.
        /// </summary>
        private readonly SKTypeface _regular = SKTypeface.FromFamilyName("Roboto") ?? SKTypeface.FromFamilyName("Arial") ?? SKTypeface.Default;
        private readonly SKTypeface _bold = SKTypeface.FromFamilyName("Roboto", SKFontStyle.Bold) ?? SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;
        public SKFont Body7 { get; }
        public SKFont Body8 { get; }
        public SKFont Body9 { get; }
        public SKFont Bold7 { get; }
        public SKFont Bold8 { get; }
        public SKFont Bold9 { get; }
        public SKFont Bold10 { get; }
        public SKFont Bold11 { get; }
        public SKFont Bold12 { get; }
        public SKFont Title { get; }
        public FontBag()
        {
            // The arguments are typeface, size in points, horizontal scale 1 and no skew.
            Body7 = new SKFont(_regular, 7, 1, 0);
            Body8 = new SKFont(_regular, 8, 1, 0);
            Body9 = new SKFont(_regular, 9, 1, 0);
            Bold7 = new SKFont(_bold, 7, 1, 0);
            Bold8 = new SKFont(_bold, 8, 1, 0);
            Bold9 = new SKFont(_bold, 9, 1, 0);
            Bold10 = new SKFont(_bold, 10, 1, 0);
            Bold11 = new SKFont(_bold, 11, 1, 0);
            Bold12 = new SKFont(_bold, 12, 1, 0);
            Title = new SKFont(_bold, 17, 1, 0);
        }
    }

    private sealed class PaintBag
    {
        /// <summary>
        /// Shared paints are built once per Writer and reused across all pages.
        /// </summary>
        public SKPaint Dark { get; } = Paint(Navy);
        public SKPaint Slate { get; } = Paint(PremiumReportPdf.Slate);
        public SKPaint Muted { get; } = Paint(PremiumReportPdf.Muted);
        public SKPaint White { get; } = Paint(SKColors.White);
        public SKPaint Blue { get; } = Paint(PremiumReportPdf.Blue);
        public SKPaint Line { get; } = new() { Color = Border, IsAntialias = true, StrokeWidth = 1 };
    }

    private sealed class Writer
    {
        private readonly SKDocument _doc;
        private readonly string _title;
        private readonly string _period;
        private readonly int? _totalPages;
        /// <summary>
        /// Counts pages begun; zero means no page is open, which NewPage and Finish check before
        /// ending one.
        /// </summary>
        private int _page;
        public string? ReportNumber { get; }
        public int PageCount => _page;
        public FontBag Fonts { get; } = new();
        public PaintBag Paints { get; } = new();
        public SKCanvas Canvas { get; private set; } = null!;
        /// <summary>
        /// Vertical cursor in points from the top of the page. Each drawing routine reads it, draws
        /// below it, and moves it past what it drew.
        /// </summary>
        public float Y { get; set; }
        public bool NeedTableHeader { get; set; }

        public Writer(SKDocument doc, string title, string period, string? reportNumber, int? totalPages)
        {
            _doc = doc; _title = title; _period = period; ReportNumber = reportNumber; _totalPages = totalPages;
        }

        public void NewPage()
        {
            // Ends the previous page first, because SKDocument allows only one open page at a
            // time.
            if (_page > 0) _doc.EndPage();
            _page++;
            Canvas = _doc.BeginPage(PageW, PageH);
            Canvas.Clear(SKColors.White);
            // Running header at y 42 and footer at y 816, with rules at 64 and 802. Body content
            // stays between MarginTop (80) and 790 (842 − 52).
            Canvas.DrawText(_title, MarginLeft, 42, SKTextAlign.Left, Fonts.Bold8, Paints.Dark);
            Canvas.DrawText(_period, 549, 42, SKTextAlign.Right, Fonts.Bold8, Paints.Blue);
            Canvas.DrawLine(MarginLeft, 64, 549, 64, Paints.Line);
            Canvas.DrawLine(MarginLeft, 802, 549, 802, Paints.Line);
            Canvas.DrawText("Gerado automaticamente pelo sistema EBD Ixvito", MarginLeft, 816, SKTextAlign.Left, Fonts.Body7, Paints.Muted);
            // The total is known only in the second pass; the first pass prints the page number
            // alone.
            var pageLabel = _totalPages.HasValue ? $"Página {_page}/{_totalPages.Value}" : $"Página {_page}";
            Canvas.DrawText(pageLabel, 549, 816, SKTextAlign.Right, Fonts.Body7, Paints.Muted);
            Y = MarginTop;
            // Any table that continues on this page must redraw its column header.
            NeedTableHeader = true;
        }

        public void Finish() { if (_page > 0) _doc.EndPage(); }

        public void Ensure(float height)
        {
            // Starts a new page when the requested height would pass 790 points. Nothing checks
            // whether the block fits on an empty page, so a block taller than 710 points still
            // overflows.
            if (Y + height > PageH - MarginBottom) { NewPage(); NeedTableHeader = true; }
        }

        public void Section(string text, string? subtitle, SKColor accent)
        {
            // Adds 22 points above a section unless it is the first thing on the page, so new
            // pages do not begin with a gap.
            if (Y > MarginTop + 4) Y += 22;
            // Reserves 40 or 56 points, so a heading is not left alone at the bottom of a page.
            Ensure(string.IsNullOrWhiteSpace(subtitle) ? 40 : 56);
            // Y is the title's baseline here, so the accent bar runs from 13 points above it to 2
            // points below.
            Canvas.DrawRect(new SKRect(MarginLeft, Y - 13, MarginLeft + 3, Y + 2), PremiumReportPdf.Paint(accent));
            Canvas.DrawText(PremiumReportPdf.San(text), MarginLeft + 10, Y, SKTextAlign.Left, Fonts.Bold11, Paints.Dark);
            Y += 18;
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                Canvas.DrawText(PremiumReportPdf.San(subtitle), MarginLeft + 10, Y, SKTextAlign.Left, Fonts.Body8, Paints.Muted);
                Y += 16;
            }
            else Y += 4;
        }

        public void Justified(string text)
        {
            foreach (var line in PremiumReportPdf.WrapJustify(text, ContentW, Fonts.Body9))
            {
                // Each line is checked on its own, so paragraphs can split across pages. Lines are
                // 14 points apart, with one extra point of slack in the check.
                Ensure(15);
                DrawJustifiedLine(line.Text, line.Justify);
                Y += 14;
            }
            Y += 4;
        }

        private void DrawJustifiedLine(string line, bool isLast)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // One-word lines and paragraph-ending lines are drawn left-aligned instead of
            // stretched.
            if (words.Length <= 1 || isLast)
            {
                Canvas.DrawText(line, MarginLeft, Y, SKTextAlign.Left, Fonts.Body9, Paints.Slate);
                return;
            }
            var wordsWidth = words.Sum(w => Fonts.Body9.MeasureText(w));
            // The space left over is shared evenly between the gaps. For example, five words
            // measuring 400 points in total get (499 − 400) / 4 = 24.75 points per gap. Clamping
            // to zero keeps words from overlapping when they are wider than the column.
            var extra = Math.Max(0f, (ContentW - wordsWidth) / (words.Length - 1));
            float x = MarginLeft;
            foreach (var word in words)
            {
                Canvas.DrawText(word, x, Y, SKTextAlign.Left, Fonts.Body9, Paints.Slate);
                x += Fonts.Body9.MeasureText(word) + extra;
            }
        }
    }
}
