/*
 * Builds every message, confirmation and choice from one private constructor: the dialog type
 * picks a glyph and a theme brush, the danger flag swaps the OK button style, a null cancel text
 * hides the cancel button, and an option list shows a list with its first item preselected. Each
 * static entry point creates a new dialog and blocks on ShowDialog until it closes. ShowSelector
 * keeps the instance so it can read the selected index after the window closes. Escape closes the
 * window without setting a result, so callers get false or -1.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EBD_Ixvito.Views.Dialogs;

namespace EBD_Ixvito.Services
{
    /// <summary>
    /// Mensagens, confirmações e escolha de uma opção, numa janela modal sobre a janela ativa
    /// (Views/Dialogs/EbdDialog.xaml). Usada só pelas chamadas estáticas abaixo.
    /// </summary>
    public partial class EbdDialog : Window
    {
        private EbdDialog(string message, string title, EbdDialogType tipo, string okText,
                          string? cancelText = null, bool perigo = false, List<string>? opcoes = null)
        {
            InitializeComponent();
            Title = title;
            TbTitulo.Text = title;
            TbMensagem.Text = message;

            // Confirm is the only type whose colour depends on perigo. Any type not listed falls
            // back to the "i" glyph with the accent brush.
            var (icone, cor) = tipo switch
            {
                EbdDialogType.Success => ("✓", "SuccessBrush"),
                EbdDialogType.Error   => ("✕", "DangerBrush"),
                EbdDialogType.Warning => ("!", "WarningBrush"),
                EbdDialogType.Confirm => ("?", perigo ? "DangerBrush" : "AccentBrush"),
                _                     => ("i", "AccentBrush"),
            };
            TbIcone.Text = icone;
            // A resource reference rather than a copied brush, so the icon keeps following the
            // theme's SuccessBrush, DangerBrush and other brushes.
            IconeBorda.SetResourceReference(Border.BackgroundProperty, cor);

            BtnOk.Content = okText;
            // The style is resolved by resource key in the same way, so the OK button also follows
            // the theme.
            BtnOk.SetResourceReference(StyleProperty, perigo ? "BtnDanger" : "BtnPrimary");
            BtnCancelar.Content = cancelText;
            BtnCancelar.Visibility = cancelText == null ? Visibility.Collapsed : Visibility.Visible;

            if (opcoes != null)
            {
                LstOpcoes.ItemsSource = opcoes;
                LstOpcoes.SelectedIndex = 0;
                LstOpcoes.Visibility = Visibility.Visible;
            }

            // A janela ativa (ou a principal) é a dona; sem nenhuma aberta, abre no centro da tela.
            var app = Application.Current;
            // The search skips this dialog itself. The main window is used as a fallback only
            // while it is visible and is not this dialog.
            Owner = app?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != this)
                    ?? (app?.MainWindow is { IsVisible: true } main && main != this ? main : null);
            if (Owner == null) WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Scaling waits for Loaded, when the window's visual tree exists.
            Loaded += (_, _) => UiScaleService.Instance.ApplyDialog(this);
        }

        /// <summary>
        /// Setting DialogResult closes the modal window, and ShowDialog returns the value that was
        /// set.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void BtnCancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // Marking the key handled stops Escape from going any further. Close leaves
            // DialogResult unset, so ShowDialog returns false.
            e.Handled = true;
            Close();
        }

        /// <summary>
        /// ShowDialog returns bool?, and comparing it with true turns both false and null into
        /// false.
        /// </summary>
        private static bool Mostrar(string message, string title, EbdDialogType tipo, string okText = "OK",
                                    string? cancelText = null, bool perigo = false)
            => new EbdDialog(message, title, tipo, okText, cancelText, perigo).ShowDialog() == true;

        public static void ShowError(string message, string title) => Mostrar(message, title, EbdDialogType.Error);
        public static void ShowWarning(string message, string title) => Mostrar(message, title, EbdDialogType.Warning);
        public static void ShowSuccess(string message, string title) => Mostrar(message, title, EbdDialogType.Success);
        public static void ShowInfo(string message, string title) => Mostrar(message, title, EbdDialogType.Info);

        public static bool Confirm(string message, string title, string confirmText, string cancelText)
            => Mostrar(message, title, EbdDialogType.Confirm, confirmText, cancelText);

        /// <summary>Confirmação de exclusão: o botão de confirmar vem em vermelho.</summary>
        public static bool ConfirmDelete(string message, string title, string confirmText)
            => Mostrar(message, title, EbdDialogType.Confirm, confirmText, "Cancelar", perigo: true);

        /// <summary>
        /// Runs synchronously: the window is shown modally, and the returned task is already
        /// completed once it closes.
        /// </summary>
        public static Task<bool> ConfirmAsync(string message, string title, string confirmText, string cancelText)
            => Task.FromResult(Confirm(message, title, confirmText, cancelText));

        /// <summary>Índice da opção escolhida; -1 quando a janela é fechada sem escolha.</summary>
        public static int ShowSelector(string title, string message, List<string> options)
        {
            var dlg = new EbdDialog(message, title, EbdDialogType.Info, "Selecionar", "Cancelar", opcoes: options);
            // The index is read from the closed window's list. Cancel and Escape both give -1.
            return dlg.ShowDialog() == true ? dlg.LstOpcoes.SelectedIndex : -1;
        }
    }
}
