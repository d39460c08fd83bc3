/*
 * Holds the row models the reports page binds: one per lesson with its progress status, and one
 * per class in a quarter ranking.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace EBD_Ixvito.Views.Pages;

// View model para exibir progresso de lições lecionadas/fechadas
internal class LicaoStatusVM
{
    public int NumeroAula { get; set; }
    public string Id { get; set; } = "";
    public string LicaoId { get; set; } = "";
    public string RelGeralId { get; set; }
    public string Titulo { get; set; } = "";
    public string DataAula { get; set; } = "";
    public string DataFormatada { get; set; } = "";
    public string Status { get; set; } = "PENDENTE"; // PENDENTE, INICIADA, CONCLUIDA, FECHADO
    /// <summary>
    /// Maps the status to its display text and accepts `CONCLUÍDA` with or without the accent; any
    /// unknown value shows as "Pendente".
    /// </summary>
    public string StatusLabel => Status switch
    {
        "FECHADO" => "Fechado ✓",
        "CONCLUIDA" or "CONCLUÍDA" => "Concluído",
        "INICIADA" => "Em aberto",
        _ => "Pendente"
    };
}

// View model para exibir ranking de classes por trimestre
internal class TrimRankVM
{
    /// <summary>
    /// Ranking position as received; nothing here computes it.
    /// </summary>
    public int Posicao { get; set; }
    public string Classe { get; set; } = "";
    public int Presentes { get; set; }
    public int Matriculados { get; set; }
    public double AproveitamentoPercentual { get; set; }
}
