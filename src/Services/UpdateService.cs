using System;
using System.Reflection;
using AutoUpdaterDotNET;

namespace EBD_Ixvito.Services
{
    /// <summary>
    /// Encapsula a verificação de atualizações via AutoUpdater.NET.
    /// </summary>
    public static class UpdateService
    {
        private const string UpdateUrl = "https://updates.example/?request=update";

        /// <summary>O feed vem de EBD_UPDATE_URL quando definida; senão, da constante.</summary>
        private static string Url =>
            Environment.GetEnvironmentVariable("EBD_UPDATE_URL") is { Length: > 0 } url ? url : UpdateUrl;

        private static bool _manual;

        /// <summary>Versão atual da aplicação (ex.: "10.0.0").</summary>
        public static string VersaoAtual =>
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>Configura o comportamento do AutoUpdater (lembrar depois com opções fixas).</summary>
        public static void Configurar()
        {
            // pede o tempo, mas mantém esse tempo depois do "Lembrar depois" (evita reescolher todo dia)
            AutoUpdater.LetUserSelectRemindLater = true;       // libera a seleção de data/hora no diálogo
            // Together with RemindLaterAt this defaults the reminder to one day later.
            AutoUpdater.RemindLaterTimeSpan = RemindLaterFormat.Days;
            AutoUpdater.RemindLaterAt = 1;                     // 1 dia (padrão); o usuário pode mudar antes de clicar Lembrar depois
            AutoUpdater.ShowSkipButton = true;
            AutoUpdater.ShowRemindLaterButton = true;
            AutoUpdater.RunUpdateAsAdmin = false;
            AutoUpdater.ReportErrors = false;   // não exibe erro durante check silencioso
            AutoUpdater.AppTitle = "EBD Ixvito";
            // modo síncrono: o ShowUpdateForm roda na thread da UI (top-level),
            // sem precisar de um Dispatcher encadeado/modal igual ao da janela
            AutoUpdater.Synchronous = true;
            // handler próprio para controlar quando / HOW o diálogo aparece
            AutoUpdater.CheckForUpdateEvent += OnCheckForUpdate;
        }

        /// <summary>Verifica em silêncio ao abrir o programa (só mostra se houver atualização).</summary>
        public static void VerificarSilencioso()
        {
            // The flag decides whether errors and "already up to date" get shown; it is set before
            // Start because the handler reads it.
            _manual = false;
            AutoUpdater.Start(Url);
        }

        /// <summary>Usado pelo botão "Verificar Atualizações" na MainWindow.</summary>
        public static void VerificarManual()
        {
            _manual = true;
            AutoUpdater.Start(Url);
        }

        private static void OnCheckForUpdate(UpdateInfoEventArgs args)
        {
            // Errors during the silent startup check are swallowed; only a check the user asked
            // for shows a message.
            if (args.Error != null)
            {
                if (_manual)
                    EbdDialog.ShowError(
                        "Não foi possível verificar atualizações. " +
                        "Verifique sua conexão com a internet.",
                        "Erro ao verificar");
                return;
            }

            // An available update always shows the form, in both silent and manual mode.
            if (args.IsUpdateAvailable)
            {
                // abre o formulário do AutoUpdater com versão atual/nova
                AutoUpdater.ShowUpdateForm(args);
            }
            else if (_manual)
            {
                // Silent checks stay quiet when there is no update.
                EbdDialog.ShowSuccess(
                    $"Você já está usando a versão mais recente ({VersaoAtual}). " +
                    "Nenhuma atualização necessária.",
                    "Sistema atualizado!");
            }
        }
    }
}
