/*
 * Code-behind for the settings page. It fills the profile fields from the session user and passes
 * each button, checkbox and combo box change to a singleton service: UI scale, theme, saved login,
 * auto-refresh, updates and the API. Account changes (photo, subscription) go to ApiService first.
 * They are then copied into SessionService.Instance.Usuario and saved with SalvarUsuario, so the
 * session matches the server. The constructor fills the fields, syncs the controls from the
 * services, starts the subscription load without awaiting it, and sets up auto-refresh last. The
 * legal texts are constants that are shown in a modal dialog.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using EBD_Ixvito.Views.Dialogs;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace EBD_Ixvito.Views.Pages;

public partial class ConfiguracoesPage : Page
{
    /// <summary>
    /// Scale change per click. At 100 on the label, 0.05 is five points, so 1.00 becomes 0.95 and
    /// the label shows "95%".
    /// </summary>
    private const double PassoFonte = 0.05;

    public ConfiguracoesPage()
    {
        // Must run before any named control such as TbNome is touched, because those fields are
        // only assigned by InitializeComponent.
        InitializeComponent();

        // Usuario may be null. The profile text blocks then keep their XAML values, and the later
        // calls use null-safe fallbacks: no avatar and an inactive subscription.
        var u = SessionService.Instance.Usuario;
        if (u != null)
        {
            TbNome.Text    = u.Nome;
            TbEmail.Text   = u.Email;
            TbPerfil.Text  = u.PerfilLabel;
            // Initials come from the first two non-empty words of the name, each first letter
            // upper-cased. For example, "maria  da silva" splits into three words, takes "maria"
            // and "da", and gives "MD". A one-word name gives a single letter.
            TbInitials.Text = string.Join("",
                u.Nome.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => p[0].ToString().ToUpper()));
        }

        AtualizarBotoesTema();
        AtualizarNivelFonte();
        // When there is no user, a null path hides the remove button and leaves the ellipse
        // transparent.
        CarregarAvatar(u?.FotoPerfilUrl);

        // Setting IsChecked in code does not raise Click, so this only mirrors the stored
        // preference and writes nothing back.
        ChkSalvarLogin.IsChecked = LoginPrefsService.Instance.Enabled;

        var versao = UpdateService.VersaoAtual;
        TbVersaoAtual.Text  = $"Versão atual: {versao}";
        TbVersaoSobre.Text  = $"{versao} — Desktop";

        // Shows the cached session flag at once so the badge is not empty while the request runs.
        // CarregarAssinaturaAsync overwrites it when the API answers.
        AtualizarStatusAssinatura(u?.AssinaturaAtiva ?? false);
        // Not awaited, so the constructor returns at once. The method catches its own exceptions,
        // so the discarded task cannot fault unseen.
        _ = CarregarAssinaturaAsync();
        // Kept last because it sets _autoRefreshInit only after the interval combo box has its
        // items and selection.
        InicializarAutoRefresh();
    }

    /// <summary>
    /// Stays false while InicializarAutoRefresh fills CmbIntervalo. This keeps the selection
    /// changes made during setup from calling SetInterval with a value that did not come from the
    /// user.
    /// </summary>
    private bool _autoRefreshInit;

    /// <summary>
    /// A null (indeterminate) IsChecked counts as false.
    /// </summary>
    private void ChkSalvarLogin_Click(object sender, RoutedEventArgs e)
        => LoginPrefsService.Instance.SetEnabled(ChkSalvarLogin.IsChecked == true);

    // ---------- Foto de perfil ----------

    private void CarregarAvatar(string? imagePathOrUrl)
    {
        // The remove button depends only on whether a path or URL was given, not on whether
        // AvatarCache could load it.
        bool temFoto = !string.IsNullOrWhiteSpace(imagePathOrUrl);
        BtnRemoverFoto.Visibility = temFoto ? Visibility.Visible : Visibility.Collapsed;

        // A null result from the cache, for a missing or unloadable image, gives a transparent
        // fill instead of an ImageBrush.
        var imagem = AvatarCache.Get(imagePathOrUrl);
        // UniformToFill keeps the aspect ratio and crops the overflow, so a non-square photo still
        // fills the circle.
        AvatarEllipse.Fill = imagem == null
            ? Brushes.Transparent
            : new ImageBrush(imagem) { Stretch = Stretch.UniformToFill };
    }

    /// <summary>
    /// An async void event handler. Every failure after the file picker is caught below so it
    /// cannot escape to the dispatcher.
    /// </summary>
    private async void AvatarPicker_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title  = "Selecionar foto de perfil",
            Filter = "Imagens (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp"
        };
        // Cancelling the picker returns before the try, so no state or loading bar changes.
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The chosen file goes through PhotoEditorDialog. Only its EditedFilePath is uploaded,
            // never the original file.
            var editor = new PhotoEditorDialog(dlg.FileName)
            {
                Owner = Window.GetWindow(this)
            };

            // A cancelled or empty edit returns from inside the try. The finally block still runs
            // and collapses the loading bar.
            if (editor.ShowDialog() != true ||
                string.IsNullOrWhiteSpace(editor.EditedFilePath))
                return;

            // The loading bar covers only the upload, not the modal dialogs before it.
            LoadingBar.Visibility = Visibility.Visible;
            var resp = await ApiService.Instance.UploadMinhaFoto(editor.EditedFilePath);

            var u = SessionService.Instance.Usuario;
            // The session user is updated only when the server returns a non-empty Url. Otherwise
            // the session keeps the old photo, but the avatar below is still redrawn and success
            // is shown.
            if (u != null && !string.IsNullOrEmpty(resp?.Url))
            {
                u.FotoPerfilUrl = resp!.Url;
                u.FotoPerfil    = resp.FotoPerfil;
                SessionService.Instance.SalvarUsuario(u);
            }

            // Draws the local edited file rather than the returned URL, so the new image appears
            // without another download.
            CarregarAvatar(editor.EditedFilePath);
            EbdDialog.ShowSuccess("Foto atualizada!", "Sucesso");
        }
        catch (Exception ex)
        {
            // Errors from the editor, the upload and the session save all end up here. The
            // exception text is shown as is.
            EbdDialog.ShowError(ex.Message, "Erro ao enviar foto");
        }
        finally { LoadingBar.Visibility = Visibility.Collapsed; }
    }

    private async void BtnRemoverFoto_Click(object sender, RoutedEventArgs e)
    {
        // Declining the confirmation leaves the photo, the session and the UI unchanged.
        if (!EbdDialog.Confirm("Remover sua foto de perfil?", "Remover foto", "Remover", "Cancelar"))
            return;

        try
        {
            // The server call comes first. If it throws, the session and the avatar keep the
            // current photo and only the error dialog appears.
            await ApiService.Instance.RemoverMinhaFoto();
            var u = SessionService.Instance.Usuario;
            // Clears both photo fields and persists them, so reopening this page passes null to
            // CarregarAvatar.
            if (u != null) { u.FotoPerfilUrl = null; u.FotoPerfil = null; SessionService.Instance.SalvarUsuario(u); }
            // A null argument hides the remove button and clears the fill.
            CarregarAvatar(null);
        }
        catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Erro"); }
    }

    // ---------- Fonte ----------

    private void BtnFonteMenor_Click(object sender, RoutedEventArgs e)
    {
        // The new value is built from the service's current scale. The label is then read back
        // from the service, so it shows whatever Set stored. For example, from 1.10, Set(1.05)
        // makes the label "105%".
        UiScaleService.Instance.Set(UiScaleService.Instance.Scale - PassoFonte);
        AtualizarNivelFonte();
    }

    private void BtnFonteMaior_Click(object sender, RoutedEventArgs e)
    {
        UiScaleService.Instance.Set(UiScaleService.Instance.Scale + PassoFonte);
        AtualizarNivelFonte();
    }

    private void BtnFontePadrao_Click(object sender, RoutedEventArgs e)
    {
        // Restores the base scale, which AtualizarNivelFonte shows as "100%".
        UiScaleService.Instance.Set(1.0);
        AtualizarNivelFonte();
    }

    /// <summary>
    /// F0 rounds to a whole percentage, so a floating result such as 94.9999 still shows as "95%".
    /// </summary>
    private void AtualizarNivelFonte()
        => TbFonteNivel.Text = $"{UiScaleService.Instance.Scale * 100:F0}%";

    // ---------- Tema ----------

    private void AtualizarBotoesTema()
    {
        // The active theme's button gets BtnPrimary and the other gets BtnGhost. FindResource
        // throws if either style key cannot be resolved.
        if (ThemeService.Instance.IsDark)
        {
            BtnDark.Style  = (Style)FindResource("BtnPrimary");
            BtnLight.Style = (Style)FindResource("BtnGhost");
        }
        else
        {
            BtnDark.Style  = (Style)FindResource("BtnGhost");
            BtnLight.Style = (Style)FindResource("BtnPrimary");
        }
    }

    private async void BtnSalvarSenha_Click(object sender, RoutedEventArgs e)
    {
        // Only the current and new passwords are checked for blanks. An empty confirmation is
        // caught by the match test below whenever the new password is not empty.
        if (string.IsNullOrEmpty(PwdAtual.Password) ||
            string.IsNullOrEmpty(PwdNova.Password))
        {
            TbMsg.Text = "Preencha todos os campos.";
            TbMsg.Foreground = Brushes.Red;
            return;
        }
        // An ordinal, case-sensitive string comparison of the two new-password boxes.
        if (PwdNova.Password != PwdConfirmar.Password)
        {
            TbMsg.Text = "As senhas não coincidem.";
            TbMsg.Foreground = Brushes.Red;
            return;
        }

        LoadingBar.Visibility = Visibility.Visible;
        // Clears any earlier error so a stale message is not shown while the request runs.
        TbMsg.Text = "";

        try
        {
            await ApiService.Instance.AlterarSenha(new AlterarSenhaRequest
            {
                SenhaAtual = PwdAtual.Password,
                NovaSenha  = PwdNova.Password
            });
            // The boxes are cleared only after the API call succeeds. On failure they keep their
            // contents so the user can correct them and retry.
            PwdAtual.Password    = "";
            PwdNova.Password     = "";
            PwdConfirmar.Password = "";
            TbMsg.Text       = "Senha alterada com sucesso!";
            // TryFindResource returns null for a missing key, so the fixed brush is the fallback.
            // DangerBrush below works the same way.
            TbMsg.Foreground = TryFindResource("SuccessBrush") as Brush ?? Brushes.Green;
        }
        catch (Exception ex)
        {
            // The exception message appears inline in TbMsg, not in a dialog as the photo errors
            // do.
            TbMsg.Text       = ex.Message;
            TbMsg.Foreground = TryFindResource("DangerBrush") as Brush ?? Brushes.Red;
        }
        finally { LoadingBar.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Redraws the subscription badge for one of two states. plano is only shown in the active
    /// state.
    /// </summary>
    private void AtualizarStatusAssinatura(bool ativa, string? plano = null)
    {
        if (ativa)
        {
            // The badge fill and border use the dot's RGB with alpha 30 and 80, which gives a
            // translucent tint of the dot color with a stronger border.
            AssinaturaBadge.Background  = new SolidColorBrush(Color.FromArgb(30, 34, 197, 94));
            AssinaturaBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(80, 34, 197, 94));
            AssinaturaBadge.BorderThickness = new Thickness(1);
            AssinaturaDot.Fill        = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            TbAssinaturaStatus.Text   = "Ativa";
            TbAssinaturaStatus.Foreground = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            TbAssinaturaInfo.Text     = "Sua igreja possui assinatura ativa";
            // A blank or null plano empties the plan line instead of showing "Plano:" with nothing
            // after it.
            TbAssinaturaPlano.Text    = !string.IsNullOrWhiteSpace(plano) ? $"Plano: {plano}" : "";
        }
        else
        {
            AssinaturaBadge.Background  = new SolidColorBrush(Color.FromArgb(30, 239, 68, 68));
            AssinaturaBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(80, 239, 68, 68));
            AssinaturaBadge.BorderThickness = new Thickness(1);
            AssinaturaDot.Fill        = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            TbAssinaturaStatus.Text   = "Inativa";
            TbAssinaturaStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            TbAssinaturaInfo.Text     = "Sua igreja não possui assinatura ativa";
            // The inactive state always shows this hint and ignores plano.
            TbAssinaturaPlano.Text    = $"Ative pelo app no celular";
        }
    }

    /// <summary>
    /// Started from the constructor. On a reply with Dados it redraws the badge with the plan and
    /// saves the flag to the session. Any exception is swallowed, which leaves the cached badge
    /// from the constructor.
    /// </summary>
    private async Task CarregarAssinaturaAsync()
    {
        try
        {
            var resp = await ApiService.Instance.GetAssinaturaStatus();
            if (resp?.Dados != null)
            {
                AtualizarStatusAssinatura(resp.Dados.Ativa, resp.Dados.Plano);
                var u = SessionService.Instance.Usuario;
                // Saving the flag means later readers of the session, including the redraw in
                // BtnVerificarAssinatura_Click, see the server's value.
                if (u != null) { u.AssinaturaAtiva = resp.Dados.Ativa; SessionService.Instance.SalvarUsuario(u); }
            }
        }
        catch { }
    }

    /// <summary>
    /// Manual check. It makes the same request as CarregarAssinaturaAsync, then always opens
    /// AssinaturaDialog, whether the request worked or not.
    /// </summary>
    private async void BtnVerificarAssinatura_Click(object sender, RoutedEventArgs e)
    {
        LoadingBar.Visibility = Visibility.Visible;
        // Stays null when the request throws or returns no Dados, so the dialog gets no API status
        // rather than a false one.
        bool? statusApi = null;
        try
        {
            var resp = await ApiService.Instance.GetAssinaturaStatus();
            if (resp?.Dados != null)
            {
                statusApi = resp.Dados.Ativa;
                var u = SessionService.Instance.Usuario;
                if (u != null) { u.AssinaturaAtiva = resp.Dados.Ativa; SessionService.Instance.SalvarUsuario(u); }
            }
        }
        catch { }
        finally { LoadingBar.Visibility = Visibility.Collapsed; }

        // Shown modally after the loading bar is collapsed. ShowDialog blocks until the dialog
        // closes.
        var dlg = new AssinaturaDialog(false, statusApi) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();

        // The badge is redrawn from the session after the dialog closes, without a plan, so an
        // active badge loses its "Plano:" line here.
        var usuarioAtualizado = SessionService.Instance.Usuario;
        AtualizarStatusAssinatura(usuarioAtualizado?.AssinaturaAtiva ?? false);
    }

    // ---------- Auto atualização de dados ----------

    private void InicializarAutoRefresh()
    {
        var svc = AutoRefreshService.Instance;
        ChkAutoRefresh.IsChecked = svc.Enabled;
        // Opcoes holds (label, seconds) pairs. The labels are added in array order, so a combo
        // index maps straight back to an Opcoes entry.
        foreach (var (label, _) in AutoRefreshService.Opcoes) CmbIntervalo.Items.Add(label);

        // Finds the option whose seconds match the stored interval. If none matches, the third
        // option is selected.
        int idx = Array.FindIndex(AutoRefreshService.Opcoes, o => o.Seconds == svc.IntervalSeconds);
        CmbIntervalo.SelectedIndex = idx >= 0 ? idx : 2;
        // The interval can only be changed while auto-refresh is enabled. ChkAutoRefresh_Click
        // keeps this in step afterwards.
        CmbIntervalo.IsEnabled = svc.Enabled;
        // Set after SelectedIndex, so the SelectionChanged raised by that assignment is ignored.
        _autoRefreshInit = true;
    }

    private void ChkAutoRefresh_Click(object sender, RoutedEventArgs e)
    {
        bool on = ChkAutoRefresh.IsChecked == true;
        // Only the enabled flag is passed on. The chosen interval stays as it is.
        AutoRefreshService.Instance.SetEnabled(on);
        CmbIntervalo.IsEnabled = on;
    }

    private void CmbIntervalo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also ignores index -1, which occurs when the selection is cleared, because it cannot
        // index into Opcoes.
        if (!_autoRefreshInit || CmbIntervalo.SelectedIndex < 0) return;
        // Looked up by position, relying on the combo items matching Opcoes order as set in
        // InicializarAutoRefresh.
        int seconds = AutoRefreshService.Opcoes[CmbIntervalo.SelectedIndex].Seconds;
        AutoRefreshService.Instance.SetInterval(seconds);
    }

    // ---------- Atualizações ----------

    private void BtnVerificarUpdate_Click(object sender, RoutedEventArgs e)
        => UpdateService.VerificarManual();

    private void BtnAjuda_Click(object sender, RoutedEventArgs e)
    {
        // Owner ties the modal dialog to this page's window so it stays in front of it.
        new AjudaDialog
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    private void BtnPrivacidade_Click(object sender, RoutedEventArgs e)
    {
        // Shows the privacy text constant below in the shared legal-document dialog.
        new LegalDocumentDialog("Política de Privacidade", TextoPrivacidade)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    private void BtnTermos_Click(object sender, RoutedEventArgs e)
    {
        // Same dialog as the privacy policy, with the terms text.
        new LegalDocumentDialog("Termos de Uso", TextoTermos)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    // ---------- Tema ----------

    private void BtnDark_Click(object sender, RoutedEventArgs e)
    {
        // The service applies the theme. Only the button styles are refreshed here to show which
        // theme is active.
        ThemeService.Instance.SetDark(true);
        AtualizarBotoesTema();
    }

    private void BtnLight_Click(object sender, RoutedEventArgs e)
    {
        ThemeService.Instance.SetDark(false);
        AtualizarBotoesTema();
    }

    // ---------- Documentos legais ----------

    private const string TextoPrivacidade =
        "POLÍTICA DE PRIVACIDADE — EBD IXVITO\n" +
        "Última atualização: junho de 2026\n\n" +
        "1. INTRODUÇÃO\n\n" +
        "O EBD Ixvito (\"Aplicativo\") é um sistema de gestão para Escolas Bíblicas Dominicais, desenvolvido pela Ixvito Software (\"nós\", \"nosso\"). Esta Política de Privacidade descreve como coletamos, utilizamos, armazenamos e protegemos as informações pessoais dos usuários (\"você\") que utilizam nosso Aplicativo.\n\n" +
        "Ao utilizar o EBD Ixvito, você concorda com as práticas descritas nesta Política.\n\n" +
        "2. DADOS QUE COLETAMOS\n\n" +
        "2.1. Dados fornecidos por você:\n" +
        "• Nome completo e e-mail (cadastro de conta)\n" +
        "• Senha (armazenada de forma criptografada)\n" +
        "• Foto de perfil (opcional)\n" +
        "• Dados da igreja (nome, endereço, logotipo)\n" +
        "• Dados de alunos (nome, data de nascimento, telefone, classe)\n" +
        "• Dados de frequência e relatórios de aulas\n" +
        "• Dados financeiros da tesouraria (ofertas, valores por lição)\n\n" +
        "2.2. Dados coletados automaticamente:\n" +
        "• Versão do aplicativo e sistema operacional\n" +
        "• Informações de sessão (token JWT para autenticação)\n\n" +
        "3. COMO UTILIZAMOS SEUS DADOS\n\n" +
        "Utilizamos as informações coletadas para:\n" +
        "• Fornecer e manter o funcionamento do Aplicativo\n" +
        "• Autenticar seu acesso e manter sua sessão segura\n" +
        "• Gerar relatórios de frequência, analytics e dashboards\n" +
        "• Enviar e-mails transacionais (recuperação de senha, confirmações)\n" +
        "• Melhorar o desempenho e a experiência do Aplicativo\n\n" +
        "Não utilizamos seus dados para fins publicitários nem os compartilhamos com terceiros para marketing.\n\n" +
        "4. ARMAZENAMENTO E SEGURANÇA\n\n" +
        "• Seus dados são armazenados em servidores seguros com acesso restrito.\n" +
        "• Senhas são armazenadas com hash criptográfico (nunca em texto puro).\n" +
        "• A comunicação entre o Aplicativo e o servidor é protegida por HTTPS/TLS.\n" +
        "• Tokens de autenticação (JWT) têm validade limitada e são renovados periodicamente.\n" +
        "• Fazemos backups periódicos para prevenir perda de dados.\n\n" +
        "5. COMPARTILHAMENTO DE DADOS\n\n" +
        "Não vendemos, alugamos ou compartilhamos seus dados pessoais com terceiros, exceto:\n" +
        "• Quando necessário para cumprir obrigação legal ou ordem judicial\n" +
        "• Para proteger nossos direitos, privacidade, segurança ou propriedade\n" +
        "• Com provedores de infraestrutura (hospedagem, banco de dados) que atuam sob nossas instruções e sob compromisso de confidencialidade\n\n" +
        "6. DADOS DE ALUNOS E MEMBROS\n\n" +
        "Os dados de alunos e membros cadastrados no sistema são de responsabilidade da igreja que os cadastrou. O EBD Ixvito atua como processador desses dados conforme as instruções da igreja (controladora). Cada igreja é responsável por obter o consentimento adequado de seus membros.\n\n" +
        "7. RETENÇÃO DE DADOS\n\n" +
        "• Mantemos seus dados enquanto sua conta estiver ativa.\n" +
        "• Dados de registros excluídos são marcados com \"soft delete\" e podem ser recuperados dentro de um período razoável.\n" +
        "• Você pode solicitar a exclusão definitiva de sua conta e dados enviando um e-mail para contato@suporte.example.\n\n" +
        "8. SEUS DIREITOS (LGPD)\n\n" +
        "Em conformidade com a Lei Geral de Proteção de Dados (Lei nº 13.709/2018), você tem direito a:\n" +
        "• Confirmar a existência de tratamento de seus dados\n" +
        "• Acessar seus dados pessoais\n" +
        "• Corrigir dados incompletos, inexatos ou desatualizados\n" +
        "• Solicitar a anonimização, bloqueio ou eliminação de dados\n" +
        "• Solicitar a portabilidade de seus dados\n" +
        "• Revogar o consentimento a qualquer momento\n\n" +
        "Para exercer qualquer desses direitos, entre em contato pelo e-mail contato@suporte.example.\n\n" +
        "9. COOKIES E ARMAZENAMENTO LOCAL\n\n" +
        "O aplicativo desktop armazena localmente apenas:\n" +
        "• Preferências de tema (dark/light)\n" +
        "• Token de sessão (para manter o login)\n" +
        "• Preferências de login salvo (opcional, criptografado localmente)\n\n" +
        "Esses dados ficam exclusivamente no seu computador e não são enviados a terceiros.\n\n" +
        "10. ALTERAÇÕES NESTA POLÍTICA\n\n" +
        "Podemos atualizar esta Política periodicamente. Alterações significativas serão comunicadas por meio do Aplicativo ou por e-mail. O uso continuado do Aplicativo após as alterações constitui sua aceitação da Política atualizada.\n\n" +
        "11. CONTATO\n\n" +
        "Para dúvidas, sugestões ou solicitações relacionadas a esta Política de Privacidade:\n" +
        "E-mail: contato@suporte.example";

    /// <summary>
    /// Shown by BtnTermos_Click. Its line breaks are embedded "\n" sequences, and the indented
    /// bullets use leading spaces.
    /// </summary>
    private const string TextoTermos =
        "TERMOS DE USO — EBD IXVITO\n" +
        "Última atualização: junho de 2026\n\n" +
        "1. ACEITAÇÃO DOS TERMOS\n\n" +
        "Ao acessar e utilizar o EBD Ixvito (\"Aplicativo\"), você declara ter lido, compreendido e concordado com estes Termos de Uso. Caso não concorde com algum dos termos, você deve cessar imediatamente o uso do Aplicativo.\n\n" +
        "2. DESCRIÇÃO DO SERVIÇO\n\n" +
        "O EBD Ixvito é um sistema de gestão para Escolas Bíblicas Dominicais que oferece:\n" +
        "• Gestão de alunos, classes e professores\n" +
        "• Controle de frequência (chamada por lição)\n" +
        "• Gestão de lições e relatórios por classe\n" +
        "• Dashboard com KPIs e analytics\n" +
        "• Tesouraria (controle financeiro por lição)\n" +
        "• Geração de relatórios em PDF\n" +
        "• Ranking de classes e alunos\n\n" +
        "3. CADASTRO E CONTA\n\n" +
        "3.1. Para utilizar o Aplicativo, é necessário criar uma conta vinculada a uma igreja.\n" +
        "3.2. Você é responsável por manter a confidencialidade de suas credenciais de acesso.\n" +
        "3.3. Cada conta é pessoal e intransferível. Não compartilhe sua senha com terceiros.\n" +
        "3.4. Você deve fornecer informações verdadeiras, completas e atualizadas.\n\n" +
        "4. PERFIS DE ACESSO\n\n" +
        "O Aplicativo possui diferentes perfis com permissões distintas:\n" +
        "• Administrador — Acesso total à gestão da igreja\n" +
        "• Professor — Acesso a chamadas e relatórios de suas classes\n" +
        "• Secretário — Acesso a relatórios e gestão administrativa\n\n" +
        "O administrador da igreja é responsável por conceder e gerenciar os acessos dos demais usuários.\n\n" +
        "5. USO ADEQUADO\n\n" +
        "Ao utilizar o EBD Ixvito, você concorda em:\n" +
        "• Utilizar o Aplicativo apenas para fins legítimos de gestão de EBD\n" +
        "• Não utilizar o Aplicativo para atividades ilegais, fraudulentas ou prejudiciais\n" +
        "• Não tentar acessar dados de outras igrejas ou contas\n" +
        "• Não realizar engenharia reversa, descompilar ou modificar o Aplicativo\n" +
        "• Não utilizar meios automatizados (bots, scrapers) para acessar o sistema\n" +
        "• Não inserir conteúdo ofensivo, difamatório ou ilegal\n\n" +
        "6. DADOS E CONTEÚDO\n\n" +
        "6.1. Os dados inseridos no Aplicativo (alunos, classes, relatórios, valores) são de propriedade e responsabilidade da igreja cadastrada.\n" +
        "6.2. O EBD Ixvito não se responsabiliza pela veracidade, precisão ou legalidade dos dados inseridos pelos usuários.\n" +
        "6.3. É responsabilidade da igreja garantir que possui autorização para armazenar os dados pessoais de seus membros.\n\n" +
        "7. DISPONIBILIDADE\n\n" +
        "7.1. Nos esforçamos para manter o Aplicativo disponível 24 horas por dia, 7 dias por semana.\n" +
        "7.2. Não garantimos que o serviço será ininterrupto ou livre de erros.\n" +
        "7.3. Podemos realizar manutenções programadas que podem causar indisponibilidade temporária.\n" +
        "7.4. Não somos responsáveis por falhas de conexão com a internet do usuário.\n\n" +
        "8. PROPRIEDADE INTELECTUAL\n\n" +
        "8.1. O EBD Ixvito, incluindo seu código, design, logotipo, textos e funcionalidades, é propriedade da Ixvito Software.\n" +
        "8.2. É concedida ao usuário uma licença limitada, não exclusiva e revogável para uso do Aplicativo conforme estes Termos.\n" +
        "8.3. Nenhum direito de propriedade intelectual é transferido ao usuário.\n\n" +
        "9. ATUALIZAÇÕES\n\n" +
        "9.1. O Aplicativo pode receber atualizações automáticas para correções, melhorias e novos recursos.\n" +
        "9.2. Recomendamos manter o Aplicativo sempre atualizado para garantir segurança e melhor desempenho.\n" +
        "9.3. Reservamo-nos o direito de descontinuar o suporte a versões antigas.\n\n" +
        "10. LIMITAÇÃO DE RESPONSABILIDADE\n\n" +
        "10.1. O EBD Ixvito é fornecido \"como está\", sem garantias expressas ou implícitas.\n" +
        "10.2. Não nos responsabilizamos por:\n" +
        "    • Perdas de dados causadas por mau uso ou falha do dispositivo do usuário\n" +
        "    • Danos indiretos, incidentais ou consequenciais decorrentes do uso do Aplicativo\n" +
        "    • Decisões tomadas com base nos relatórios gerados pelo sistema\n" +
        "10.3. Nossa responsabilidade total é limitada ao valor pago pelo usuário nos últimos 12 meses, quando aplicável.\n\n" +
        "11. RESCISÃO\n\n" +
        "11.1. Você pode encerrar sua conta a qualquer momento.\n" +
        "11.2. Reservamo-nos o direito de suspender ou encerrar contas que violem estes Termos, sem aviso prévio.\n" +
        "11.3. Após o encerramento, seus dados poderão ser mantidos por um período de segurança antes da exclusão definitiva.\n\n" +
        "12. ALTERAÇÕES NOS TERMOS\n\n" +
        "Podemos modificar estes Termos a qualquer momento. Alterações significativas serão comunicadas por meio do Aplicativo. O uso continuado após a publicação das alterações constitui aceitação dos novos Termos.\n\n" +
        "13. LEGISLAÇÃO APLICÁVEL\n\n" +
        "Estes Termos são regidos pela legislação brasileira. Eventuais disputas serão submetidas ao foro da comarca do desenvolvedor, com renúncia a qualquer outro, por mais privilegiado que seja.\n\n" +
        "14. CONTATO\n\n" +
        "Para dúvidas ou solicitações sobre estes Termos de Uso:\n" +
        "E-mail: contato@suporte.example";
}
