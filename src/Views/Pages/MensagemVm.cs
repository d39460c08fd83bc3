using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EBD_Ixvito.Views.Pages
{
    // View-model de linha do chat. Encapsula a MensagemDto e adiciona props visuais
    // (Iniciais, BgBrush do avatar, Preview) ao recordatório que o XAML precisa sem
    // ficar fazendo trabalho de formatação dentro do template.
    public class MensagemVm
    {
        public MensagemDto Mensagem { get; }

        // Atalhos pra DataTriggers do XAML.
        public bool Lida => Mensagem.Lida;
        public string Iniciais => Mensagem.Iniciais;
        /// <summary>
        /// This is fixed at construction, so changing whether a message was received means building
        /// a new row.
        /// </summary>
        public Visibility EnviarMensagemVisibility { get; }
        public ImageSource AvatarImage => AvatarCache.Get(Mensagem.RemetenteFotoPerfilUrl);

        // Preview truncado em 80 chars pra lista não explodir com mensagens longas.
        public string Preview
        {
            get
            {
                var s = Mensagem.Corpo ?? "";
                // A null body shows as empty. Anything longer than 80 chars is cut to 80 and gets
                // "..." appended, so a preview is at most 83 chars.
                return s.Length <= 80 ? s : s.Substring(0, 80) + "...";
            }
        }

        // Categoria calculada pela página, usada na chip colorida da lista.
        public string CategoriaLabel => MensagensPage.CategoriaDe(Mensagem);

        /// <summary>
        /// Each read builds a new brush and recomputes the category. Background and text colours
        /// come from the same label.
        /// </summary>
        public Brush CategoriaBgBrush
            => new SolidColorBrush(MensagensPage.ColoresDaCategoria(CategoriaLabel).bg);

        public Brush CategoriaTextBrush
            => new SolidColorBrush(MensagensPage.ColoresDaCategoria(CategoriaLabel).fg);

        public Brush AvatarBrush
        {
            get
            {
                var palette = new[]
                {
                    Color.FromRgb(0x3B, 0x82, 0xF6),
                    Color.FromRgb(0x10, 0xB9, 0x81),
                    Color.FromRgb(0xA8, 0x55, 0xF7),
                    Color.FromRgb(0xF5, 0x9E, 0x0B),
                    Color.FromRgb(0xEF, 0x44, 0x44),
                    Color.FromRgb(0x06, 0xB6, 0xD4),
                    Color.FromRgb(0x84, 0xCC, 0x16),
                };
                int hash = 0;
                // The mask clears the sign bit after each step, so the modulo index stays
                // non-negative even after overflow. The same initials always get the same colour.
                // For example, "AB" gives 65, then 65*31+66 = 2081, and 2081 % 7 = 2, which picks
                // the third colour.
                foreach (var ch in Iniciais ?? "?") hash = (hash * 31 + ch) & 0x7fffffff;
                return new SolidColorBrush(palette[hash % palette.Length]);
            }
        }

        public MensagemVm(MensagemDto m, bool recebida)
        {
            Mensagem = m;
            // Só mensagens recebidas mostram o botão de responder.
            EnviarMensagemVisibility = recebida ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // View-model dos botões numéricos da paginação. Usamos classe própria em vez
    // de int porque o DataTemplate do XAML precisa de Ativa além do número.
    public class PaginaVm
    {
        public int Numero { get; }
        public bool Ativa { get; }
        public PaginaVm(int n, bool ativa) { Numero = n; Ativa = ativa; }
    }
}
