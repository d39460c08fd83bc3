using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Dialogs;

/// <summary>
/// Status da assinatura da igreja, lido em assinaturas/status. A ativação é feita pelo app no
/// celular; aqui só se consulta de novo.
/// </summary>
public partial class AssinaturaDialog : Window
{
    /// <summary>Só fica true quando o servidor libera o acesso (assinatura ou graça ativas).</summary>
    public bool AssinaturaConfirmada { get; private set; }

    /// <param name="somenteAtualizar">true no login: consulta o status e deixa continuar quando liberado.</param>
    /// <param name="statusAtivo">Status já consultado por quem abre; null consulta ao abrir.</param>
    public AssinaturaDialog(bool somenteAtualizar, bool? statusAtivo = null)
    {
        InitializeComponent();
        BtnContinuar.Visibility = somenteAtualizar ? Visibility.Visible : Visibility.Collapsed;
        TbIgreja.Text = SessionService.Instance.Usuario?.IgrejaNome ?? "";

        Loaded += async (_, _) =>
        {
            UiScaleService.Instance.ApplyDialog(this);
            if (statusAtivo.HasValue) MostrarStatus(statusAtivo.Value, null);
            else await VerificarAsync();
        };
    }

    private async void BtnVerificar_Click(object sender, RoutedEventArgs e) => await VerificarAsync();

    private void BtnContinuar_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private async Task VerificarAsync()
    {
        BtnVerificar.IsEnabled = false;
        TbStatus.Text = "Verificando...";
        TbDetalhe.Text = "";
        try
        {
            var dados = (await ApiService.Instance.GetAssinaturaStatus())?.Dados
                        ?? throw new Exception("O servidor não informou o status da assinatura.");
            AssinaturaConfirmada = dados.AcessoPermitido;
            // A sessão guarda o status lido, como em Configurações.
            var u = SessionService.Instance.Usuario;
            if (u != null)
            {
                u.AssinaturaAtiva = dados.Ativa;
                u.GracaAtiva = dados.GracaAtiva;
                SessionService.Instance.SalvarUsuario(u);
            }
            MostrarStatus(dados.Ativa, dados);
        }
        catch (Exception ex)
        {
            AssinaturaConfirmada = false;
            TbStatus.Text = "Não foi possível verificar";
            TbStatus.SetResourceReference(ForegroundProperty, "WarningBrush");
            TbDetalhe.Text = ex.Message;
        }
        finally
        {
            BtnVerificar.IsEnabled = true;
            BtnContinuar.IsEnabled = AssinaturaConfirmada;
        }
    }

    private void MostrarStatus(bool ativa, AssinaturaStatusDto? dados)
    {
        var graca = !ativa && dados?.GracaAtiva == true;
        TbStatus.Text = ativa ? "Ativa" : graca ? "Em período de graça" : "Inativa";
        TbStatus.SetResourceReference(ForegroundProperty, ativa ? "SuccessBrush" : graca ? "WarningBrush" : "DangerBrush");
        TbDetalhe.Text = string.Join("\n", new[]
        {
            string.IsNullOrWhiteSpace(dados?.Plano) ? null : $"Plano: {dados.Plano}",
            string.IsNullOrWhiteSpace(dados?.ExpiraEm) ? null : $"Válida até {Data(dados.ExpiraEm)}",
            graca && !string.IsNullOrWhiteSpace(dados?.GracaExpiraEm) ? $"Acesso liberado até {Data(dados.GracaExpiraEm)}" : null,
            dados?.MensagemStatus
        }.Where(l => !string.IsNullOrWhiteSpace(l)));
    }

    private static string Data(string iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy") : iso;
}
