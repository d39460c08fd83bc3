using System.Threading.Tasks;
using System.Windows;
using EBD_Ixvito.Services;
using EBD_Ixvito.Views;

namespace EBD_Ixvito
{
    /// <summary>
    /// Início do programa: tema, atualizações e a primeira janela. Uma sessão guardada abre o
    /// MainShell só depois de o servidor confirmar o usuário e a assinatura; senão, o login.
    /// </summary>
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ThemeService.Instance.Apply();
            UpdateService.Configurar();

            Window inicial = await SessaoLiberadaAsync() ? new MainShell() : new LoginView();
            inicial.Show();
            UpdateService.VerificarSilencioso();
        }

        /// <summary>
        /// A sessão restaurada traz o usuário como estava no último login: GetMinhaConta o
        /// atualiza, e o acesso segue a mesma regra do login (assinatura ou graça ativas).
        /// </summary>
        private static async Task<bool> SessaoLiberadaAsync()
        {
            var sessao = SessionService.Instance;
            if (!sessao.IsLogado) return false;
            try
            {
                var usuario = (await ApiService.Instance.GetMinhaConta())?.Item;
                if (usuario == null) return false;
                sessao.SalvarUsuario(usuario);
                return usuario.AssinaturaAtiva || usuario.GracaAtiva;
            }
            catch
            {
                // Sem servidor ou com a sessão recusada (401 já a limpou): volta ao login.
                return false;
            }
        }
    }
}
