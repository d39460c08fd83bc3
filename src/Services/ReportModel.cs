namespace EBD_Ixvito.Services;

/// <summary>
/// A report for <see cref="PremiumReportPdf"/>: header data, up to five header metrics and the
/// blocks drawn in order below the header.
/// </summary>
public sealed class ReportDocument
{
    public string DocTitle { get; set; } = "";
    public string RunningTitle { get; set; } = "";
    public string Period { get; set; } = "";
    public string? Subtitle { get; set; }
    public string? ReportNumber { get; set; }
    public List<ReportStat> HeaderMetrics { get; } = new();
    public List<ReportBlock> Blocks { get; set; } = new();
}

/// <summary>A labelled figure shown as a small card; the colour is "#RRGGBB" or null for the default.</summary>
public sealed class ReportStat(string label, string value, string? colorHex = null)
{
    public string Label { get; } = label;
    public string Value { get; } = value;
    public string? ColorHex { get; } = colorHex;
}

/// <summary>One piece of a report's body, drawn by type.</summary>
public abstract class ReportBlock { }

public sealed class SectionBlock(string title, string? subtitle = null, string? accentHex = null) : ReportBlock
{
    public string Title { get; } = title;
    public string? Subtitle { get; } = subtitle;
    public string? AccentHex { get; } = accentHex;
}

public sealed class ParagraphBlock(string text) : ReportBlock
{
    public string Text { get; } = text;
}

public sealed class NoteBlock(string text, string title, string accentHex) : ReportBlock
{
    public string Text { get; } = text;
    public string Title { get; } = title;
    public string AccentHex { get; } = accentHex;
}

public sealed class StatsBlock(IEnumerable<ReportStat> items) : ReportBlock
{
    public List<ReportStat> Items { get; } = items.ToList();
}

public sealed class TableBlock : ReportBlock
{
    public List<ReportColumn> Columns { get; } = new();
    public List<ReportCell[]> Rows { get; } = new();
    /// <summary>Shades every other row.</summary>
    public bool Zebra { get; set; } = true;
}

public sealed class BulletsBlock(IEnumerable<string> items, string? colorHex) : ReportBlock
{
    public List<string> Items { get; } = items.ToList();
    public string? ColorHex { get; } = colorHex;
}

/// <summary>A placeholder line for a section that has no data.</summary>
public sealed class EmptyBlock(string text) : ReportBlock
{
    public string Text { get; } = text;
}

/// <summary>Vertical space, in points.</summary>
public sealed class SpacerBlock : ReportBlock
{
    public float Height { get; set; }
}

/// <summary>A table column; widths are proportional to the weights of all columns.</summary>
public sealed class ReportColumn(string header, float weight, CellAlign align)
{
    public string Header { get; } = header;
    public float Weight { get; } = weight;
    public CellAlign Align { get; } = align;
}

public sealed class ReportCell(string text, string? colorHex = null, bool bold = false)
{
    public string Text { get; } = text;
    public string? ColorHex { get; } = colorHex;
    public bool Bold { get; } = bold;
}
