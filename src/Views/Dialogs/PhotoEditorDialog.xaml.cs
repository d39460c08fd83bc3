/*
 * Lets the user square-crop a photo. A preview image in a crop frame is flipped, zoomed, rotated
 * and panned through render transforms driven by shared fields. On confirm, the same fields are
 * replayed onto a 512-pixel canvas and saved as a JPEG in the temp folder. Most handlers change a
 * field and then call ApplyPreviewTransform, while ExportEditedImage reads the fields once.
 * Callers read EditedFilePath after DialogResult becomes true.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EBD_Ixvito.Views.Dialogs;

public partial class PhotoEditorDialog : Window
{
    /// <summary>
    /// Export divides OutputSize by PreviewSize to map pan offsets. For example, a 42-unit drag in
    /// the preview becomes 42 × 512 / 420 ≈ 51.2 output pixels.
    /// </summary>
    private const int PreviewSize = 420;
    private const int OutputSize = 512;
    private readonly BitmapSource _source;
    private Point _lastMouse;
    private bool _dragging;
    private int _rotation;
    private double _zoom = 1;
    private double _basePreviewScale = 1;
    /// <summary>
    /// Pan is stored in preview units and accumulated from mouse-drag deltas.
    /// </summary>
    private double _panX;
    private double _panY;
    /// <summary>
    /// Each flip field holds 1 or -1 and is multiplied into the scale factors.
    /// </summary>
    private int _flipX = 1;
    private int _flipY = 1;

    /// <summary>
    /// Stays null until BtnUsar_Click exports. After that it holds a unique path in the temp
    /// folder.
    /// </summary>
    public string? EditedFilePath { get; private set; }

    public PhotoEditorDialog(string sourcePath)
    {
        InitializeComponent();
        _source = LoadBitmap(sourcePath);
        PreviewImage.Source = _source;
        ConfigureInitialSize();
        ApplyPreviewTransform();
        Loaded += (_, _) => Services.UiScaleService.Instance.ApplyDialog(this);
    }

    internal static BitmapSource LoadBitmap(string path)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole file during EndInit, so the file is not kept open.
        // IgnoreImageCache makes a reused path load from disk again.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        // The path must be absolute or the Uri constructor throws.
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private void ConfigureInitialSize()
    {
        // Fits the shorter side to PreviewSize so the image covers the square frame. A 1000x800
        // photo gets scale 0.525 and displays at 525x420.
        _basePreviewScale = (double)PreviewSize / Math.Min(_source.PixelWidth, _source.PixelHeight);
        PreviewImage.Width = _source.PixelWidth * _basePreviewScale;
        PreviewImage.Height = _source.PixelHeight * _basePreviewScale;
    }

    private void ApplyPreviewTransform()
    {
        PreviewFlipScale.ScaleX = _flipX;
        PreviewFlipScale.ScaleY = _flipY;
        PreviewZoomScale.ScaleX = _zoom;
        PreviewZoomScale.ScaleY = _zoom;
        PreviewRotate.Angle = _rotation;
        PreviewTranslate.X = _panX;
        PreviewTranslate.Y = _panY;
    }

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Zoom is floored at 1 so the image never shrinks below covering the frame, whatever the
        // slider allows.
        _zoom = Math.Max(1, e.NewValue);
        ApplyPreviewTransform();
    }

    private void QualitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The handler can fire during InitializeComponent, before TbQuality is assigned.
        if (TbQuality != null)
            TbQuality.Text = $"{(int)e.NewValue}%";
    }

    private void BtnRotateLeft_Click(object sender, RoutedEventArgs e)
    {
        // Adding 360 keeps the result non-negative, so 0 becomes 270 rather than -90.
        _rotation = (_rotation - 90 + 360) % 360;
        ApplyPreviewTransform();
    }

    private void BtnRotateRight_Click(object sender, RoutedEventArgs e)
    {
        _rotation = (_rotation + 90) % 360;
        ApplyPreviewTransform();
    }

    private void BtnFlipH_Click(object sender, RoutedEventArgs e)
    {
        _flipX *= -1;
        ApplyPreviewTransform();
    }

    private void BtnFlipV_Click(object sender, RoutedEventArgs e)
    {
        _flipY *= -1;
        ApplyPreviewTransform();
    }

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        _zoom = 1;
        _rotation = 0;
        _flipX = 1;
        _flipY = 1;
        _panX = 0;
        _panY = 0;
        // Setting the slider raises ZoomSlider_ValueChanged, which applies the transform again.
        ZoomSlider.Value = 1;
        ApplyPreviewTransform();
    }

    private void CropFrame_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragging = true;
        // Capturing the mouse keeps move and button-up events arriving even when the pointer
        // leaves the frame.
        _lastMouse = e.GetPosition(CropFrame);
        CropFrame.CaptureMouse();
        Cursor = Cursors.SizeAll;
    }

    private void CropFrame_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_dragging)
            return;

        var pos = e.GetPosition(CropFrame);
        _panX += pos.X - _lastMouse.X;
        _panY += pos.Y - _lastMouse.Y;
        _lastMouse = pos;
        ApplyPreviewTransform();
    }

    private void CropFrame_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragging = false;
        CropFrame.ReleaseMouseCapture();
        Cursor = Cursors.Arrow;
    }

    private void CropFrame_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel event steps by 0.1 regardless of the size of Delta. The slider's ValueChanged
        // handler then updates _zoom.
        var next = ZoomSlider.Value + (e.Delta > 0 ? 0.1 : -0.1);
        ZoomSlider.Value = Math.Clamp(next, ZoomSlider.Minimum, ZoomSlider.Maximum);
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnUsar_Click(object sender, RoutedEventArgs e)
    {
        EditedFilePath = ExportEditedImage();
        DialogResult = true;
        Close();
    }

    private string ExportEditedImage()
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Any area the panned image leaves uncovered stays white, and the clip keeps drawing
            // inside the canvas.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, OutputSize, OutputSize));
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, OutputSize, OutputSize)));

            // Mirrors _basePreviewScale, with OutputSize in place of PreviewSize.
            var scale = (double)OutputSize / Math.Min(_source.PixelWidth, _source.PixelHeight);
            var panScale = OutputSize / (double)PreviewSize;
            var transform = new TransformGroup();
            // The order centres the image at the origin, flips and scales it, rotates it about its
            // centre, then moves it to the canvas centre plus the scaled pan. For a 1000x800 photo
            // at zoom 1, the scale is 0.64, giving 640x512 with 64 pixels cropped from each side.
            transform.Children.Add(new TranslateTransform(-_source.PixelWidth / 2.0, -_source.PixelHeight / 2.0));
            transform.Children.Add(new ScaleTransform(_flipX * _zoom * scale, _flipY * _zoom * scale));
            transform.Children.Add(new RotateTransform(_rotation));
            transform.Children.Add(new TranslateTransform((OutputSize / 2) + (_panX * panScale), (OutputSize / 2) + (_panY * panScale)));
            dc.PushTransform(transform);
            dc.DrawImage(_source, new Rect(0, 0, _source.PixelWidth, _source.PixelHeight));
            // Pops the transform and then the clip, reversing the push order.
            dc.Pop();
            dc.Pop();
        }

        // At 96 DPI, one drawing unit equals one pixel.
        var bitmap = new RenderTargetBitmap(OutputSize, OutputSize, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var file = Path.Combine(Path.GetTempPath(), $"ebd_foto_{Guid.NewGuid():N}.jpg");
        var encoder = new JpegBitmapEncoder { QualityLevel = (int)Math.Round(QualitySlider.Value) };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The stream is disposed when the method returns, after Save has written the file.
        using var stream = File.Create(file);
        encoder.Save(stream);
        return file;
    }
}
