using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using EBD_Ixvito.Views.Pages;

namespace EBD_Ixvito.Views;

/// <summary>
/// Janela principal depois do login: menu das páginas, o Frame que as mostra, igreja e usuário
/// da sessão (o nome da igreja abre os seus dados), sair, o selo de mensagens não lidas, e a
/// atualização automática da página aberta.
/// </summary>
public partial class MainShell : Window
{
    /// <summary>
    /// Uma entrada por página, na ordem do menu; Page é a chave que NavigateToPage recebe.
    /// A primeira é a página inicial.
    /// </summary>
    private static readonly List<NavItem> Menu = new()
    {
        new() { Icon = "🏠", Label = "Dashboard", Page = "Dashboard" },
        new() { Icon = "✔", Label = "Chamada", Page = "Chamada" },
        new() { Icon = "📖", Label = "Lições", Page = "Licoes" },
        new() { Icon = "🎓", Label = "Alunos", Page = "Alunos" },
        new() { Icon = "🏫", Label = "Classes", Page = "Classes" },
        new() { Icon = "👤", Label = "Usuários", Page = "Usuarios" },
        new() { Icon = "🎂", Label = "Faixas etárias", Page = "FaixasEtarias" },
        new() { Icon = "✉", Label = "Mensagens", Page = "Mensagens" },
        new() { Icon = "📊", Label = "Relatórios", Page = "Relatorios" },
        new() { Icon = "💰", Label = "Tesouraria", Page = "Tesouraria" },
        new() { Icon = "📜", Label = "Certificados", Page = "Certificados" },
        new() { Icon = "⚙", Label = "Configurações", Page = "Configuracoes" },
    };

    private readonly DispatcherTimer _autoRefresh = new();
    private string? _paginaAtual;
    private bool _atualizando;
    private bool _saindo;

    public MainShell()
    {
        InitializeComponent();
        // O login abre antes e seria a MainWindow; as páginas procuram o shell nela.
        Application.Current.MainWindow = this;
        UiScaleService.Instance.ApplyRoot(this);

        LstMenu.ItemsSource = Menu;
        AtualizarUsuario();

        SessionService.Instance.UsuarioAtualizado += OnUsuarioAtualizado;
        ApiService.Instance.Unauthorized += OnUnauthorized;
        UiScaleService.Instance.ScaleChanged += OnScaleChanged;
        AutoRefreshService.Instance.ConfigChanged += ConfigurarAutoRefresh;
        NotificacaoService.Instance.ContadorAtualizado += OnContadorAtualizado;
        _autoRefresh.Tick += AutoRefresh_Tick;
        ConfigurarAutoRefresh();

        Loaded += (_, _) =>
        {
            if (UiScaleService.Instance.IsZoomed)
                Dispatcher.BeginInvoke(() => UiScaleService.Instance.ScaleTree(RootShell), DispatcherPriority.Loaded);
            if (Menu.Count > 0) NavigateToPage(Menu[0].Page);
            AtualizarNaoLidas();
        };
        // Os serviços são únicos e vivem mais que a janela: as inscrições saem com ela.
        Closed += (_, _) =>
        {
            _autoRefresh.Stop();
            SessionService.Instance.UsuarioAtualizado -= OnUsuarioAtualizado;
            ApiService.Instance.Unauthorized -= OnUnauthorized;
            UiScaleService.Instance.ScaleChanged -= OnScaleChanged;
            AutoRefreshService.Instance.ConfigChanged -= ConfigurarAutoRefresh;
            NotificacaoService.Instance.ContadorAtualizado -= OnContadorAtualizado;
        };
    }

    /// <summary>O único lugar em que uma chave do menu vira a sua página.</summary>
    public void NavigateToPage(string page)
    {
        Page? destino = page switch
        {
            "Dashboard" => new DashboardPage(),
            "Chamada" => new ChamadaPage(),
            "Licoes" => new LicoesPage(),
            "Alunos" => new AlunosPage(),
            "Classes" => new ClassesPage(),
            "Usuarios" => new ProfessoresPage(),
            "FaixasEtarias" => new FaixasEtariasPage(),
            "Mensagens" => new MensagensPage(),
            "Relatorios" => new RelatoriosPage(),
            "Tesouraria" => new TesourariaPage(),
            "Certificados" => new CertificadosPage(),
            "Configuracoes" => new ConfiguracoesPage(),
            _ => null
        };
        if (destino == null) return;

        _paginaAtual = page;
        MainFrame.Navigate(destino);
        LstMenu.SelectedItem = Menu.FirstOrDefault(m => m.Page == page);
    }

