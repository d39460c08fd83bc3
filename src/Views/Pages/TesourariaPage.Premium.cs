using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Microsoft.Win32;

namespace EBD_Ixvito.Views.Pages;

public partial class TesourariaPage:Page,IRefreshable
{
    /// <summary>
    /// Formats a TextBox as a money amount while the user types, treating every digit typed as
    /// cents.
    /// </summary>
    private sealed class MoneyInputState
    {
        public TextBox tb;
        public bool updating;
        internal void FormatarValor()
        {
            // Assigning tb.Text below raises TextChanged again, which calls back into this method,
            // so the flag stops that nested call from reformatting a second time.
            if(updating)return;
            updating=true;
            try
            {
                // Only digits are kept, and the last two become the decimals: typing "1234" gives
                // digits "1234" and the value 12.34, and a pasted "12,345" gives 123.45. An empty
                // box falls back to "0", shown as 0.00.
                var digitos=new string((tb.Text??"").Where(char.IsDigit).ToArray());
                if(digitos.Length==0)digitos="0";
                // The cap at 14 digits keeps the largest value at 999,999,999,999.99, and extra
                // digits typed at the end are dropped.
                if(digitos.Length>14)digitos=digitos.Substring(0,14);
                var valor=decimal.Parse(digitos,CultureInfo.InvariantCulture)/100m;
                tb.Text=valor.ToString("N2",PtBr);
                // Reformatting resets the caret, so it is moved to the end and the next digit is
                // appended after the last one.
                tb.CaretIndex=tb.Text.Length;
            }
            finally{updating=false;}
        }
        internal void OnTextChanged(object sender,TextChangedEventArgs e){FormatarValor();}
    }

    /// <summary>
    /// Draws an on/off switch from plain Borders and a label, where the state field alone decides
    /// every colour, the thumb position and the text.
    /// </summary>
    private sealed class ToggleSwitchState
    {
        public Border track;
        public bool state;
        public Border thumb;
        public TextBlock label;
        public string textOn;
        public string textOff;
        public Border container;
        internal void Atualizar()
        {
            track.Background=BrushFrom(state?"#16A34A":"#CBD5E1");
            // The thumb slides by changing its left margin, 3 when off and 23 when on.
            thumb.Margin=new Thickness(state?23:3,0,0,0);
            label.Text=state?textOn:textOff;
            label.Foreground=BrushFrom(state?"#15803D":"#475569");
            container.Background=BrushFrom(state?"#ECFDF5":"#F1F5F9");
            container.BorderBrush=BrushFrom(state?"#86EFAC":"#CBD5E1");
        }
        internal void OnClick(object sender,MouseButtonEventArgs e){state=!state;Atualizar();}
        internal bool GetState()=>state;
        /// <summary>
        /// Setting the state from code repaints the switch too, so the visuals always match the
        /// value that GetState returns.
        /// </summary>
        internal void SetState(bool v){state=v;Atualizar();}
    }

    /// <summary>
    /// Binds one movement to the page's dialogs so a row's buttons can call these handlers
    /// directly.
    /// </summary>
    private sealed class MovimentoActions
    {
        public TesourariaPage page;
        public FinanceiroMovimentoDto mov;
        internal async Task AbrirDetalhesAsync()
        {
            await page.AbrirDetalhesMovimentoDialog(mov);
        }
        internal async Task EditarAsync()
        {
            // Report offerings are edited in their own dialog, and every other movement goes to
            // the general movement dialog with no preset type.
            if(mov.EhOfertaRelatorio)await page.AbrirOfertaRelatorioDialog(mov);
            else await page.AbrirMovimentoDialogPremium(mov,null);
        }
        internal async Task ExcluirAsync()
        {
            await page.ExcluirMovimentoAsync(mov);
        }
    }

    /// <summary>
    /// Holds the controls of the full movement dialog. The handlers below keep categories, type
    /// cards and visible fields in step with cmbTipo, and SalvarAsync reads everything back on
    /// save.
    /// </summary>
    private sealed class MovimentoDialogState
    {
        public ComboBox transferenciaOrigem;
        public string comprovanteLocal;
        public TextBlock comprovanteLabel;
        public ComboBox categoria;
        public FinanceiroMovimentoDto mov;
        public ComboBox cmbTipo;
        public Grid fields;
        public Grid transferFields;
        public ComboBox transferenciaDestino;
        public List<FinanceiroContaDto> contasAtivas;
        public TextBox transferValor;
        public DatePicker transferData;
        public TextBox transferenciaDetalhes;
        public Window dlg;
        public TextBox valor;
        public DatePicker data;
        public TextBox descricao;
        public ComboBox conta;
        public ComboBox classe;
        public ComboBox forma;
        public TextBox obs;

