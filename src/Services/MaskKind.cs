using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EBD_Ixvito.Views;

namespace EBD_Ixvito.Services;

/// <summary>
/// Input mask applied to a text box; None leaves the text unformatted.
/// </summary>
public enum MaskKind
{
    None,
    Phone,
    Cep,
    Money
}

/// <summary>
/// Liga uma caixa de texto a uma máscara de digitação e à tecla Enter.
/// </summary>
public static class MaskHelper
{
    /// <summary>
    /// Reformata o texto pela máscara a cada mudança (só os dígitos contam) e chama onEnter ao
    /// Enter. MaskKind.None deixa o texto como foi digitado.
    /// </summary>
    public static void Wire(TextBox box, MaskKind kind, Action onEnter)
    {
        if (kind != MaskKind.None)
        {
            box.TextChanged += (_, _) =>
            {
                var texto = Formatar(kind, new string(box.Text.Where(char.IsDigit).ToArray()));
                // O texto formatado formata-se igual, então a nova mudança pára aqui.
                if (texto == box.Text) return;
                box.Text = texto;
                box.CaretIndex = texto.Length;
            };
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            onEnter();
        };
    }

    /// <summary>Enter leva o foco a next ou, sem ele, ao próximo controle na ordem de tabulação.</summary>
    public static void AttachEnterAdvance(TextBox box, UIElement? next) =>
        Wire(box, MaskKind.None, () =>
        {
            if (next != null) next.Focus();
            else box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        });

    /// <summary>
    /// Telefone "(11) 98765-4321" ou "(11) 8765-4321", CEP "01310-100", dinheiro em centavos
    /// "1.234,56".
    /// </summary>
    private static string Formatar(MaskKind kind, string d)
    {
        if (d.Length == 0) return "";
        switch (kind)
        {
            case MaskKind.Phone:
                return IgrejaConfigDialog.FormatarTelefone(d);
            case MaskKind.Cep:
                return IgrejaConfigDialog.FormatarCep(d);
            case MaskKind.Money:
                return (decimal.Parse(d.Length > 15 ? d[..15] : d) / 100m).ToString("N2", new CultureInfo("pt-BR"));
            default:
                return d;
        }
    }
}
