/*
 * Lays children out as tiles flowing left to right in a column grid, with visible children sorted
 * by TileOrder and each taking ColSpan columns. A tile that does not fit in the rest of a row
 * starts a new row. Measure and arrange each rebuild the same layout, size every row to its
 * tallest tile and stack the rows separated by Gap. With RowStretch, each row splits the width
 * among only the spans it holds, so short rows fill the full width.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace EBD_Ixvito.Views.Controls;

public class TilePanel : Panel
{
    /// <summary>
    /// Attached to children; values below one or above Columns are clamped at layout time, and
    /// changes re-run the parent's measure and arrange.
    /// </summary>
    public static readonly DependencyProperty ColSpanProperty =
        DependencyProperty.RegisterAttached("ColSpan", typeof(int), typeof(TilePanel),
            new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    /// <summary>
    /// Attached sort key; lower values are placed first.
    /// </summary>
    public static readonly DependencyProperty TileOrderProperty =
        DependencyProperty.RegisterAttached("TileOrder", typeof(int), typeof(TilePanel),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register("Columns", typeof(int), typeof(TilePanel),
            new FrameworkPropertyMetadata(4, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register("Gap", typeof(double), typeof(TilePanel),
            new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty RowStretchProperty =
        DependencyProperty.Register("RowStretch", typeof(bool), typeof(TilePanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public static int GetColSpan(DependencyObject obj) => (int)obj.GetValue(ColSpanProperty);
    public static void SetColSpan(DependencyObject obj, int v) => obj.SetValue(ColSpanProperty, v);

    public static int GetTileOrder(DependencyObject obj) => (int)obj.GetValue(TileOrderProperty);
    public static void SetTileOrder(DependencyObject obj, int v) => obj.SetValue(TileOrderProperty, v);

    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public bool RowStretch
    {
        get => (bool)GetValue(RowStretchProperty);
        set => SetValue(RowStretchProperty, value);
    }

    private readonly struct CellInfo
    {
        public readonly int Row;
        public readonly int Col;
        public readonly int Span;
        public CellInfo(int row, int col, int span) { Row = row; Col = col; Span = span; }
    }

    private List<UIElement> GetSortedVisible()
    {
        var visiveis = new List<UIElement>();
        foreach (UIElement child in Children)
        {
            if (child.Visibility != Visibility.Collapsed)
                visiveis.Add(child);
        }
        // List.Sort is not stable, so tiles sharing a TileOrder have no guaranteed order among
        // themselves.
        visiveis.Sort((a, b) => GetTileOrder(a).CompareTo(GetTileOrder(b)));
        return visiveis;
    }

    /// <summary>
    /// Assigns a row, column and span to each tile. Example with Columns 4 and spans 2, 3, 1: the
    /// first goes to row 0 col 0, the second needs 2+3 &gt; 4 so it wraps to row 1 col 0, and the
    /// third fits at row 1 col 3 and fills the row. Rows are numbered without gaps, because a full
    /// row is wrapped right after placement and a wrap before placement happens only when col is
    /// above zero.
    /// </summary>
    private Dictionary<UIElement, CellInfo> ComputeLayout()
    {
        var layout = new Dictionary<UIElement, CellInfo>();
        int cols = Math.Max(1, Columns);
        int col = 0;
        int row = 0;
        foreach (var child in GetSortedVisible())
        {
            int span = Math.Max(1, Math.Min(GetColSpan(child), cols));
            if (col + span > cols)
            {
                row++;
                col = 0;
            }
            layout[child] = new CellInfo(row, col, span);
            col += span;
            if (col >= cols)
            {
                row++;
                col = 0;
            }
        }
        return layout;
    }

    /// <summary>
    /// Sums the spans per row; in the example above, row 0 sums 2 and row 1 sums 4.
    /// </summary>
    private static Dictionary<int, int> ComputeRowSpanSums(Dictionary<UIElement, CellInfo> layout)
    {
        var sums = new Dictionary<int, int>();
        foreach (var cell in layout.Values)
        {
            if (!sums.ContainsKey(cell.Row))
                sums[cell.Row] = 0;
            sums[cell.Row] += cell.Span;
        }
        return sums;
    }

    /// <summary>
    /// Width of one column in a row: the total width less the gaps between columns, divided by the
    /// column count, which is the row's span sum under RowStretch and Columns otherwise. Example:
    /// 400 wide, gap 12 and 4 columns gives (400-36)/4 = 91, so a span-2 tile gets 91*2+12 = 194. A
    /// stretched row summing 2 gets (400-12)/2 = 194 per column.
    /// </summary>
    private double RowColW(int row, double totalW, double gap, int globalCols, bool rowStretch, Dictionary<int, int> rowSpanSums)
    {
        int cols = rowStretch && rowSpanSums.TryGetValue(row, out var sum) ? sum : globalCols;
        cols = Math.Max(1, cols);
        return Math.Max(0, (totalW - gap * (cols - 1)) / cols);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width falls back to 800 so that column widths stay finite.
        double width = double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width;
        int cols = Math.Max(1, Columns);
        double gap = Gap;
        bool stretch = RowStretch;
        var layout = ComputeLayout();
        var rowSums = stretch ? ComputeRowSpanSums(layout) : new Dictionary<int, int>();
        var rowHeights = new Dictionary<int, double>();

        foreach (var (child, cell) in layout)
        {
            double cellW = RowColW(cell.Row, width, gap, cols, stretch, rowSums) * cell.Span + gap * (cell.Span - 1);
            // Height is unbounded so each tile reports its natural height for its column width.
            child.Measure(new Size(Math.Max(0, cellW), double.PositiveInfinity));
            if (!rowHeights.ContainsKey(cell.Row))
                rowHeights[cell.Row] = 0;
            rowHeights[cell.Row] = Math.Max(rowHeights[cell.Row], child.DesiredSize.Height);
        }

        // Collapsed children are left out of the layout but are still measured at zero.
        foreach (UIElement child in Children)
        {
            if (child.Visibility == Visibility.Collapsed)
                child.Measure(new Size(0, 0));
        }

        double total = 0;
        foreach (var h in rowHeights.Values)
            total += h;
        // Gaps go only between rows, so n rows add n-1 gaps.
        if (rowHeights.Count > 1)
            total += gap * (rowHeights.Count - 1);

        return new Size(width, Math.Max(0, total));
    }

    /// <summary>
    /// Row heights come from each tile's DesiredSize set in the measure pass, while column widths
    /// use the final arranged width.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        int cols = Math.Max(1, Columns);
        double gap = Gap;
        double width = finalSize.Width;
        bool stretch = RowStretch;
        var layout = ComputeLayout();
        var rowSums = stretch ? ComputeRowSpanSums(layout) : new Dictionary<int, int>();
        var rowHeights = new Dictionary<int, double>();

        foreach (var (child, cell) in layout)
        {
            if (!rowHeights.ContainsKey(cell.Row))
                rowHeights[cell.Row] = 0;
            rowHeights[cell.Row] = Math.Max(rowHeights[cell.Row], child.DesiredSize.Height);
        }

        foreach (var (child, cell) in layout)
        {
            double colW = RowColW(cell.Row, width, gap, cols, stretch, rowSums);
            // All columns in a row share colW, so x is the column index times the column width
            // plus the gap.
            double x = cell.Col * (colW + gap);
            double y = 0;
            // Each earlier row adds its height and one gap; TryGetValue yields zero for any row
            // that is absent.
            for (int r = 0; r < cell.Row; r++)
                y += (rowHeights.TryGetValue(r, out var h) ? h : 0) + gap;
            double w = colW * cell.Span + gap * (cell.Span - 1);
            // Every tile in a row is stretched to that row's tallest height.
            double height = rowHeights[cell.Row];
            child.Arrange(new Rect(x, y, Math.Max(0, w), Math.Max(0, height)));
        }

        foreach (UIElement child in Children)
        {
            if (child.Visibility == Visibility.Collapsed)
                child.Arrange(new Rect(0, 0, 0, 0));
        }

        double total = 0;
        foreach (var h in rowHeights.Values)
            total += h;
        if (rowHeights.Count > 1)
            total += gap * (rowHeights.Count - 1);

        return new Size(finalSize.Width, Math.Max(0, total));
    }
}
