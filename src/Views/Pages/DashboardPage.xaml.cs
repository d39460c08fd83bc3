/*
 * Builds the home dashboard: it fills summary cards from the API and lets the user reorder those
 * cards by dragging them. CarregarAsync starts all requests together, waits for every one, then
 * hands the results to MostrarFrequencia and MostrarSaude and binds the birthday and per-class
 * lists. The saved card order is read once in the constructor, kept in _ordem, applied through
 * TilePanel and rewritten after each drop. The drag flow runs from the mouse-down handler to the
 * mouse-move handler, which starts DoDragDrop, and then to DragOver and Drop, sharing the
 * _pressionado, _arrastando and _destino fields. Two adorners draw the dragged image and the
 * insertion bar.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using EBD_Ixvito.Views.Controls;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Drawing;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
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
using System.Windows.Media.Imaging;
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
  /// <summary>
  /// Página inicial: cartões (TileId) dispostos pelo TilePanel, reordenados arrastando e soltando;
  /// a ordem fica em %LocalAppData%\EBD Ixvito\dashboard.json. Os atalhos abrem as outras páginas
  /// pelo MainShell e o Relatórios pelas intenções Pending*.
  /// </summary>
  public partial class DashboardPage : Page, IRefreshable
  {
    private static readonly string OrdemArquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EBD Ixvito", "dashboard.json");

    /// <summary>
    /// Maps each TileId to its card element. AplicarOrdem looks up every id in _ordem here, so each
    /// enum value needs a card in Tiles.Children.
    /// </summary>
    private readonly Dictionary<TileId, FrameworkElement> _tiles = new();
    private readonly List<TileId> _ordem;
    private readonly int _ano = DateTime.Now.Year;
    /// <summary>
    /// Quarter from the month, 1 to 4; for example May gives (5-1)/3+1 = 2.
    /// </summary>
    private readonly int _trim = (DateTime.Now.Month - 1) / 3 + 1;
    /// <summary>
    /// Set by MostrarFrequencia; stays null when no lesson of the current quarter matches, which
    /// disables the shortcut button.
    /// </summary>
    private string? _ultimaLicaoId;

    // Arraste: o cartão sob o mouse ao apertar, o ponto onde foi pego e o destino atual.
    private FrameworkElement? _pressionado;
    private SWPoint _inicio, _pegaEm;
    private TileId? _arrastando;
    private (TileId Alvo, bool Depois)? _destino;
    private TileDragAdorner? _fantasma;
    private TileInsertionAdorner? _barra;

    public DashboardPage()
    {
      // The cards must exist before their Tag values are read, and _tiles must be filled before
      // AplicarOrdem uses it.
      InitializeComponent();
      // Cada cartão diz no Tag qual TileId é.
      foreach (FrameworkElement tile in Tiles.Children)
        _tiles[Enum.Parse<TileId>((string)tile.Tag)] = tile;
      _ordem = LerOrdem();
      AplicarOrdem();
      TbTrimestre.Text = $"{_trim}º Trimestre de {_ano}";
      // Loaded can fire again whenever the page re-enters the visual tree, so the data is reloaded
      // each time.
      Loaded += async (_, _) => await CarregarAsync();
    }

    public Task RefreshAsync() => CarregarAsync();

    // ---------- Dados ----------

    private async Task CarregarAsync()
    {
      TbCarregando.Visibility = Visibility.Visible;
      try
      {
        var api = ApiService.Instance;
        var resumoTask = api.GetAnalyticsResumo();
        var freqTask = api.GetAnalyticsFrequencia(_ano, _trim);
        var faltososTask = api.GetAnalyticsAlunosFaltosos(_ano, _trim);
        var saudeTask = api.GetAnalyticsSaude();
        var alunosTask = api.ListarAlunos();
        var statsTask = api.GetAnalyticsClasses();
        var classesTask = api.ListarClasses();
        var licoesTask = api.ListarLicoes();
        // If any request throws, WhenAll rethrows, and the catch below shows one error with none
        // of the cards updated; a null response instead leaves "—" or empty lists.
        await Task.WhenAll(resumoTask, freqTask, faltososTask, saudeTask, alunosTask, statsTask, classesTask, licoesTask);

        var resumo = resumoTask.Result?.Item;
        TbKpiAlunos.Text = resumo?.TotalAlunos.ToString() ?? "—";
        TbKpiClasses.Text = resumo?.TotalClasses.ToString() ?? "—";
        TbKpiProfessores.Text = resumo?.TotalProfessores.ToString() ?? "—";
        TbKpiLicoes.Text = resumo?.TotalLicoesTrimestre.ToString() ?? "—";

        MostrarFrequencia(freqTask.Result?.Item, faltososTask.Result?.Itens ?? new(), licoesTask.Result?.Itens ?? new());
        MostrarSaude(saudeTask.Result?.Item);

        // Hoje primeiro, depois pela data; AniversarioNaSemana olha os próximos 7 dias.
        var aniversariantes = (alunosTask.Result?.Itens ?? new())
            .Where(a => a.AniversarioHoje || a.AniversarioNaSemana)
            .OrderByDescending(a => a.AniversarioHoje)
            .ThenBy(a => DateTime.TryParse(a.DataNascimento, out var d) ? d.Month * 100 + d.Day : 0)
            .ToList();
        LstAniversariantes.ItemsSource = aniversariantes;
        TbAnivVazio.Visibility = aniversariantes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // O professor vem da lista de classes; a frequência e os alunos, da análise do trimestre.
        var classes = classesTask.Result?.Itens ?? new();
        var linhas = (statsTask.Result?.Itens ?? new()).Select(s => new DesempenhoVM
        {
          ClasseNome = s.ClasseNome,
          ProfessorNome = classes.FirstOrDefault(c => c.Id == s.ClasseId)?.PrimeiroProfessorNome is { Length: > 0 } p ? p : "—",
          FrequenciaMedia = s.FrequenciaMedia,
          TotalAlunos = s.TotalAlunos.ToString()
        }).OrderByDescending(d => d.FrequenciaMedia ?? -1).ToList();
        LstDesempenho.ItemsSource = linhas;
        TbDesempenhoVazio.Visibility = linhas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
      }
      catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
      finally { TbCarregando.Visibility = Visibility.Collapsed; }
    }

    private void MostrarFrequencia(AnalyticsFrequenciaDto? freq, List<AnalyticsAlunosFaltososDto> faltosos, List<LicaoDto> licoes)
    {
      var aulas = freq?.Licoes.OrderBy(l => l.NumeroAula).ToList() ?? new();
      TbFreqMedia.Text = freq == null ? "—" : $"{freq.MediaGeral:F1}%";
      TbFreqDetalhe.Text = freq == null ? "" : $"{freq.TotalPresencas} presenças · {freq.TotalAusencias} ausências · {aulas.Count} lições com chamada";

      // Barras de 0 a 80 px (100%), cor pela faixa: ≥75 verde, ≥50 âmbar, <50 vermelho.
      FreqBarras.Children.Clear();
      // Height is the percentage times 0.8 with a 2 px floor, so 62.5% gives a 50 px amber bar and
      // 0% still shows a sliver.
      foreach (var l in aulas)
        FreqBarras.Children.Add(new Border
        {
          Width = 14,
          Height = Math.Max(2, l.Percentual * 0.8),
          Margin = new Thickness(0, 0, 4, 0),
          CornerRadius = new CornerRadius(3),
          VerticalAlignment = VerticalAlignment.Bottom,
          Background = (Brush)FindResource(l.Percentual >= 75 ? "SuccessBrush" : l.Percentual >= 50 ? "WarningBrush" : "DangerBrush"),
          ToolTip = $"Lição {l.NumeroAula}: {l.Percentual:F1}%"
        });

      // Adds up the student lists of every entry, so the button shows a total rather than a count
      // of entries.
      var totalFaltosos = faltosos.Sum(c => c.Alunos.Count);
      BtnExcessoFaltas.Content = $"{totalFaltosos} aluno(s) com excesso de faltas ›";
      BtnExcessoFaltas.Visibility = totalFaltosos > 0 ? Visibility.Visible : Visibility.Collapsed;

      // A última lição com chamada, que o Relatórios lista no trimestre atual.
      var ultima = aulas.LastOrDefault();
      // aulas is sorted by lesson number, so this is the highest-numbered lesson. The lesson list
      // is matched by that number and by a DataAula inside the current year and quarter; lessons
      // from other quarters that reuse the number are skipped.
      _ultimaLicaoId = ultima == null ? null : licoes.FirstOrDefault(l => l.NumeroAula == ultima.NumeroAula
          && DateTime.TryParse(l.DataAula, out var d) && d.Year == _ano && (d.Month - 1) / 3 + 1 == _trim)?.Id;
      BtnUltimaLicao.IsEnabled = _ultimaLicaoId != null;
    }

    private void MostrarSaude(AnalyticsSaudeDto? saude)
    {
      TbSaudeScore.Text = saude == null ? "—" : saude.ScoreGeral.ToString();
      TbSaudeNivel.Text = saude?.Classificacao ?? "";
      // The badge is hidden when the classification is null or empty; its colour is left unchanged
      // when saude is null.
      BadgeSaude.Visibility = string.IsNullOrEmpty(saude?.Classificacao) ? Visibility.Collapsed : Visibility.Visible;
      if (saude != null)
        BadgeSaude.Background = (Brush)FindResource(saude.Score >= 75 ? "SuccessBrush" : saude.Score >= 50 ? "WarningBrush" : "DangerBrush");
      TbSaudeFreq.Text = saude == null ? "—" : $"{saude.FrequenciaGeral:F1}%";
      TbSaudeRetencao.Text = saude == null ? "—" : $"{saude.Retencao:F1}%";
      TbSaudeMomentum.Text = saude == null ? "—" : $"{saude.Crescimento:F0}";
      // At most three suggested actions; a null saude binds null, which leaves the list empty.
      LstSaudeAcoes.ItemsSource = saude?.AcoesSugeridas.Take(3).ToList();
    }

    // ---------- Atalhos ----------

    private void Navegar(string pagina)
    {
      // Does nothing when the page is not hosted in a MainShell.
      if (Window.GetWindow(this) is MainShell shell)
        shell.NavigateToPage(pagina);
    }

    /// <summary>
    /// Deixa as intenções para o Relatórios, que as aplica e zera depois de carregar.
    /// </summary>
    private void AbrirRelatorios(string? tab = null, string? analise = null, bool saude = false, bool faltas = false, string? licaoId = null)
    {
      // All five intents are written on every call, so values that were not passed are reset to
      // null or false and nothing from an earlier shortcut carries over.
      RelatoriosPage.PendingTab = tab;
      RelatoriosPage.PendingAnalise = analise;
      RelatoriosPage.PendingScrollSaude = saude;
      RelatoriosPage.PendingScrollExcessoFaltas = faltas;
      RelatoriosPage.PendingLicaoId = licaoId;
      Navegar("Relatorios");
    }

    private void BtnPagina_Click(object sender, RoutedEventArgs e) => Navegar((string)((FrameworkElement)sender).Tag);

    private void BtnAnalise_Click(object sender, RoutedEventArgs e) =>
        AbrirRelatorios("Analises", (string)((FrameworkElement)sender).Tag);

    private void BtnSaude_Click(object sender, RoutedEventArgs e) => AbrirRelatorios("Analises", "RESUMO_GERAL", saude: true);

    private void BtnExcessoFaltas_Click(object sender, RoutedEventArgs e) => AbrirRelatorios("Analises", "FREQUENCIA", faltas: true);

    private void BtnTrimestre_Click(object sender, RoutedEventArgs e) => AbrirRelatorios("Trimestre");

    private void BtnUltimaLicao_Click(object sender, RoutedEventArgs e) => AbrirRelatorios(licaoId: _ultimaLicaoId);

    private void BtnAniversariantes_Click(object sender, RoutedEventArgs e) =>
        new AniversariantesDialog { Owner = Window.GetWindow(this) }.ShowDialog();

    // ---------- Ordem dos cartões ----------

    /// <summary>
    /// Nomes do TileId na ordem salva; nomes desconhecidos são ignorados e os cartões que o arquivo
    /// não cita (ou sem arquivo) vêm depois, na ordem do enum.
    /// </summary>
    private static List<TileId> LerOrdem()
    {
      var ordem = new List<TileId>();
      try
      {
        // An exception from reading or deserializing happens before anything is added, so a bad
        // file yields the plain enum order. Example with an enum A, B, C: a file ["B","A","X","B"]
        // gives B, A, then C.
        if (File.Exists(OrdemArquivo))
          foreach (var nome in JsonSerializer.Deserialize<List<string>>(File.ReadAllText(OrdemArquivo)) ?? new())
            if (Enum.TryParse<TileId>(nome, out var id) && Enum.IsDefined(id) && !ordem.Contains(id))
              ordem.Add(id);
      }
      catch { /* arquivo ilegível: ordem padrão */ }
      ordem.AddRange(Enum.GetValues<TileId>().Except(ordem));
      return ordem;
    }

    private void SalvarOrdem()
    {
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(OrdemArquivo)!);
        // Stored as names rather than numbers, so LerOrdem can still match them after the enum's
        // values change.
        File.WriteAllText(OrdemArquivo, JsonSerializer.Serialize(_ordem.Select(t => t.ToString())));
      }
      catch { /* persistência é best-effort */ }
    }

    private void AplicarOrdem()
    {
      // The index is the card's position for TilePanel; cards are not moved in Children.
      for (int i = 0; i < _ordem.Count; i++)
        TilePanel.SetTileOrder(_tiles[_ordem[i]], i);
    }

    // ---------- Arrastar e soltar ----------

    private void Tile_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // Os botões do cartão continuam clicáveis: o arraste começa fora deles.
      var tile = (FrameworkElement)sender;
      // Null here means the press began on a button, so the move handler never starts a drag for
      // it.
      _pressionado = DentroDeBotao(e.OriginalSource as DependencyObject, tile) ? null : tile;
      _inicio = e.GetPosition(Tiles);
      // Offset of the grab point inside the card, which lets the ghost keep the same offset under
      // the cursor.
      _pegaEm = e.GetPosition(tile);
    }

    private void Tile_PreviewMouseMove(object sender, MouseEventArgs e)
    {
      if (_pressionado == null || e.LeftButton != MouseButtonState.Pressed) return;
      var pos = e.GetPosition(Tiles);
      // The drag starts only once the pointer passes the system threshold on either axis, so
      // ordinary clicks on the card stay clicks.
      if (Math.Abs(pos.X - _inicio.X) < SystemParameters.MinimumHorizontalDragDistance
          && Math.Abs(pos.Y - _inicio.Y) < SystemParameters.MinimumVerticalDragDistance) return;

      var tile = _pressionado;
      // Cleared first, so one press starts at most one drag even though mouse-move events keep
      // arriving.
      _pressionado = null;
      // Reverse lookup from the element to its TileId.
      var id = _tiles.First(t => t.Value == tile).Key;
      _arrastando = id;
      var camada = AdornerLayer.GetAdornerLayer(Tiles);
      // Without an adorner layer there is no ghost or bar, but the drag still works because
      // DragOver and Drop use null-conditional calls.
      if (camada != null)
      {
        _fantasma = new TileDragAdorner(Tiles, Retrato(tile), tile.ActualWidth, tile.ActualHeight, _pegaEm);
        _barra = new TileInsertionAdorner(Tiles);
        camada.Add(_fantasma);
        camada.Add(_barra);
        _fantasma.Move(pos);
      }
      // Dims the source card while it is being dragged.
      tile.Opacity = 0.4;
      try
      {
        // Só volta quando o botão é solto (Drop trata a nova ordem).
        DragDrop.DoDragDrop(tile, new DataObject(nameof(TileId), id.ToString()), DragDropEffects.Move);
      }
      finally
      {
        // Runs after a drop or a cancel, restoring the card and clearing all drag state so a later
        // DragOver rejects stray data.
        tile.Opacity = 1;
        if (camada != null)
        {
          camada.Remove(_fantasma);
          camada.Remove(_barra);
        }
        _fantasma = null;
        _barra = null;
        _arrastando = null;
        _destino = null;
      }
    }

    /// <summary>
    /// O destino é o cartão sob o mouse: metade esquerda insere antes dele, direita depois; a
    /// barra fica no meio do espaço entre os cartões.
    /// </summary>
    private void Tiles_DragOver(object sender, DragEventArgs e)
    {
      e.Handled = true;
      if (_arrastando is not { } origem)
      {
        // Data not started by this page, such as files from outside, is refused.
        e.Effects = DragDropEffects.None;
        return;
      }
      e.Effects = DragDropEffects.Move;
      var pos = e.GetPosition(Tiles);
      _fantasma?.Move(pos);
      _destino = null;
      foreach (var (id, tile) in _tiles)
      {
        // Pointing at the dragged card itself or at a hidden card gives no target.
        if (id == origem || !tile.IsVisible) continue;
        // Bounds converted into the panel's coordinates, the same space as pos.
        var r = tile.TransformToAncestor(Tiles).TransformBounds(new Rect(tile.RenderSize));
        if (!r.Contains(pos)) continue;
        var depois = pos.X > r.Left + r.Width / 2;
        _destino = (id, depois);
        // A 4 px bar centred in the gap; for example r.Right = 300 and Gap = 16 put it from 306 to
        // 310.
        _barra?.Show(new Rect((depois ? r.Right + Tiles.Gap / 2 : r.Left - Tiles.Gap / 2) - 2, r.Top, 4, r.Height));
        return;
      }
      // Pointer over a gap or empty space leaves _destino null, so a drop there changes nothing.
      _barra?.Hide();
    }

    private void Tiles_Drop(object sender, DragEventArgs e)
    {
      e.Handled = true;
      if (_arrastando is not { } origem || _destino is not { } destino) return;
      _ordem.Remove(origem);
      // IndexOf runs after the removal. Example: [A,B,C,D], with A dropped on the right half of C,
      // becomes [B,C,D], then C at index 1 plus 1 inserts at 2, giving [B,C,A,D].
      _ordem.Insert(_ordem.IndexOf(destino.Alvo) + (destino.Depois ? 1 : 0), origem);
      AplicarOrdem();
      SalvarOrdem();
    }

    private static bool DentroDeBotao(DependencyObject? d, DependencyObject tile)
    {
      // Uses the visual parent for Visual elements and the logical parent otherwise, since content
      // elements such as a Run in a TextBlock are not Visuals. The walk stops at the card, so
      // buttons outside it do not count.
      for (; d != null && d != tile; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        if (d is ButtonBase) return true;
      return false;
    }

    /// <summary>
    /// Imagem do cartão para o fantasma; pintado por um VisualBrush para sair sem a posição que o
    /// cartão tem no painel.
    /// </summary>
    private static ImageSource Retrato(FrameworkElement tile)
    {
      var visual = new DrawingVisual();
      using (var dc = visual.RenderOpen())
        dc.DrawRectangle(new VisualBrush(tile), null, new Rect(0, 0, tile.ActualWidth, tile.ActualHeight));
      // RenderTargetBitmap needs positive dimensions, hence the 1 px minimum; 96 DPI maps one
      // pixel to one device-independent unit.
      var bmp = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(tile.ActualWidth)),
          Math.Max(1, (int)Math.Ceiling(tile.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
      bmp.Render(visual);
      return bmp;
    }
  }

  /// <summary>
  /// Draws a translucent image of the dragged card that follows the cursor over the panel.
  /// </summary>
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
      // Keeps the ghost from being hit-tested, so drag events reach the cards beneath it.
      IsHitTestVisible = false;
    }

    /// <summary>
    /// Takes a point in the adorned panel's coordinates and redraws.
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
      dc.PushOpacity(0.78);
      dc.DrawImage(_snapshot, rect);
      dc.Pop();
      // subtle border
      dc.PushOpacity(0.5);
      // Inset by 1 px so the 2 px pen stays inside the card's area.
      dc.DrawRectangle(null, new Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 91, 124, 255)), 2), new System.Windows.Rect(rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2));
      dc.Pop();
    }
  }

  /// <summary>
  /// Draws the vertical bar that marks where the dragged card will be inserted.
  /// </summary>
  internal sealed class TileInsertionAdorner : Adorner
  {
    private System.Windows.Rect _rect;
    private bool _visible;
    private static readonly Brush BarBrush;

    static TileInsertionAdorner()
    {
      BarBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 91, 124, 255));
      // Frozen, so the one shared brush cannot be changed and WPF can skip tracking changes to it.
      BarBrush.Freeze();
    }

    public TileInsertionAdorner(System.Windows.UIElement adornedElement) : base(adornedElement)
    { IsHitTestVisible = false; }

    /// <summary>
    /// The rectangle is in the adorned panel's coordinates, as computed in Tiles_DragOver.
    /// </summary>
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
      // While hidden, nothing is drawn, but the last rectangle is kept for the next Show.
      if (!_visible)
        return;
      dc.DrawRectangle(BarBrush, null, _rect);
    }
  }

  /// <summary>
  /// One row of the per-class list, built in CarregarAsync and sorted by FrequenciaMedia.
  /// </summary>
  public sealed class DesempenhoVM
  {
    /// <summary>
    /// Always set by CarregarAsync, with "—" when no professor name is found.
    /// </summary>
    public string ProfessorNome { get; set; }
    public string ClasseNome { get; set; } = "";
    public double? FrequenciaMedia { get; set; }
    public string TotalAlunos { get; set; } = "—";
    /// <summary>
    /// One decimal place in the current culture, so 87.25 shows as 87.3 with a percent sign; null
    /// shows "—".
    /// </summary>
    public string FrequenciaDisplay => FrequenciaMedia.HasValue
        ? $"{FrequenciaMedia.Value:F1}%" : "—";
  }
}
