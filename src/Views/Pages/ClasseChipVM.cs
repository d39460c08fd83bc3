using System.ComponentModel;

namespace EBD_Ixvito.Views.Pages;

/// <summary>Item da lista de chips de turma.
/// Propriedade <see cref="IsSelected"/> implementa <see cref="INotifyPropertyChanged"/>
/// para a coloração dos chips ser reativa.</summary>
public class ClasseChipVM : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// This is a non-nullable string with no initialiser, so it stays null until the caller sets
    /// it.
    /// </summary>
    public string ClasseId { get; set; }
    public string Nome { get; set; } = "";
    public int Count { get; set; }
    private bool _selected;
    public bool IsSelected
    {
        get => _selected;
        set
        {
            if (_selected != value)
            {
                _selected = value;
                // The event fires only on a real change, so setting the same value does not
                // recolour the chips again.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
