/*
 * Two-step password recovery dialog. Step one sends the e-mail to ApiService to request a code.
 * Step two collects a six-box code and a new password and submits them. A sent code starts a
 * 900-second countdown driven by a one-second DispatcherTimer, and reaching zero disables the
 * reset button. The six boxes act as one field: typing advances, Backspace and arrows move, and a
 * paste spreads across them, while _redistribuindo stops auto-advance during bulk writes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views;

public partial class RecuperacaoSenhaDialog : Window
{
    /// <summary>
    /// The six code boxes in display order; IndiceDe, ObterCodigo and the focus moves rely on this
    /// order.
    /// </summary>
    private readonly TextBox[] _otp;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    /// <summary>
    /// Counted down from ValidadeSegundos by Timer_Tick, one per second.
    /// </summary>
    private int _segundosRestantes;
    private const int ValidadeSegundos = 900;
    /// <summary>
    /// True while code fills or clears several boxes, so Otp_TextChanged does not move focus on
    /// each write.
    /// </summary>
    private bool _redistribuindo;

    public RecuperacaoSenhaDialog()
    {
        InitializeComponent();
        _otp = new[] { Otp0, Otp1, Otp2, Otp3, Otp4, Otp5 };
        _timer.Tick += Timer_Tick;
        // Stopping on close keeps ticks from updating a closed window.
        Closed += (_, _) => _timer.Stop();
        Loaded += (_, _) => UiScaleService.Instance.ApplyDialog(this);
    }

    private void MostrarLoading(string texto)
    {
        TbLoadingText.Text = texto;
        LoadingOverlay.Visibility = Visibility.Visible;
        ((System.Windows.Media.Animation.Storyboard)FindResource("SpinStory")).Begin(this, true);
    }

    private void EsconderLoading()
    {
        ((System.Windows.Media.Animation.Storyboard)FindResource("SpinStory")).Stop(this);
        LoadingOverlay.Visibility = Visibility.Collapsed;
    }

    private void Mensagem(string texto, bool erro)
    {
        TbMsg.Text = texto;
        // An empty text hides the line, but the brush is still set.
        TbMsg.Visibility = string.IsNullOrEmpty(texto) ? Visibility.Collapsed : Visibility.Visible;
        TbMsg.Foreground = (System.Windows.Media.Brush)FindResource(erro ? "DangerBrush" : "SuccessBrush");
    }

    private async void BtnEnviarCodigo_Click(object sender, RoutedEventArgs e) =>
        await EnviarCodigoAsync(false);

    private async void BtnReenviar_Click(object sender, RoutedEventArgs e) =>
        await EnviarCodigoAsync(true);

    /// <summary>
    /// Shared by send and resend. On success it shows step 2, clears the boxes and turns the reset
    /// button back on after a possible expiry. It then restarts the countdown at 900. On failure
    /// the exception message is shown and the step is unchanged. The finally block hides the
    /// overlay on both paths.
    /// </summary>
    private async Task EnviarCodigoAsync(bool reenvio)
    {
        if (string.IsNullOrWhiteSpace(TxtEmail.Text))
        {
            Mensagem("Informe o e-mail.", erro: true);
            return;
        }

        MostrarLoading(reenvio ? "Reenviando código..." : "Enviando código...");
        Mensagem("", false);

        try
        {
            await ApiService.Instance.SolicitarRecuperacao(new RecuperacaoSolicitarRequest
            {
                Email = TxtEmail.Text.Trim(),
            });

            TbStep2Sub.Text =
                $"Enviamos um código de 6 dígitos para {TxtEmail.Text.Trim()}. Digite-o abaixo e escolha sua nova senha.";
            Step1.Visibility = Visibility.Collapsed;
            Step2.Visibility = Visibility.Visible;
            LimparOtp();
            BtnRedefinir.IsEnabled = true;
            IniciarTimer();
            Mensagem(reenvio ? "Novo código enviado! Verifique seu e-mail." : "Código enviado! Verifique seu e-mail.",
                erro: false);
            // Deferred because Step2 has only just become visible and cannot take focus yet.
            Dispatcher.BeginInvoke(() => Otp0.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        }
        catch (Exception ex)
        {
            Mensagem(ex.Message, erro: true);
        }
        finally
        {
            EsconderLoading();
        }
    }

    private async void BtnRedefinir_Click(object sender, RoutedEventArgs e)
    {
        var codigo = ObterCodigo();
        // Blank boxes shorten the joined code, so any empty box triggers this message.
        if (codigo.Length < 6)
        {
            Mensagem("Digite os 6 caracteres do código.", erro: true);
            return;
        }

        if (string.IsNullOrEmpty(PwdNova.Password))
        {
            Mensagem("Informe a nova senha.", erro: true);
            return;
        }

        MostrarLoading("Redefinindo senha...");
        Mensagem("", false);

        try
        {
            await ApiService.Instance.RedefinirSenha(new RecuperacaoRedefinirRequest
            {
                Email = TxtEmail.Text.Trim(),
                Codigo = codigo,
                NovaSenha = PwdNova.Password,
            });

            // On success the overlay hides before the message shows, and the dialog closes itself
            // after 1.6 seconds.
            _timer.Stop();
            EsconderLoading();
            Mensagem("Senha redefinida com sucesso! Faça login.", erro: false);
            await Task.Delay(1600);
            Close();
        }
        catch (Exception ex)
        {
            // There is no finally block here, so the overlay is hidden on the error path too.
            EsconderLoading();
            Mensagem(ex.Message, erro: true);
        }
    }

    private void IniciarTimer()
    {
        _segundosRestantes = ValidadeSegundos;
        BarTimer.Maximum = ValidadeSegundos;
        BarTimer.Value = ValidadeSegundos;
        AtualizarTimerUi();
        _timer.Start();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // Example: a tick from 61 to 60 switches the text and bar to WarningBrush. A tick from 1
        // to 0 takes the expiry branch.
        _segundosRestantes--;
        if (_segundosRestantes <= 0)
        {
            _timer.Stop();
            _segundosRestantes = 0;
            AtualizarTimerUi();
            // AtualizarTimerUi leaves the text alone at zero, so the expired message is written
            // here.
            TbTimer.Text = "Código expirado. Solicite um novo.";
            TbTimer.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            BarTimer.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            BtnRedefinir.IsEnabled = false;
            return;
        }

        AtualizarTimerUi();
    }

    private void AtualizarTimerUi()
    {
        BarTimer.Value = _segundosRestantes;
        if (_segundosRestantes <= 0) return;

        // Example: 754 seconds is 12 minutes and 34 seconds, shown as 12:34.
        var min = _segundosRestantes / 60;
        var sec = _segundosRestantes % 60;
        TbTimer.Text = $"Código expira em {min:00}:{sec:00}";
        var cor = _segundosRestantes <= 60 ? "WarningBrush" : "TextMutedBrush";
        TbTimer.Foreground = (System.Windows.Media.Brush)FindResource(cor);
        BarTimer.Foreground = (System.Windows.Media.Brush)FindResource(
            _segundosRestantes <= 60 ? "WarningBrush" : "AccentBrush");
    }

    private void Otp_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
            tb.SelectAll();
    }

    private void Otp_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_redistribuindo) return;
        if (sender is not TextBox tb) return;
        var i = IndiceDe(tb);

        // Only boxes 0 to 4 advance, and the last box keeps focus. Clearing a box to empty does
        // not move focus.
        if (tb.Text.Length >= 1 && i >= 0 && i < _otp.Length - 1)
        {
            _otp[i + 1].Focus();
            _otp[i + 1].SelectAll();
        }
    }

    private void Otp_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not TextBox tb) return;
        var i = IndiceDe(tb);

        // Backspace in an empty box clears the previous box and moves there, so repeated presses
        // walk back through the code.
        if (e.Key == System.Windows.Input.Key.Back && string.IsNullOrEmpty(tb.Text) && i > 0)
        {
            _otp[i - 1].Text = "";
            _otp[i - 1].Focus();
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Left && i > 0)
        {
            _otp[i - 1].Focus();
            _otp[i - 1].SelectAll();
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Right && i < _otp.Length - 1)
        {
            _otp[i + 1].Focus();
            _otp[i + 1].SelectAll();
            e.Handled = true;
        }
    }

    private void Otp_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // The default paste is cancelled first, so even a rejected paste inserts nothing.
        e.CancelCommand();
        if (sender is not TextBox tb) return;
        if (!e.DataObject.GetDataPresent(DataFormats.Text)) return;

        // Only letters and digits are kept, then upper-cased. Example: pasting "ab-12 3" gives
        // AB123.
        var texto = (e.DataObject.GetData(DataFormats.Text) as string ?? "")
            .Where(char.IsLetterOrDigit)
            .ToArray();
        var codigo = new string(texto).ToUpper();
        if (codigo.Length == 0) return;

        // Filling starts at the pasted-into box. With five characters pasted into box 2, boxes 2
        // to 5 get the first four and the rest is dropped. Max guards against IndiceDe returning
        // -1.
        var posInicial = Math.Max(0, IndiceDe(tb));
        _redistribuindo = true;
        var idx = posInicial;
        foreach (var c in codigo)
        {
            if (idx >= _otp.Length) break;
            _otp[idx].Text = c.ToString();
            idx++;
        }
        _redistribuindo = false;

        // Focus lands after the last box written, or on the last box when the paste reached the
        // end.
        var foco = Math.Min(idx, _otp.Length - 1);
        _otp[foco].Focus();
        _otp[foco].SelectAll();
    }

    private int IndiceDe(TextBox tb)
    {
        // A numeric Tag wins over array position, so any Tag values must match the order in _otp.
        if (int.TryParse(tb.Tag?.ToString(), out var i)) return i;
        return Array.IndexOf(_otp, tb);
    }

    /// <summary>
    /// Upper-cased so typed input matches pasted input.
    /// </summary>
    private string ObterCodigo() =>
        string.Concat(_otp.Select(b => b.Text?.Trim() ?? "")).ToUpper();

    private void LimparOtp()
    {
        _redistribuindo = true;
        foreach (var b in _otp) b.Text = "";
        _redistribuindo = false;
    }
}
