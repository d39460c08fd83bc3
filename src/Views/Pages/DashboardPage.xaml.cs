using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using EBD_Ixvito.Services.Analise;
using EBD_Ixvito.Services.Validation;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using CursorEB = System.Windows.Input.Cursor;
using Expander = System.Windows.Controls.Expander;
using File = System.IO.File;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using SWPoint = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace EBD_Ixvito.Views.Pages
{
  internal sealed class TileDragAdorner : Adorner
  {
    private readonly ImageSource _snapshot;
    private readonly double _tileW, _tileH;
    private readonly System.Windows.Point _mouseOffset; // ponto de captura do mouse dentro do tile
    private System.Windows.Point _currentPos;

    public TileDragAdorner(System.Windows.UIElement adornedElement, ImageSource snapshot, double tileW, double tileH, System.Windows.Point mouseOffset)
        : base(adornedElement)
    {
      _snapshot = snapshot;
      _tileW = tileW;
      _tileH = tileH;
      _mouseOffset = mouseOffset;
      // Not hit-testable, so drag-over and drop events reach the tiles underneath instead of this
      // overlay.
      IsHitTestVisible = false;
    }

    /// <summary>
    /// Takes a position in the adorned element's coordinates and only triggers a redraw.
    /// </summary>
    public void Move(System.Windows.Point posOnAdorned)
    {
      _currentPos = posOnAdorned;
      InvalidateVisual();
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
      // draw translucent snapshot under the mouse
      var rect = new System.Windows.Rect(_currentPos.X - _mouseOffset.X, _currentPos.Y - _mouseOffset.Y, _tileW, _tileH);
      // Drawn under the mouse at the captured grab point, so the tile does not jump when dragging
      // starts; e.g. grabbed at (30,20) with the mouse at (200,150), the snapshot's corner lands
      // at (170,130).
      dc.PushOpacity(0.78);
      dc.DrawImage(_snapshot, rect);
      dc.Pop();
      // subtle border
      dc.PushOpacity(0.5);
      // The rectangle is inset by 1 on each side so the 2-pixel pen stays inside the snapshot's
      // bounds.
      dc.DrawRectangle(null, new Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 91, 124, 255)), 2), new System.Windows.Rect(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2));
      dc.Pop();
    }
  }

  internal sealed class TileInsertionAdorner : Adorner
  {
    private System.Windows.Rect _rect;
    private bool _visible;
    private static readonly Brush BarBrush;

    static TileInsertionAdorner()
    {
      BarBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 91, 124, 255));
      // Frozen once and shared by every instance, so each render reuses it without creating a new
      // brush.
      BarBrush.Freeze();
    }

    public TileInsertionAdorner(System.Windows.UIElement adornedElement) : base(adornedElement)
    { IsHitTestVisible = false; }

    public void Show(System.Windows.Rect r)
    {
      _rect = r;
      _visible = true;
      InvalidateVisual();
    }

    public void Hide()
    {
      _visible = false;
      InvalidateVisual();
    }

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
      // Hide keeps the last rectangle; the visibility flag alone decides whether anything is
      // drawn.
      if (!_visible)
        return;
      dc.DrawRectangle(BarBrush, null, _rect);
    }
  }

  public sealed class DesempenhoVM
  {
    public string ProfessorNome { get; set; }
    public string ClasseNome { get; set; } = "";
    public double? FrequenciaMedia { get; set; }
    public string Coluna3 { get; set; } = "—";
    /// <summary>
    /// One decimal place, so 87.456 shows as "87.5%"; a missing average shows a dash instead of 0%.
    /// </summary>
    public string FrequenciaDisplay => FrequenciaMedia.HasValue
        ? $"{FrequenciaMedia.Value:F1}%" : "—";
  }
}