    private void LstMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LstMenu.SelectedItem is NavItem item && item.Page != _paginaAtual)
            NavigateToPage(item.Page);
    }

    private void MainFrame_Navigated(object sender, NavigationEventArgs e)
    {
        // O menu é a navegação: sem histórico, as páginas deixadas não ficam na memória.
        while (MainFrame.CanGoBack) MainFrame.RemoveBackEntry();
        // O Frame não deixa a página herdar fonte e cor de texto da janela: entram pela raiz da
        // página, como a escala.
        if (e.Content is not FrameworkElement pagina) return;
        pagina.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        pagina.SetResourceReference(TextElement.FontFamilyProperty, "AppFontFamily");
        UiScaleService.Instance.ApplyRoot(pagina);
        if (UiScaleService.Instance.IsZoomed)
            Dispatcher.BeginInvoke(() => UiScaleService.Instance.ScaleTree(pagina), DispatcherPriority.Loaded);
    }

    // ---------- Usuário e igreja ----------

    private void OnUsuarioAtualizado() => Dispatcher.Invoke(AtualizarUsuario);

    private void AtualizarUsuario()
    {
        var u = SessionService.Instance.Usuario;
        TbNome.Text = u?.Nome ?? "";
        TbPerfil.Text = u?.PerfilLabel ?? "";
        TbIgreja.Text = u?.IgrejaNome ?? "";
        TbIniciais.Text = string.Concat((u?.Nome ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpper(p[0])));
        var foto = AvatarCache.Get(u?.FotoPerfilUrl ?? u?.FotoPerfil ?? "");
        AvatarEllipse.Fill = foto != null
            ? new ImageBrush(foto) { Stretch = Stretch.UniformToFill }
            : Brushes.Transparent;
    }

    private void BtnIgreja_Click(object sender, RoutedEventArgs e) =>
        new IgrejaConfigDialog { Owner = this }.ShowDialog();

    // ---------- Mensagens não lidas ----------

    private async void AtualizarNaoLidas()
    {
        try { await NotificacaoService.Instance.AtualizarAsync(); }
        catch { /* o selo fica como está até a próxima volta */ }
    }

    private void OnContadorAtualizado(int naoLidas) => Dispatcher.Invoke(() =>
    {
        TbNaoLidas.Text = naoLidas.ToString();
        BadgeNaoLidas.Visibility = naoLidas > 0 ? Visibility.Visible : Visibility.Collapsed;
    });

    // ---------- Sair ----------

    private void BtnSair_Click(object sender, RoutedEventArgs e) => Sair();

    /// <summary>ApiService já limpou a sessão ao receber 401; volta ao login.</summary>
    private void OnUnauthorized() => Dispatcher.BeginInvoke(Sair);

    private void Sair()
    {
        if (_saindo) return;
        _saindo = true;
        SessionService.Instance.Limpar();
        // O login abre antes de fechar, para o programa sempre ter uma janela aberta.
        new LoginView().Show();
        Close();
    }

    // ---------- Escala e atualização automática ----------

    private void OnScaleChanged()
    {
        UiScaleService.Instance.ApplyRoot(this);
        UiScaleService.Instance.ScaleTree(RootShell);
    }

    private void ConfigurarAutoRefresh()
    {
        var cfg = AutoRefreshService.Instance;
        _autoRefresh.Stop();
        _autoRefresh.Interval = TimeSpan.FromSeconds(cfg.IntervalSeconds);
        if (cfg.Enabled) _autoRefresh.Start();
    }

    private async void AutoRefresh_Tick(object? sender, EventArgs e)
    {
        AtualizarNaoLidas();
        // Uma atualização por vez: enquanto a anterior não termina, os tiques passam.
        if (_atualizando || MainFrame.Content is not IRefreshable pagina) return;
        _atualizando = true;
        try { await pagina.RefreshAsync(); }
        catch { /* a próxima volta tenta de novo */ }
        finally { _atualizando = false; }
    }
}
