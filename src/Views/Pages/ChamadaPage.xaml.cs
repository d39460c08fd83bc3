using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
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

/// <summary>
/// Chamada por lição e classe: cada aluno ativo marcado presente ou ausente, com a sua oferta,
/// e os dados da classe (bíblias, revistas, visitantes, anotações). A classe que já enviou mostra
/// o relatório travado; nele só a oferta pode ser corrigida, e para refazer a chamada ela é excluída.
/// Envio, correção e exclusão ficam em ChamadaPage.Envio.cs.
/// </summary>
public partial class ChamadaPage : Page
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    private readonly ObservableCollection<ChamadaItemUI> _linhas = new();

    /// <summary>Relatório da classe escolhida quando a chamada já foi enviada; null enquanto aberta.</summary>
    private string? _relatorioId;

    /// <summary>
    /// Cada carga (classes ou chamada) leva um número; a resposta que chega depois de outra
    /// escolha é descartada e não sobrescreve a tela.
    /// </summary>
    private int _carga;

    public ChamadaPage()
    {
        InitializeComponent();
        ListaAlunos.ItemsSource = _linhas;

        Loaded += async (_, _) =>
        {
            ThemeService.Instance.ThemeChanged += OnThemeChanged;
            await CarregarLicoesAsync();
        };
        Unloaded += (_, _) => ThemeService.Instance.ThemeChanged -= OnThemeChanged;
    }

    // As cores das linhas são calculadas do tema, não guardadas.
    private void OnThemeChanged()
    {
        foreach (var linha in _linhas) linha.RefreshTheme();
    }

    private async Task CarregarLicoesAsync()
    {
        try
        {
            var licoes = ((await ApiService.Instance.ListarLicoes())?.Itens ?? new())
                .OrderBy(l => l.DataAula).ThenBy(l => l.NumeroAula).ToList();
            TbSemLicoes.Visibility = licoes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CmbLicao.ItemsSource = licoes;
            // Vem escolhida a lição de hoje ou a última já dada; sem nenhuma, a primeira.
            CmbLicao.SelectedItem = licoes.LastOrDefault(l => DateTime.TryParse(l.DataAula, out var d) && d.Date <= DateTime.Today)
                                    ?? licoes.FirstOrDefault();
        }
        catch (Exception ex)
        {
            EbdDialog.ShowError("Erro ao carregar as lições: " + ex.Message, "Erro");
        }
    }

    private async void CmbLicao_SelectionChanged(object sender, SelectionChangedEventArgs e) => await CarregarClassesAsync();

    /// <summary>
    /// Status da chamada de cada classe ativa na lição escolhida; <paramref name="manterClasseId"/>
    /// volta a escolher a classe (depois de enviar ou excluir), o que recarrega a sua chamada.
    /// </summary>
    private async Task CarregarClassesAsync(string? manterClasseId = null)
    {
        LstClasses.ItemsSource = null;
        if (CmbLicao.SelectedItem is not LicaoDto licao) return;
        var carga = ++_carga;
        LoadingBar.Visibility = Visibility.Visible;
        try
        {
            var status = await ApiService.Instance.BuscarStatusClasses(licao.Id);
            if (carga != _carga) return;
            // Só PENDENTE quer dizer sem chamada; qualquer outro status é chamada enviada.
            var classes = (status?.Itens ?? new()).Select(c => new ClasseStatusVM
            {
                ClasseId = c.ClasseId,
                ClasseNome = c.ClasseNome,
                ProfessorNome = c.ProfessorNome ?? "",
                StatusLabel = string.Equals(c.Status, "PENDENTE", StringComparison.OrdinalIgnoreCase) ? "PENDENTE" : "CONCLUÍDA"
            }).ToList();
            LstClasses.ItemsSource = classes;
            LstClasses.SelectedItem = classes.FirstOrDefault(c => c.ClasseId == manterClasseId);
        }
        catch (Exception ex)
        {
            if (carga == _carga) EbdDialog.ShowError("Erro ao carregar as classes: " + ex.Message, "Erro");
        }
        finally
        {
            if (carga == _carga) LoadingBar.Visibility = Visibility.Collapsed;
        }
    }

    private async void LstClasses_SelectionChanged(object sender, SelectionChangedEventArgs e) => await CarregarChamadaAsync();

    /// <summary>
    /// Classe pendente: os alunos ativos, para marcar. Classe enviada: o relatório dela, travado.
    /// </summary>
    private async Task CarregarChamadaAsync()
    {
        LimparChamada();
        if (CmbLicao.SelectedItem is not LicaoDto licao || LstClasses.SelectedItem is not ClasseStatusVM classe) return;
        var carga = ++_carga;
        var enviada = classe.StatusLabel != "PENDENTE";
        LoadingBar.Visibility = Visibility.Visible;
        try
        {
            List<ChamadaAlunoItem> alunos;
            if (enviada)
            {
                var det = (await ApiService.Instance.BuscarRelatorioDetalhe(licao.Id, classe.ClasseId))?.Item;
                if (carga != _carga || det == null) return;
                _relatorioId = det.RelatorioId;
                alunos = det.Chamada.Select(c => new ChamadaAlunoItem
                {
                    AlunoId = c.AlunoId, Nome = c.AlunoNome, Iniciais = new AlunoDto { Nome = c.AlunoNome }.Iniciais, Presente = c.Presente
                }).ToList();
                TxtBiblias.Text = det.QtdBiblias.ToString();
                TxtRevistas.Text = det.QtdRevistas.ToString();
                TxtVisitantes.Text = det.QtdVisitantes.ToString();
                TxtAnotacoes.Text = det.Anotacoes ?? "";
                TxtOfertaCorrigida.Text = det.ValorOferta.ToString("0.00", PtBr);
            }
            else
            {
                var resp = await ApiService.Instance.ListarAlunos(classe.ClasseId, "ativos");
                if (carga != _carga) return;
                alunos = (resp?.Itens ?? new()).OrderBy(a => a.Nome)
                    .Select(a => new ChamadaAlunoItem { AlunoId = a.Id, Nome = a.Nome, Iniciais = a.Iniciais }).ToList();
            }

            foreach (var a in alunos)
            {
                // Status direto: o setter Presente respeita a trava, e a linha enviada já nasce travada.
                var linha = new ChamadaItemUI
                {
                    Index = _linhas.Count + 1, AlunoId = a.AlunoId, Nome = a.Nome, Iniciais = a.Iniciais,
                    Status = enviada ? (a.Presente ? StatusPresenca.Presente : StatusPresenca.Ausente) : StatusPresenca.Pendente,
                    OfertaStr = a.Oferta.ToString("0.00", PtBr),
                    IsLocked = enviada
                };
                linha.OfertaChanged = AtualizarTotais;
                _linhas.Add(linha);
            }

            TbClasse.Text = classe.ClasseNome;
            TbSituacao.Text = enviada
                ? "Chamada enviada e travada. A oferta da classe pode ser corrigida; para refazer a chamada, exclua-a."
                : alunos.Count == 0 ? "Esta classe não tem alunos ativos."
                : "Clique no aluno ou use os botões para marcar presente ou ausente, e envie a chamada.";
            TxtBiblias.IsReadOnly = TxtRevistas.IsReadOnly = TxtVisitantes.IsReadOnly = TxtAnotacoes.IsReadOnly = enviada;
            PainelEnviar.Visibility = enviada ? Visibility.Collapsed : Visibility.Visible;
            PainelEnviado.Visibility = enviada ? Visibility.Visible : Visibility.Collapsed;
            TbTotalOferta.Visibility = enviada ? Visibility.Collapsed : Visibility.Visible;
            AtualizarTotais();
            TbSemClasse.Visibility = Visibility.Collapsed;
            PainelChamada.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            if (carga == _carga) EbdDialog.ShowError("Erro ao carregar a chamada: " + ex.Message, "Erro");
        }
        finally
        {
            if (carga == _carga) LoadingBar.Visibility = Visibility.Collapsed;
        }
    }

    private void LimparChamada()
    {
        _linhas.Clear();
        _relatorioId = null;
        TxtBiblias.Text = TxtRevistas.Text = TxtVisitantes.Text = "0";
        TxtAnotacoes.Text = TxtOfertaCorrigida.Text = "";
        PainelChamada.Visibility = Visibility.Collapsed;
        TbSemClasse.Visibility = Visibility.Visible;
    }

    /// <summary>Só a oferta de quem está presente entra no total da classe.</summary>
    private decimal TotalOferta() => _linhas.Where(l => l.Presente).Sum(l => l.Oferta);

    // Chamado por cada linha quando o status ou a oferta muda.
    private void AtualizarTotais()
    {
        TbPresentes.Text = $"{_linhas.Count(l => l.Status == StatusPresenca.Presente)} presentes";
        TbAusentes.Text = $"{_linhas.Count(l => l.Status == StatusPresenca.Ausente)} ausentes";
        var pendentes = _linhas.Count(l => l.Status == StatusPresenca.Pendente);
        TbPendentes.Text = pendentes > 0 ? $"{pendentes} sem marcação" : "";
        TbTotalOferta.Text = "Oferta: " + TotalOferta().ToString("C", PtBr);
    }
}


