/*
 * Holds one editable order item for WPF binding: each property setter stores the value and raises
 * PropertyChanged with that property's name, so bound controls refresh.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages {
    // ══ VM do item ═══════════════════════════════════════════════════════
    public class ItemPedidoVM : INotifyPropertyChanged {
        private string _tipo = "ALUNO";
        private string _titulo = "";
        private string _descricao = "";
        private decimal _preco;
        private int _quantidade;
        /// <summary>
        /// Setters raise the event on every assignment, even when the value is unchanged, and do no
        /// validation, so a negative Quantidade or PrecoUnitario is stored as given.
        /// </summary>
        public string Tipo      { get => _tipo;      set { _tipo = value;      OnChange(nameof(Tipo)); } }
        public string Titulo    { get => _titulo;    set { _titulo = value;    OnChange(nameof(Titulo)); } }
        public string Descricao { get => _descricao; set { _descricao = value; OnChange(nameof(Descricao)); } }
        public decimal PrecoUnitario { get => _preco;   set { _preco = value;   OnChange(nameof(PrecoUnitario)); } }
        public int Quantidade        { get => _quantidade; set { _quantidade = value; OnChange(nameof(Quantidade)); } }
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChange(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