        /// <summary>
        /// Filter for destination choices that excludes the account currently picked as the origin.
        /// </summary>
        internal bool DiferenteDaOrigem(FinanceiroContaDto c)=>c.Id!=ComboValue(transferenciaOrigem);

        internal void SelecionarComprovante(object sender,RoutedEventArgs e)
        {
            var dialog=new OpenFileDialog{Filter="Comprovantes (*.jpg;*.jpeg;*.png;*.webp;*.pdf)|*.jpg;*.jpeg;*.png;*.webp;*.pdf",Title="Selecionar comprovante"};
            // If the user cancels the file picker, the receipt chosen earlier, if any, stays in
            // place.
            if(!dialog.ShowDialog().GetValueOrDefault())return;
            try
            {
                // The file is only prepared here, and the upload waits for SalvarAsync. If
                // preparing throws, the path and the label keep their previous values.
                comprovanteLocal=PrepararComprovanteParaUpload(dialog.FileName);
                comprovanteLabel.Text=System.IO.Path.GetFileName(dialog.FileName);
            }
            catch(Exception ex){EbdDialog.ShowError(ex.Message,"Comprovante");}
        }

        internal void AtualizarCategorias()
        {
            // The current selection wins. When nothing is selected, as on first load, the edited
            // movement's category is used.
            var atual=categoria.SelectedValue as string??mov?.Categoria;
            // Only SAIDA gets expense categories, and any other type, transfers included, gets the
            // income list.
            var opcoes=(ComboValue(cmbTipo)=="SAIDA"
                ?new[]{("Revistas da EBD","Revistas da EBD"),("Material Didatico","Material Didatico"),("Eventos / Confraternizacoes","Eventos / Confraternizacoes"),("Outras Despesas","Outras Despesas")}
                :new[]{("Oferta","Oferta"),("Doacao","Doacao"),("Evento","Evento"),("Outras Entradas","Outras Entradas")}).ToList();
            // A category that is not in the fixed list, such as one saved earlier on an edited
            // movement, is put first so that switching types does not lose it.
            if(!string.IsNullOrWhiteSpace(atual)&&opcoes.All(o=>o.Item2!=atual))opcoes.Insert(0,(atual,atual));
            categoria.ItemsSource=opcoes.Select(i=>new ComboOption(i.Item1,i.Item2)).ToList();
            categoria.SelectedValue=!string.IsNullOrWhiteSpace(atual)?atual:opcoes[0].Item2;
        }
        internal void OnTipoChangedCategorias(object sender,SelectionChangedEventArgs e){AtualizarCategorias();}

