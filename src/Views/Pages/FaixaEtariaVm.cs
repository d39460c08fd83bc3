using System.ComponentModel;
using EBD_Ixvito.Models;

namespace EBD_Ixvito.Views.Pages;

/// <summary>Card de faixa etária. <see cref="Visivel"/> avisa a mudança para a busca esconder o card.</summary>
public class FaixaEtariaVm : INotifyPropertyChanged
{
    public FaixaEtariaVm(FaixaEtariaDto faixa, bool podeEditar)
    {
        Faixa = faixa;
        PodeEditar = podeEditar;
    }

    public FaixaEtariaDto Faixa { get; }
    public bool PodeEditar { get; }

    private bool _visivel = true;
    public bool Visivel
    {
        get => _visivel;
        set
        {
            if (_visivel == value) return;
            _visivel = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Visivel)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
