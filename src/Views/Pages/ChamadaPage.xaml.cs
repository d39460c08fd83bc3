using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using SkiaSharp;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
namespace EBD_Ixvito.Views.Pages;

// ─────────────────────────────────────────────────────────────────────────────
//  ChamadaItemUI  –  linha de aluno com colorimetria reativa
// ─────────────────────────────────────────────────────────────────────────────
public class ChamadaItemUI : INotifyPropertyChanged
{
    private StatusPresenca _status;
    private bool _isLocked;

    public int Index { get; set; }

    // Paleta fixa para estados semânticos (independe do tema)
    private static readonly Color CG  = Color.FromArgb(255,  85, 214, 107); // verde status
    private static readonly Color CR  = Color.FromArgb(255, 255,  90, 100); // vermelho status
    private static readonly Color CGBg = Color.FromArgb( 30,  85, 214, 107); // verde bg
    private static readonly Color CRBg = Color.FromArgb( 25, 255,  90, 100); // vermelho bg
    private static readonly Color CTr  = Color.FromArgb(  0,   0,   0,   0); // transparente

    // Neutro tema-reativo
    private static bool IsDark => ThemeService.Instance.IsDark;

    /// <summary>
    /// This is read again every time a brush getter runs. A theme change only shows up once
    /// RefreshTheme raises the brush properties again.
    /// </summary>
    private static Color NavyAvatar => IsDark
        ? Color.FromArgb(255,  55,  78, 120)  // azul-slate no dark
        : Color.FromArgb(255,  75, 110, 165); // azul médio no light

    // Borda neutra mais visível no dark
    private static Color NeutralBorder => IsDark
        ? Color.FromArgb( 60, 130, 150, 180)
        : Color.FromArgb(130, 100, 130, 180);

    // Texto do nome tema-reativo
    private static Color TextCol => IsDark
        ? Color.FromArgb(255, 220, 230, 245)  // branco-azulado no dark
        : Color.FromArgb(255,  25,  38,  62);  // navy escuro no light

    public StatusPresenca Status
    {
        get => _status;
        set
        {
            // There is no equality check. Setting the same status again still raises every visual
            // property and OfertaChanged, so the page totals are recomputed on each assignment.
            _status = value;
            RaiseVisualProps();
            // NOTIFICA: status mudou
            OfertaChanged?.Invoke();
        }
    }
    public bool Presente
    {
        get => Status == StatusPresenca.Presente;
        set
        {
            // respeitar trava — setter nunca deve ignorar isLocked
            if (IsLocked) return;
            // The lock is checked here and in each command, but not in Status itself. Any code
            // that assigns Status directly bypasses IsLocked.
            Status = value ? StatusPresenca.Presente : StatusPresenca.Ausente;
        }
    }

    public string AlunoId    { get; set; } = "";
    public string Nome       { get; set; } = "";
    public string Iniciais   { get; set; } = "";
    public string FreqLabel  { get; set; } = "";

    private string _ofertaStr = "0,00";

    // ── Trava por linha ───────────────────────────────────────────────
    public bool IsLocked
    {
        get => _isLocked;
        // CanEdit is derived from IsLocked, so both are notified together.
        set { _isLocked = value; OnPropertyChanged("IsLocked"); OnPropertyChanged("CanEdit"); }
    }
    public bool CanEdit => !IsLocked;

    // ── Brushes reativos ──────────────────────────────────────────────
    public SolidColorBrush AvatarColor =>
        Status == StatusPresenca.Presente ? new SolidColorBrush(CG) :
        Status == StatusPresenca.Ausente   ? new SolidColorBrush(CR) :
                                             new SolidColorBrush(NavyAvatar);

    /// <summary>
    /// A new brush is created on every read, so a binding picks up the current theme colours after
    /// each notification.
    /// </summary>
    public SolidColorBrush BackgroundColor =>
        Status == StatusPresenca.Presente ? new SolidColorBrush(CGBg) :
        Status == StatusPresenca.Ausente   ? new SolidColorBrush(CRBg) :
                                             new SolidColorBrush(CTr);