        internal Border CriarTipoCard(string tipoCard,string titulo,string subtitulo,string iconPath,string accent,string bg)
        {
            // Each card keeps its own state object and subscribes to cmbTipo, so a change of type
            // repaints every card built so far.
            var estado=new TipoCardState{dialog=this,tipoCard=tipoCard,accent=accent};
            estado.card=new Border{CornerRadius=new CornerRadius(12),BorderThickness=new Thickness(1),BorderBrush=BrushFrom("#CBD5E1"),Padding=new Thickness(18),Margin=new Thickness(0,0,12,14),Cursor=Cursors.Hand};
            var grid=new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(62)});
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            grid.Children.Add(IconCircle(iconPath,estado.accent,bg));
            var textos=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
            estado.titleText=Text(titulo,18,"TextBrush",FontWeights.Bold,null);
            estado.subtitleText=Text(subtitulo,12,"TextSecondaryBrush",null,new Thickness(0,5,0,0));
            textos.Children.Add(estado.titleText);
            textos.Children.Add(estado.subtitleText);
            Grid.SetColumn(textos,1);
            grid.Children.Add(textos);
            // Filled dot for the selected type, hollow circle otherwise, matching the glyphs used
            // in TipoCardState.
            estado.mark=Text(ComboValue(cmbTipo)==estado.tipoCard?"●":"○",26,"AccentBrush",FontWeights.Bold,null);
            Grid.SetColumn(estado.mark,2);
            grid.Children.Add(estado.mark);
            estado.card.Child=grid;
            estado.card.MouseLeftButtonUp+=estado.OnCardClick;
            cmbTipo.SelectionChanged+=estado.OnTipoChanged;
            // An empty SelectionChanged is raised so the new card paints its selected or
            // unselected look right away. This also runs every other handler already attached to
            // cmbTipo.
            cmbTipo.RaiseEvent(new SelectionChangedEventArgs(Selector.SelectionChangedEvent,new List<object>(),new List<object>()));
            return estado.card;
        }

        internal void AtualizarCamposTransferencia()
        {
            bool transferencia=ComboValue(cmbTipo)=="TRANSFERENCIA";
            // Transfers use their own set of fields, so exactly one of the two grids is visible at
            // a time.
            fields.Visibility=transferencia?Visibility.Collapsed:Visibility.Visible;
            transferFields.Visibility=transferencia?Visibility.Visible:Visibility.Collapsed;
        }

        internal void OnOrigemChanged(object sender,SelectionChangedEventArgs e)
        {
            // When the origin becomes equal to the destination, the destination moves to the first
            // other active account, or to null if there is none.
            if(ComboValue(transferenciaOrigem)==ComboValue(transferenciaDestino))
                transferenciaDestino.SelectedValue=contasAtivas.FirstOrDefault(c=>c.Id!=ComboValue(transferenciaOrigem))?.Id;
        }

        internal void OnTipoChangedCampos(object sender,SelectionChangedEventArgs e){AtualizarCamposTransferencia();}

        /// <summary>
        /// Validation problems are thrown as InvalidOperationException with a message for the user.
        /// DialogResult is set only on success, apart from the missing-Id case below.
        /// </summary>
        internal async Task SalvarAsync()
        {
            if(ComboValue(cmbTipo)=="TRANSFERENCIA")
            {
                // With NumberStyles.Number and PtBr, a formatted value such as "1.234,56" parses
                // as 1234.56, which matches what MoneyInputState writes.
                if(!decimal.TryParse(transferValor.Text,NumberStyles.Number,PtBr,out var valorTransferencia))
                    throw new InvalidOperationException("Informe um valor valido.");
                var origem=ComboValue(transferenciaOrigem);
                var destino=ComboValue(transferenciaDestino);
                if(string.IsNullOrWhiteSpace(origem)||string.IsNullOrWhiteSpace(destino))
                    throw new InvalidOperationException("Selecione a conta de origem e a conta de destino.");
                if(origem==destino)
                    throw new InvalidOperationException("A conta de origem e destino nao podem ser a mesma.");
                // The amount check runs after the account checks, so missing or equal accounts are
                // reported first.
                if(valorTransferencia<=0)
                    throw new InvalidOperationException("Informe um valor maior que zero.");
                var transferencia=new FinanceiroTransferenciaRequest{ContaOrigemId=origem,ContaDestinoId=destino,Valor=valorTransferencia};
                // With no date picked, today is used, sent as yyyy-MM-dd.
                transferencia.DataMovimento=(transferData.SelectedDate??DateTime.Today).ToString("yyyy-MM-dd");
                // Blank notes are sent as null rather than as an empty string.
                transferencia.Observacoes=string.IsNullOrWhiteSpace(transferenciaDetalhes.Text)?null:transferenciaDetalhes.Text.Trim();
                await ApiService.Instance.TransferirEntreContas(transferencia);
                // A transfer has no receipt step, so the dialog closes as soon as the API call
                // returns.
                dlg.DialogResult=true;
                return;
            }
            if(!decimal.TryParse(valor.Text,NumberStyles.Number,PtBr,out var valorMovimento))
                throw new InvalidOperationException("Informe um valor valido.");
            // Falls back to ENTRADA when no type is selected.
            var request=new FinanceiroMovimentoRequest{Tipo=ComboValue(cmbTipo)??"ENTRADA"};
            request.DataMovimento=(data.SelectedDate??DateTime.Today).ToString("yyyy-MM-dd");
            request.Descricao=descricao.Text.Trim();
            request.Categoria=ComboValue(categoria)??"";
            request.Valor=valorMovimento;
            request.ContaId=ComboValue(conta);
            // An empty class selection is sent as null rather than as an empty Id.
            request.ClasseId=string.IsNullOrWhiteSpace(ComboValue(classe))?null:ComboValue(classe);
            request.FormaPagamento=ComboValue(forma)??"Dinheiro";
            request.Observacoes=string.IsNullOrWhiteSpace(obs.Text)?null:obs.Text.Trim();
            // Description and category are checked only after the request is built, so the
            // whitespace-only case has already been trimmed to empty.
            if(string.IsNullOrWhiteSpace(request.Descricao)||string.IsNullOrWhiteSpace(request.Categoria))
                throw new InvalidOperationException("Descricao e categoria sao obrigatorias.");
            ApiResponse resposta;
            if(mov==null)resposta=await ApiService.Instance.CriarMovimentacaoFinanceira(request);
            else resposta=await ApiService.Instance.AtualizarMovimentacaoFinanceira(mov.Id,request);
            // When editing, the existing Id is used. A new movement depends on the API returning
            // the Id, and then becomes the edited one, so a save after a failed upload updates it
            // instead of creating it again.
            var id=mov?.Id??resposta?.Id;
            if(mov==null&&!string.IsNullOrWhiteSpace(id))mov=new FinanceiroMovimentoDto{Id=id};
            // The receipt is uploaded only after the movement is saved. If the upload fails, the
            // movement stays saved and the dialog stays open. With no Id the dialog closes, since
            // saving again would record the movement twice.
            if(!string.IsNullOrWhiteSpace(comprovanteLocal))
            {
                if(string.IsNullOrWhiteSpace(id))
                {
                    dlg.DialogResult=true;
                    throw new InvalidOperationException("Movimentacao salva, mas a API nao retornou o ID para anexar o comprovante.");
                }
                // The dialog closes only after the upload finishes. If it throws, the line below
                // is skipped.
                await ApiService.Instance.UploadComprovanteMovimentacao(id,comprovanteLocal);
            }
            dlg.DialogResult=true;
        }
    }

    /// <summary>
    /// Visual state of one type card, kept apart so that each card reacts to cmbTipo on its own.
    /// </summary>
    private sealed class TipoCardState
    {
        public string tipoCard;
        public TextBlock mark;
        public Border card;
        public string accent;
        public TextBlock titleText;
        public TextBlock subtitleText;
        public MovimentoDialogState dialog;
        internal void OnCardClick(object sender,MouseButtonEventArgs e)
        {
            // Changing SelectedValue raises SelectionChanged, which repaints every card.
            // Categories are also refreshed here for the new type.
            dialog.cmbTipo.SelectedValue=tipoCard;
            dialog.AtualizarCategorias();
        }
        internal void OnTipoChanged(object sender,SelectionChangedEventArgs e)
        {
            bool selecionado=ComboValue(dialog.cmbTipo)==tipoCard;
            mark.Text=selecionado?"●":"○";
            card.BorderBrush=BrushFrom(selecionado?accent:"#CBD5E1");
            // The tinted background appears only when selected. Unselected cards use a dark fill
            // in dark theme and a fully transparent one otherwise.
            string fundo=tipoCard=="TRANSFERENCIA"?"#EEF2FF":tipoCard=="SAIDA"?"#FEF2F2":"#ECFDF5";
            card.Background=BrushFrom(selecionado?fundo:ThemeService.Instance.IsDark?"#0B1B31":"#00FFFFFF");
            titleText.Foreground=selecionado?BrushFrom(accent):(Brush)Application.Current.FindResource("TextBrush");
            subtitleText.Foreground=selecionado?BrushFrom("#334155"):(Brush)Application.Current.FindResource("TextSecondaryBrush");
            mark.Foreground=selecionado?BrushFrom(accent):(Brush)Application.Current.FindResource("TextSecondaryBrush");
        }
    }

    /// <summary>
    /// A lighter movement dialog where the category is free text instead of a fixed list, with no
    /// receipt or transfer handling.
    /// </summary>
    private sealed class MovimentoSimplesDialogState
    {
        public ComboBox cmbTipo;
        public System.Windows.Shapes.Path heroIcon;
        public TextBlock heroTitle;
        public TextBlock heroSubtitle;
        public TextBox categoria;
        public TextBox valor;
        public DatePicker data;
        public TextBox descricao;
        public ComboBox conta;
        public ComboBox classe;
        public ComboBox forma;
        public TextBox obs;
        public FinanceiroMovimentoDto mov;
        public Window dlg;
        internal void OnTipoChanged(object sender,SelectionChangedEventArgs e)
        {
            var tipo=ComboValue(cmbTipo);
            // The header icon and texts follow the type, falling back to ENTRADA when none is
            // selected.
            AtualizarMovimentoHero(heroIcon,heroTitle,heroSubtitle,tipo??"ENTRADA",null,null);
            // The category is replaced only when empty or still holding one of the two defaults.
            // For example, "Oferta" becomes "Despesa geral" when switching to SAIDA, but a
            // category the user typed is kept.
            bool trocar=string.IsNullOrWhiteSpace(categoria.Text);
            if(!trocar)trocar=categoria.Text=="Oferta"||categoria.Text=="Despesa geral";
            if(trocar)categoria.Text=tipo=="SAIDA"?"Despesa geral":"Oferta";
        }
        internal async Task SalvarAsync()
        {
            // Parses the same way as the full dialog, so "1.234,56" becomes 1234.56.
            if(!decimal.TryParse(valor.Text,NumberStyles.Number,PtBr,out var valorMovimento))
                throw new InvalidOperationException("Informe um valor válido.");
            var request=new FinanceiroMovimentoRequest{Tipo=ComboValue(cmbTipo)??"ENTRADA"};
            request.DataMovimento=(data.SelectedDate??DateTime.Today).ToString("yyyy-MM-dd");
            request.Descricao=descricao.Text.Trim();
            request.Categoria=categoria.Text.Trim();
            request.Valor=valorMovimento;
            request.ContaId=ComboValue(conta);
            request.ClasseId=string.IsNullOrWhiteSpace(ComboValue(classe))?null:ComboValue(classe);
            request.FormaPagamento=ComboValue(forma)??"Dinheiro";
            request.Observacoes=string.IsNullOrWhiteSpace(obs.Text)?null:obs.Text.Trim();
            if(string.IsNullOrWhiteSpace(request.Descricao)||string.IsNullOrWhiteSpace(request.Categoria))
                throw new InvalidOperationException("Descrição e categoria são obrigatórias.");
            // With no movement given, a new one is created. Otherwise the existing Id is updated.
            if(mov==null)await ApiService.Instance.CriarMovimentacaoFinanceira(request);
            else await ApiService.Instance.AtualizarMovimentacaoFinanceira(mov.Id,request);
            dlg.DialogResult=true;
        }
    }

    /// <summary>
    /// Holds the controls of the account dialog. The active and default flags are read through the
    /// getAtiva and getPadrao delegates.
    /// </summary>
    private sealed class ContaDialogState
    {
        public TextBlock placeholderNome;
        public TextBox nome;
        public FinanceiroContaDto contaAtual;
        public ComboBox tipo;
        public Grid grid;
        public Window dlg;
        public TextBox saldo;
        public ComboBox banco;
        public TextBox conta;
        public TextBox digito;
        public TextBox agencia;
        public Func<bool> getAtiva;
        public Func<bool> getPadrao;
        public TextBox descricao;
        internal void OnNomeChanged(object sender,TextChangedEventArgs e)
        {
            // The hint text shows only while the name box is empty.
            placeholderNome.Visibility=string.IsNullOrEmpty(nome.Text)?Visibility.Visible:Visibility.Collapsed;
        }
        /// <summary>
        /// Matches a bank option, by its second item, against the edited account's bank, ignoring
        /// case. It reads contaAtual, so it can only be used while editing an account.
        /// </summary>
        internal bool MesmoBanco((string,string) b)=>string.Equals(b.Item2,contaAtual.Banco,StringComparison.OrdinalIgnoreCase);
        internal void AtualizarCamposBanco()
        {
            // A CAIXA account hides every grid child in rows 1 and 2, and any other type shows
            // them again. Children in other rows are left untouched.
            bool caixa=ComboValue(tipo)=="CAIXA";
            foreach(UIElement c in grid.Children)
            {
                int row=Grid.GetRow(c);
                if(row>=1&&row<=2)c.Visibility=caixa?Visibility.Collapsed:Visibility.Visible;
            }
        }
        internal void OnTipoChanged(object sender,SelectionChangedEventArgs e){AtualizarCamposBanco();}
    }
}
