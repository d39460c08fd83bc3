/*
 * The send, offering-correction and delete handlers of ChamadaPage. Sending builds a report from
 * the selected lesson and class, the attendance rows and the typed counts. Correcting and deleting
 * act on the report id already held in _relatorioId. Each handler disables its own button around
 * the API call and re-enables it in finally, even when the call throws. After a send or delete,
 * the class list is reloaded with the same class id.
 */
using System.Windows;
using System.Windows.Controls;
using EBD_Ixvito.Services;
using EBD_Ixvito.Models;
using Newtonsoft.Json;

namespace EBD_Ixvito.Views.Pages;

/// <summary>
/// Pendente is the unmarked state. Any row still Pendente blocks sending.
/// </summary>
public enum StatusPresenca
{
    Pendente,
    Presente,
    Ausente
}

// Envio da chamada, correção da oferta e exclusão do relatório enviado.
public partial class ChamadaPage
{
    /// <summary>Quantidade digitada: vazio é 0; texto que não é inteiro ou negativo dá null.</summary>
    private static int? Quantidade(TextBox tb) =>
        string.IsNullOrWhiteSpace(tb.Text) ? 0 : int.TryParse(tb.Text.Trim(), out var n) && n >= 0 ? n : null;

    private async void BtnEnviar_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until both a lesson and a class are selected.
        if (CmbLicao.SelectedItem is not LicaoDto licao || LstClasses.SelectedItem is not ClasseStatusVM classe) return;

        // Counts unmarked rows, for example 3 rows still Pendente produce a warning naming 3.
        var pendentes = _linhas.Count(l => l.Status == StatusPresenca.Pendente);
        if (pendentes > 0)
        {
            EbdDialog.ShowWarning($"Marque todos os alunos como presente ou ausente ({pendentes} sem marcação).", "Chamada incompleta");
            return;
        }
        // Each count must pass Quantidade: "" gives 0, while "-1" or "2,5" gives null and stops
        // the send with a warning.
        if (Quantidade(TxtBiblias) is not int biblias || Quantidade(TxtRevistas) is not int revistas
            || Quantidade(TxtVisitantes) is not int visitantes)
        {
            EbdDialog.ShowWarning("Bíblias, revistas e visitantes devem ser números inteiros.", "Dados da classe");
            return;
        }
        // The send goes ahead only if the user confirms.
        if (!EbdDialog.Confirm($"Enviar a chamada de {classe.ClasseNome}? Depois de enviada ela fica travada; só a oferta pode ser corrigida.",
                "Enviar chamada", "Enviar", "Cancelar")) return;

        // The class offering is TotalOferta() and the note is trimmed text or null when blank.
        // Each row sends its id, its presence and its offering.
        var req = new RelatorioCreateRequest
        {
            LicaoId = licao.Id,
            ClasseId = classe.ClasseId,
            Relatorio = new RelatorioDataDto
            {
                QtdBiblias = biblias, QtdRevistas = revistas, QtdVisitantes = visitantes,
                ValorOferta = TotalOferta(),
                Anotacoes = string.IsNullOrWhiteSpace(TxtAnotacoes.Text) ? null : TxtAnotacoes.Text.Trim()
            },
            // Ausente não oferta: a oferta digitada para ele fica fora, como no total.
            Chamada = _linhas.Select(l => new ChamadaItemDto { AlunoId = l.AlunoId, Presente = l.Presente, Oferta = l.Presente ? l.Oferta : 0m }).ToList()
        };

        // Disabling the button keeps a second click from sending the same report while the request
        // is pending.
        BtnEnviar.IsEnabled = false;
        try
        {
            await ApiService.Instance.EnviarRelatorio(req);
            EbdDialog.ShowSuccess("Chamada enviada.", "Chamada");
            // Reloads the classes after a successful send, passing the id of the class just sent.
            await CarregarClassesAsync(classe.ClasseId);
        }
        catch (Exception ex)
        {
            // Any failure from the API or from the reload is shown with its message and the page
            // stays as it was.
            EbdDialog.ShowError(ex.Message, "Erro ao enviar a chamada");
        }
        finally
        {
            BtnEnviar.IsEnabled = true;
        }
    }

    private async void BtnCorrigirOferta_Click(object sender, RoutedEventArgs e)
    {
        // Without a report id there is nothing to correct, so the click is ignored.
        if (_relatorioId == null) return;
        // Vírgula ou ponto como separador decimal, como na oferta de cada aluno.
        if (!decimal.TryParse(TxtOfertaCorrigida.Text.Replace(",", ".").Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var valor) || valor < 0)
        {
            // Also reached for text like "1.234,50": swapping the comma gives "1.234.50", which
            // does not parse. Negative values end here too.
            EbdDialog.ShowWarning("Informe um valor de oferta válido, por exemplo 25,50.", "Oferta");
            return;
        }

        BtnCorrigirOferta.IsEnabled = false;
        try
        {
            await ApiService.Instance.AtualizarOferta(_relatorioId, new AtualizarOfertaRequest { ValorOferta = valor });
            // On success, rewrites the box with the accepted value to two decimal places in the
            // PtBr format.
            TxtOfertaCorrigida.Text = valor.ToString("0.00", PtBr);
            EbdDialog.ShowSuccess("Oferta corrigida.", "Oferta");
        }
        catch (Exception ex)
        {
            EbdDialog.ShowError(ex.Message, "Erro ao corrigir a oferta");
        }
        finally
        {
            BtnCorrigirOferta.IsEnabled = true;
        }
    }

    private async void BtnExcluirChamada_Click(object sender, RoutedEventArgs e)
    {
        // Deleting needs both a report id and a selected class, the class for its name in the
        // prompt and for the reload.
        if (_relatorioId == null || LstClasses.SelectedItem is not ClasseStatusVM classe) return;
        if (!EbdDialog.ConfirmDelete($"Excluir a chamada de {classe.ClasseNome} nesta lição? A presença dos alunos e a oferta enviadas " +
                "serão apagadas, e a chamada poderá ser feita de novo.", "Excluir chamada", "Excluir")) return;

        BtnExcluirChamada.IsEnabled = false;
        try
        {
            // The reload only runs if the delete succeeds, so a failed delete leaves the list as
            // it was.
            await ApiService.Instance.ExcluirRelatorio(_relatorioId);
            EbdDialog.ShowSuccess("Chamada excluída.", "Chamada");
            await CarregarClassesAsync(classe.ClasseId);
        }
        catch (Exception ex)
        {
            EbdDialog.ShowError(ex.Message, "Erro ao excluir a chamada");
        }
        finally
        {
            BtnExcluirChamada.IsEnabled = true;
        }
    }
}