    public SolidColorBrush BorderColor =>
        Status == StatusPresenca.Presente ? new SolidColorBrush(CG) :
        Status == StatusPresenca.Ausente   ? new SolidColorBrush(CR) :
                                             new SolidColorBrush(NeutralBorder);

    public SolidColorBrush TextColor => new SolidColorBrush(TextCol);
    /// <summary>
    /// Absent rows are dimmed to 60 percent opacity, and every other state stays fully opaque.
    /// </summary>
    public double TextOpacity      => Status == StatusPresenca.Ausente ? 0.6  : 1.0;

    // Comandos para UI moderna
    public ICommand ToggleCommand { get; }
    public ICommand MarcarPresenteCommand { get; }
    public ICommand MarcarAusenteCommand { get; }
    public ICommand MarcarPendenteCommand { get; }

    public ChamadaItemUI()
    {
        ToggleCommand = new RelayCommand(_ =>
        {
            if (IsLocked) return;
            // The toggle cycles Pendente, then Presente, then Ausente, then back to Pendente. Any
            // status value not listed here also goes to Pendente.
            Status = Status switch
            {
                StatusPresenca.Pendente => StatusPresenca.Presente,
                StatusPresenca.Presente => StatusPresenca.Ausente,
                _ => StatusPresenca.Pendente
            };
        });

        MarcarPresenteCommand = new RelayCommand(_ => { if(!IsLocked) Status = StatusPresenca.Presente; });
        MarcarAusenteCommand = new RelayCommand(_ => { if(!IsLocked) Status = StatusPresenca.Ausente; });
        MarcarPendenteCommand = new RelayCommand(_ => { if(!IsLocked) Status = StatusPresenca.Pendente; });
    }

    /// <summary>
    /// Call this on each row after ThemeService.Instance.IsDark changes, because the theme colours
    /// are computed, not stored.
    /// </summary>
    public void RefreshTheme()
    {
        // Notifica todas as propriedades visuais para a UI re-bindar
        RaiseVisualProps();
    }

    /// <summary>
    /// This covers every property that derives from Status or the theme. Any new derived property
    /// must be added here, or its binding will go stale.
    /// </summary>
    private void RaiseVisualProps()
    {
        OnPropertyChanged("Status");
        OnPropertyChanged("Presente");
        OnPropertyChanged("AvatarColor");
        OnPropertyChanged("BackgroundColor");
        OnPropertyChanged("BorderColor");
        OnPropertyChanged("TextColor");
        OnPropertyChanged("TextOpacity");
    }

    public string OfertaStr
    {
        get => _ofertaStr;
        set
        {
            // There is no validation here, and any text is stored as it is. Oferta reads that text
            // as 0 when it cannot be parsed.
            _ofertaStr = value;
            OnPropertyChanged("OfertaStr");
            // NOTIFICA: oferta mudou
            OfertaChanged?.Invoke();
        }
    }

    public decimal Oferta
    {
        get
        {
            // Accepts either a comma or a dot as the decimal separator, then parses invariantly.
            // For example, "12,50" becomes "12.50", which is 12.50. Text that does not parse gives
            // 0, so the totals never see an error. NumberStyles.Any also allows thousands
            // grouping, but a comma has already been turned into a dot by this point.
            var s = _ofertaStr.Replace(",", ".").Trim();
            return decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
        }
    }

    // Callback chamado sempre que Status ou OfertaStr mudam
    public Action? OfertaChanged { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool>? _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// When no predicate is given, the command can always execute. CanExecuteChanged is never
        /// raised, so the lock is enforced inside the execute actions instead.
        /// </summary>
        public bool CanExecute(object? p) => _canExecute?.Invoke(p!) ?? true;
        public void Execute(object? p) => _execute(p!);
        public event EventHandler? CanExecuteChanged;
    }
