/*
 * Code-behind for the login window. It reads a LoginViewModel from DataContext and copies the
 * password into it by hand. It answers the view model's events by opening the main shell or modal
 * dialogs. A saved-accounts list from LoginPrefsService can fill in and submit the form with one
 * click, and Enter moves between the fields or submits.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EBD_Ixvito.Services;
using EBD_Ixvito.ViewModels;

namespace EBD_Ixvito.Views;

public partial class LoginView : Window
{
    public LoginView()
    {
        InitializeComponent();
        // The direct cast throws if DataContext is any other type, so the markup must supply a
        // LoginViewModel.
        var vm = (LoginViewModel)DataContext;
        
        UiScaleService.Instance.ApplyRoot(this);
        Loaded += LoginView_Loaded;

        // PasswordBox.Password cannot be bound in WPF, so every change is pushed to vm.Senha here,
        // including passwords set from code.
        PwdBox.PasswordChanged += (s, e) => vm.Senha = PwdBox.Password;
        ChkSalvarLogin.IsChecked = LoginPrefsService.Instance.Enabled;
        AtualizarContasSalvas();

        vm.OnLoginSuccess += () =>
        {
            new MainShell().Show();
            Close();
        };

        vm.OnAssinaturaInativa += () =>
        {
            var dlg = new Dialogs.AssinaturaDialog(somenteAtualizar: true) { Owner = this };
            // The view model continues only when the dialog returns true and also reports a
            // confirmed subscription.
            if (dlg.ShowDialog() == true && dlg.AssinaturaConfirmada)
                vm.ContinuarAposAssinatura();
        };

        vm.OnRecuperarSenha += () =>
        {
            var dlg = new RecuperacaoSenhaDialog { Owner = this };
            dlg.ShowDialog();
        };
    }

    private void LoginView_Loaded(object sender, RoutedEventArgs e)
    {
        // Entrada suave: o card sobe 18px e ganha opacidade (cubic ease-out).
        LoginPanel.Opacity = 0;
        LoginPanel.RenderTransform = new TranslateTransform(0, 18);

        var duracao = TimeSpan.FromMilliseconds(260);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        LoginPanel.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, duracao) { EasingFunction = ease });
        // The pattern check reads back the transform just assigned, so its Y offset can be
        // animated alongside the fade.
        if (LoginPanel.RenderTransform is TranslateTransform t)
            t.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(18, 0, duracao) { EasingFunction = ease });

        if (UiScaleService.Instance.IsZoomed)
        {
            // Queued at Loaded priority so scaling runs once the visual tree exists.
            Dispatcher.BeginInvoke(() =>
                UiScaleService.Instance.ScaleTree(RootShell),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void EmailBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // Handled keeps Enter from going further, and the selection means typing replaces any old
        // password.
        e.Handled = true;
        PwdBox.Focus();
        PwdBox.SelectAll();
    }

    private void PwdBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        if (DataContext is not LoginViewModel vm)
            return;

        if (vm.LoginCommand.CanExecute(null))
            vm.LoginCommand.Execute(null);
    }

    private void ChkSalvarLogin_Click(object sender, RoutedEventArgs e)
    {
        LoginPrefsService.Instance.SetEnabled(ChkSalvarLogin.IsChecked == true);
        AtualizarContasSalvas();
    }

    /// <summary>
    /// The list is filled only while saving is enabled. Clearing ItemsSource first forces a rebuild
    /// even when Contas returns the same collection.
    /// </summary>
    private void AtualizarContasSalvas()
    {
        var prefs = LoginPrefsService.Instance;
        var lista = prefs.Enabled ? prefs.Contas : null;
        SavedAccountsList.ItemsSource = null;
        SavedAccountsList.ItemsSource = lista;
        SavedAccountsSection.Visibility = (lista?.Count ?? 0) > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void SavedAccount_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button btn ||
            btn.Tag is not LoginPrefsService.SavedAccount cred)
            return;

        if (DataContext is not LoginViewModel vm)
            return;

        vm.Email = cred.Email;
        // Setting Password raises PasswordChanged, which fills vm.Senha before the command runs.
        PwdBox.Password = cred.Senha;

        if (vm.LoginCommand.CanExecute(null))
            vm.LoginCommand.Execute(null);
    }

    private void BtnCadastroIgreja_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Dialogs.CadastroIgrejaDialog { Owner = this };
        dlg.ShowDialog();
    }

    private void RemoverConta_Click(object sender, MouseButtonEventArgs e)
    {
        // Set before the tag check so the click never propagates, even when the tag is not an
        // account.
        e.Handled = true;
        if (sender is not FrameworkElement fe ||
            fe.Tag is not LoginPrefsService.SavedAccount cred)
            return;

        LoginPrefsService.Instance.RemoverConta(cred.Email);
        AtualizarContasSalvas();
    }
}