// ─────────────────────────────────────────────────────────────────────────────
//  ChamadaItemUI  –  linha de aluno com colorimetria reativa
// ─────────────────────────────────────────────────────────────────────────────
public class ChamadaItemUI : INotifyPropertyChanged
{
    private StatusPresenca _status;
    private bool _isLocked;

    public int Index { get; set; }

    // Paleta fixa para estados semânticos (independe do tema)
    private static readonly Color Green = Color.FromArgb(255,  85, 214, 107); // verde status
    private static readonly Color Red = Color.FromArgb(255, 255,  90, 100); // vermelho status
    private static readonly Color GreenBg = Color.FromArgb( 30,  85, 214, 107); // verde bg
    private static readonly Color RedBg = Color.FromArgb( 25, 255,  90, 100); // vermelho bg
    private static readonly Color Transparent = Color.FromArgb(  0,   0,   0,   0); // transparente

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
        Status == StatusPresenca.Presente ? new SolidColorBrush(Green) :
        Status == StatusPresenca.Ausente   ? new SolidColorBrush(Red) :
                                             new SolidColorBrush(NavyAvatar);

    /// <summary>
    /// A new brush is created on every read, so a binding picks up the current theme colours after
    /// each notification.
    /// </summary>
    public SolidColorBrush BackgroundColor =>
        Status == StatusPresenca.Presente ? new SolidColorBrush(GreenBg) :
        Status == StatusPresenca.Ausente   ? new SolidColorBrush(RedBg) :
                                             new SolidColorBrush(Transparent);

    public SolidColorBrush BorderColor =>
        Status == StatusPresenca.Presente ? new SolidColorBrush(Green) :
        Status == StatusPresenca.Ausente   ? new SolidColorBrush(Red) :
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
            // With a comma, dots are thousands separators, as the pt-BR text the page writes:
            // "1.234,50" becomes "1234.50" and "12,50" becomes "12.50". Without one, "12.50" is
            // 12.50. Text that does not parse gives 0, so the totals never see an error.
            var s = _ofertaStr.Trim();
            s = s.Contains(',') ? s.Replace(".", "").Replace(",", ".") : s;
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
