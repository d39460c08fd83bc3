/*
 * Drives the login form. It checks that both fields are filled, calls the API through RunAsync,
 * and stores the session and the saved account. It then raises OnLoginSuccess, or, when neither
 * the subscription nor the grace period is active, raises OnAssinaturaInativa so the view can step
 * in and later call ContinuarAposAssinatura.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.ViewModels;

public partial class LoginViewModel : BaseViewModel
{
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _senha = "";
    [ObservableProperty] private bool _loginOk;

    public event Action? OnLoginSuccess;
    public event Action? OnAssinaturaInativa;

    [RelayCommand]
    private async Task Login()
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Senha))
        {
            SetError("Preencha e-mail e senha.");
            return;
        }

        await RunAsync(async () =>
        {
            var resp = await ApiService.Instance.Login(new LoginRequest { Email = Email, Senha = Senha });
            // A missing token or user is thrown so that RunAsync reports it as the error message,
            // and nothing is saved.
            if (resp?.Token == null || resp.Usuario == null)
                throw new Exception("Credenciais invalidas. Verifique e tente novamente.");
            SessionService.Instance.Salvar(resp.Token, resp.Usuario);
            LoginPrefsService.Instance.SalvarConta(Email, Senha, resp.Usuario.Nome, resp.Usuario.FotoPerfilUrl ?? resp.Usuario.FotoPerfil);

            // The session and account are already saved at this point, so this path leaves the
            // user signed in but with LoginOk still false.
            if (!resp.Usuario.AssinaturaAtiva && !resp.Usuario.GracaAtiva)
            {
                OnAssinaturaInativa?.Invoke();
                return;
            }

            LoginOk = true;
            OnLoginSuccess?.Invoke();
        });
    }

    public void ContinuarAposAssinatura()
    {
        LoginOk = true;
        OnLoginSuccess?.Invoke();
    }

    [RelayCommand]
    private void RecuperarSenha()
    {
        OnRecuperarSenha?.Invoke();
    }

    public event Action? OnRecuperarSenha;
}
