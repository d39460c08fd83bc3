using System.Windows;
using System.Windows.Controls;
using EBD_Ixvito.Services;
using EBD_Ixvito.Models;
using Newtonsoft.Json;

namespace EBD_Ixvito.Views.Pages;

/// <summary>
/// Pendente is the first member, so it is the default value before a mark is made.
/// </summary>
public enum StatusPresenca
{
    Pendente,
    Presente,
    Ausente
}
