using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EBD_Ixvito.Controls;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using Colors = System.Windows.Media.Colors;
using MessageBox = System.Windows.MessageBox;

namespace EBD_Ixvito.Views.Pages;

public partial class TesourariaPage : Page, IRefreshable
{
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private static readonly string[] ChartColors = ["#3157D5", "#16A34A", "#F59E0B", "#7C3AED", "#EF4444", "#0F9B8E"];
    private static readonly (string Stroke, string Fill)[] _coresContas =
    [
        ("#F59E0B", "#FEF3C7"), ("#16A34A", "#DCFCE7"), ("#3157D5", "#E8EEFF"), ("#7C3AED", "#EDE9FE"), ("#0F9B8E", "#CCFBF1")
    ];

    /// <summary>
    /// Axis labels drop decimals and use the current culture's grouping, so 12500.7 shows as "R$
    /// 12,501" or "R$ 12.501" depending on culture.
    /// </summary>
    private string FormatarValorEixo(double value) => _valoresOcultos ? "•••" : $"R$ {value:N0}";

    private static readonly (string Codigo, string Nome)[] BancosBrasil =
    [
        ("001", "Banco do Brasil"),
        ("237", "Bradesco"),
        ("104", "Caixa Econômica Federal"),
        ("341", "Itaú Unibanco"),
        ("033", "Santander"),
        ("756", "Sicoob"),
        ("748", "Sicredi"),
        ("077", "Banco Inter"),
        ("260", "Nubank"),
        ("336", "C6 Bank"),
        ("208", "BTG Pactual"),
        ("041", "Banrisul"),
        ("212", "Banco Original"),
        ("422", "Banco Safra"),
        ("004", "Banco do Nordeste"),
        ("070", "BRB - Banco de Brasília"),
        ("085", "Cooperativa Central de Crédito Ailos"),
        ("", "Outro / Não informado")
    ];

    /// <summary>
    /// Colours cycle by index, so the seventh category reuses the first colour (index 6 % 6 = 0).
    /// </summary>
    private TesourariaPage.CategoriaVM CriarCategoriaVM(EBD_Ixvito.Models.FinanceiroCategoriaDto c, int i) =>
        new(c, ChartColors[i % ChartColors.Length], _dados.Resumo.TotalSaidas, _valoresOcultos);

    private sealed class CategoriaVM
    {
        public CategoriaVM(EBD_Ixvito.Models.FinanceiroCategoriaDto dto, string color, decimal totalGeral, bool ocultarValores)
        {
            Categoria = dto.Categoria;
            Total = dto.Total;
            // When the total of expenses is zero or negative the share is reported as 0 instead of
            // dividing by zero; decimal division here would throw, not yield infinity.
            var share = totalGeral > 0 ? dto.Total / totalGeral * 100 : 0;
            // The percentage stays visible when amounts are hidden, so "••• (25.0%)" still shows
            // each category's share.
            TotalLabel = ocultarValores ? $"••• ({share:N1}%)" : $"{Money(dto.Total)} ({share:N1}%)";
            Brush = BrushFrom(color);
        }

        public string Categoria { get; }
        public decimal Total { get; }
        public string TotalLabel { get; }
        public System.Windows.Media.Brush Brush { get; }
    }
}
