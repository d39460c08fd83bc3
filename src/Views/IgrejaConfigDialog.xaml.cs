/*
 * Edits the signed-in user's church record in a modal window. On load it reads the user from the
 * session, fills the state combo from a fixed table and fetches the church through the API
 * service. It then shows the CNPJ, CEP and phone with masks, while a shared flag stops the mask
 * handlers from reformatting. Logo changes are only recorded locally, as a pending file path or a
 * removal flag, and are sent after the text fields when saving. Saving strips the masks, turns
 * blank fields into null and writes the new church name back into the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using EBD_Ixvito.Services;
using EBD_Ixvito.Models;

namespace EBD_Ixvito.Views
{
    public partial class IgrejaConfigDialog : Window
    {
        /// <summary>
        /// Session user captured once, at construction. If it is null or has no church id, loading
        /// does nothing and saving shows an error.
        /// </summary>
        private readonly UsuarioDto? _user;
        /// <summary>
        /// Local file chosen as the new logo. It is uploaded only on save, and ignored while
        /// _logoRemovido is set.
        /// </summary>
        private string? _logoPathPendente;
        /// <summary>
        /// Set by the remove button and cleared by picking a new file, so at most one logo action
        /// is pending.
        /// </summary>
        private bool _logoRemovido;
        /// <summary>
        /// Reentrancy guard. It is true while code writes to the text boxes, so the TextChanged
        /// mask handlers skip their own reformatting.
        /// </summary>
        private bool _atualizando;
        private bool _isAdmin;

        public IgrejaConfigDialog()
        {
            InitializeComponent();
            _user = SessionService.Instance.Usuario;
            // Exact, case-sensitive comparison; any other profile, or no user, makes the dialog
            // read-only once loading starts.
            _isAdmin = _user?.Perfil == "ADMIN";

            ConfigurarEstados();

            // CmbEstado and TxtInformacoes are not in this list.
            foreach (var tb in new[] { TxtNome, TxtNomeFantasia, TxtCnpj, TxtEndereco, TxtNumero,
                                       TxtComplemento, TxtBairro, TxtCidade, TxtCep, TxtTelefone, TxtEmail })
            {
                MaskHelper.AttachEnterAdvance(tb, null);
            }

            // The scale is applied before the fetch, and awaiting inside the handler keeps the
            // window responsive while the request runs.
            Loaded += async (_, _) =>
            {
                UiScaleService.Instance.ApplyDialog(this);
                await CarregarAsync();
            };
        }

        /// <summary>
        /// Items bind through their Text and Value properties, so SelectedValue is the two-letter
        /// abbreviation, or "" for the placeholder.
        /// </summary>
        private void ConfigurarEstados()
        {
            CmbEstado.DisplayMemberPath = "Text";
            CmbEstado.SelectedValuePath = "Value";
            // The placeholder's value is the empty string, which saving turns into a null state.
            var estados = new List<Views.Pages.ComboOption> { new("Selecione o estado", "") };
            foreach (var (uf, nome) in EstadosBr)
                estados.Add(new Views.Pages.ComboOption($"{uf} - {nome}", uf));
            CmbEstado.ItemsSource = estados;
            CmbEstado.SelectedIndex = 0;
        }

        private async Task CarregarAsync()
        {
            if (_user == null || string.IsNullOrEmpty(_user.IgrejaId)) return;
            // Controls are disabled before the fetch, so a non-admin never gets editable fields,
            // not even briefly.
            if (!_isAdmin) DesabilitarEdicao();

            Loading.Visibility = Visibility.Visible;
            try
            {
                // A response with no Dados is not an error here; it takes the fallback branch
                // below.
                var resp = await ApiService.Instance.ObterIgreja(_user.IgrejaId);
                var igreja = resp?.Dados;
                if (igreja == null)
                {
                    // Fallback: usa nome do usuário
                    TxtNome.Text = _user.IgrejaNome ?? "";
                    return;
                }
                Preencher(igreja);
            }
            catch (Exception ex)
            {
                TxtNome.Text = _user.IgrejaNome ?? "";
                // Saving the half-filled form would blank the fields that failed to load.
                BtnSalvar.IsEnabled = false;
                EbdDialog.ShowError(ex.Message, "Configurações");
            }
            finally
            {
                Loading.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Includes the logo buttons and the save button, so nothing can be changed or sent.
        /// </summary>
        private void DesabilitarEdicao()
        {
            foreach (var c in new Control[] { TxtNome, TxtNomeFantasia, TxtCnpj, TxtEndereco, TxtNumero,
                                              TxtComplemento, TxtBairro, TxtCidade, CmbEstado, TxtCep,
                                              TxtTelefone, TxtEmail, TxtInformacoes,
                                              BtnAlterarLogo, BtnRemoverLogo, BtnSalvar })
                c.IsEnabled = false;
        }

        /// <summary>
        /// Server values are reduced to digits and masked again, so stored and already-formatted
        /// values look the same. For example, a CNPJ stored as 12345678000199 shows as
        /// 12.345.678/0001-99.
        /// </summary>
        private void Preencher(IgrejaDto d)
        {
            // Without the flag, each assignment below would fire its mask handler and reformat a
            // second time.
            _atualizando = true;
            try
            {
                TxtNome.Text = d.Nome ?? "";
                TxtNomeFantasia.Text = d.NomeFantasia ?? "";
                TxtCnpj.Text = FormatarCnpj(SoDigitos(d.Cnpj ?? ""));
                TxtEndereco.Text = d.Endereco ?? "";
                TxtNumero.Text = d.Numero ?? "";
                TxtComplemento.Text = d.Complemento ?? "";
                TxtBairro.Text = d.Bairro ?? "";
                TxtCidade.Text = d.Cidade ?? "";
                // Null or empty selects the placeholder entry, whose value is "".
                CmbEstado.SelectedValue = d.Estado ?? "";
                TxtCep.Text = FormatarCep(SoDigitos(d.Cep ?? ""));
                TxtTelefone.Text = FormatarTelefone(SoDigitos(d.Telefone ?? ""));
                TxtEmail.Text = d.Email ?? "";
                TxtInformacoes.Text = d.Informacoes ?? "";
                TbInfoCounter.Text = $"{TxtInformacoes.Text.Length}/255";

                if (!string.IsNullOrEmpty(d.LogoUrl))
                    CarregarLogoUrl(d.LogoUrl);
                else
                    MostrarPlaceholderLogo();
            }
            finally { _atualizando = false; }
        }

        /// <summary>
        /// A malformed URL throws in the Uri constructor, and any failure falls back to the
        /// placeholder instead of surfacing an error.
        /// </summary>
        private void CarregarLogoUrl(string url)
        {
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(url);
                bi.EndInit();
                ImgLogo.Source = bi;
                LogoPlaceholder.Visibility = Visibility.Collapsed;
                ImgLogo.Visibility = Visibility.Visible;
            }
            catch
            {
                MostrarPlaceholderLogo();
            }
        }

        /// <summary>
        /// Used only for the file picked in BtnAlterarLogo_Click, as a preview before anything is
        /// uploaded.
        /// </summary>
        private void CarregarLogoArquivoLocal(string path)
        {
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the file into memory during EndInit, so the image does not keep the
                // chosen file open.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(path);
                bi.EndInit();
                ImgLogo.Source = bi;
                LogoPlaceholder.Visibility = Visibility.Collapsed;
                ImgLogo.Visibility = Visibility.Visible;
            }
            catch
            {
                MostrarPlaceholderLogo();
            }
        }

        /// <summary>
        /// Clears the image source as well as hiding it, so no stale logo remains behind the
        /// placeholder.
        /// </summary>
        private void MostrarPlaceholderLogo()
        {
            ImgLogo.Source = null;
            ImgLogo.Visibility = Visibility.Collapsed;
            LogoPlaceholder.Visibility = Visibility.Visible;
        }

        // ==== MÁSCARAS ====

        private void DigitsOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the first character of each text composition is checked. Whatever still reaches
            // the box is stripped by SoDigitos when the mask runs.
            if (e.Text.Length > 0 && !char.IsDigit(e.Text, 0)) e.Handled = true;
        }

        /// <summary>
        /// Keeps only digit characters, e.g. "12.345-6" becomes "123456".
        /// </summary>
        private static string SoDigitos(string s) => new(s.Where(char.IsDigit).ToArray());

        /// <summary>
        /// Caps the input at 8 digits and puts the hyphen after the fifth: "12345678" becomes
        /// "12345-678", while "1234" stays as typed.
        /// </summary>
        internal static string FormatarCep(string digitos)
        {
            if (digitos.Length == 0) return "";
            if (digitos.Length > 8) digitos = digitos[..8];
            if (digitos.Length <= 5) return digitos;
            return digitos[..5] + "-" + digitos[5..];
        }

        /// <summary>
        /// Caps the input at 11 digits and wraps the area code in parentheses; the hyphen position
        /// depends on length. Ten digits "1234567890" give "(12) 3456-7890", eleven digits
        /// "12345678901" give "(12) 34567-8901", and a lone "1" shows as "(1".
        /// </summary>
        internal static string FormatarTelefone(string digitos)
        {
            if (digitos.Length == 0) return "";
            if (digitos.Length > 11) digitos = digitos[..11];
            return digitos.Length switch
            {
                <= 2 => "(" + digitos,
                <= 6 => $"({digitos[..2]}) {digitos[2..]}",
                <= 10 => $"({digitos[..2]}) {digitos[2..6]}-{digitos[6..]}",
                _ => $"({digitos[..2]}) {digitos[2..7]}-{digitos[7..]}"
            };
        }

        /// <summary>
        /// Caps the input at 14 digits and adds separators as groups fill: "12345" becomes
        /// "12.345", "12345678" becomes "12.345.678", and "12345678000199" becomes
        /// "12.345.678/0001-99".
        /// </summary>
        private static string FormatarCnpj(string digitos)
        {
            if (digitos.Length == 0) return "";
            if (digitos.Length > 14) digitos = digitos[..14];
            return digitos.Length switch
            {
                <= 2 => digitos,
                <= 5 => $"{digitos[..2]}.{digitos[2..]}",
                <= 8 => $"{digitos[..2]}.{digitos[2..5]}.{digitos[5..]}",
                <= 12 => $"{digitos[..2]}.{digitos[2..5]}.{digitos[5..8]}/{digitos[8..]}",
                _ => $"{digitos[..2]}.{digitos[2..5]}.{digitos[5..8]}/{digitos[8..12]}-{digitos[12..]}"
            };
        }

        /// <summary>
        /// Setting tb.Text raises TextChanged again. The flag makes that nested call return at once
        /// instead of recursing, and it also silences the handlers during Preencher.
        /// </summary>
        private void AplicarMascara(TextBox tb, Func<string, string> formatador)
        {
            if (_atualizando) return;
            _atualizando = true;
            try
            {
                var raw = SoDigitos(tb.Text);
                tb.Text = formatador(raw);
                // Replacing the text resets the caret, so it is moved to the end; an edit in the
                // middle of the text therefore sends the cursor to the end.
                tb.CaretIndex = tb.Text.Length;
            }
            finally { _atualizando = false; }
        }

        private void TxtCep_TextChanged(object sender, TextChangedEventArgs e) => AplicarMascara(TxtCep, FormatarCep);
        private void TxtTelefone_TextChanged(object sender, TextChangedEventArgs e) => AplicarMascara(TxtTelefone, FormatarTelefone);
        private void TxtCnpj_TextChanged(object sender, TextChangedEventArgs e) => AplicarMascara(TxtCnpj, FormatarCnpj);

        private void TxtInformacoes_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Recounts on every change, including the ones Preencher makes, since this handler
            // ignores _atualizando.
            TbInfoCounter.Text = $"{TxtInformacoes.Text.Length}/255";
        }

        // ==== LOGO ====

        private void BtnAlterarLogo_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Selecionar logo da igreja",
                Filter = "Imagens (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp"
            };
            // ShowDialog returns bool?, and only true means a file was chosen.
            if (dlg.ShowDialog() != true) return;

            var fi = new FileInfo(dlg.FileName);
            // The limit is 5 * 1024 * 1024 = 5,242,880 bytes, checked from the file size without
            // reading the file.
            if (fi.Length > 5 * 1024 * 1024)
            {
                EbdDialog.ShowError("A imagem deve ter no máximo 5 MB.", "Logo da igreja");
                return;
            }
            // Only the path is kept here; the upload waits for save.
            _logoPathPendente = dlg.FileName;
            _logoRemovido = false;
            CarregarLogoArquivoLocal(dlg.FileName);
        }

        private void BtnRemoverLogo_Click(object sender, RoutedEventArgs e)
        {
            // Removal needs confirmation and, like a new file, is only sent to the server on save.
            if (!EbdDialog.ConfirmDelete("Remover o logo da igreja?", "Logo", "Remover"))
                return;
            _logoPathPendente = null;
            _logoRemovido = true;
            MostrarPlaceholderLogo();
        }

        // ==== SALVAR ====

        private async void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (_user == null || string.IsNullOrEmpty(_user.IgrejaId))
            {
                EbdDialog.ShowError("Sessão inválida.", "Configurações");
                return;
            }

            // The name is the only required field; every other field may be left blank.
            var nome = TxtNome.Text.Trim();
            if (string.IsNullOrWhiteSpace(nome))
            {
                EbdDialog.ShowError("Informe o nome da igreja.", "Configurações");
                return;
            }

            Loading.Visibility = Visibility.Visible;
            BtnSalvar.IsEnabled = false;
            try
            {
                // Masked fields are stripped back to digits and blanks become null. For example, a
                // CEP box showing "12345-678" sends "12345678".
                var update = new IgrejaUpdateRequest
                {
                    Nome = nome,
                    NomeFantasia = Trimmed(TxtNomeFantasia.Text),
                    Cnpj = Trimmed(SoDigitos(TxtCnpj.Text)),
                    Endereco = Trimmed(TxtEndereco.Text),
                    Numero = Trimmed(TxtNumero.Text),
                    Complemento = Trimmed(TxtComplemento.Text),
                    Bairro = Trimmed(TxtBairro.Text),
                    Cidade = Trimmed(TxtCidade.Text),
                    Estado = string.IsNullOrEmpty(CmbEstado.SelectedValue as string) ? null : (string)CmbEstado.SelectedValue,
                    Cep = Trimmed(SoDigitos(TxtCep.Text)),
                    Telefone = Trimmed(SoDigitos(TxtTelefone.Text)),
                    Email = Trimmed(TxtEmail.Text),
                    Informacoes = Trimmed(TxtInformacoes.Text)
                };

                // The text fields are stored before the logo. If the upload below throws, the
                // catch shows the error and the dialog stays open, although the fields are already
                // saved.
                await ApiService.Instance.AtualizarIgreja(_user.IgrejaId, update);

                // Logo
                if (_logoRemovido)
                {
                    // Checked before the pending path, so a removal takes precedence.
                    try { await ApiService.Instance.RemoverLogoIgreja(_user.IgrejaId); }
                    catch (Exception)
                    {
                        // Falha em remover o logo — segue em frente
                    }
                }
                else if (!string.IsNullOrEmpty(_logoPathPendente))
                {
                    await ApiService.Instance.UploadLogoIgreja(_user.IgrejaId, _logoPathPendente);
                }

                // Atualiza nome na sessão
                _user.IgrejaNome = nome;
                // Persists the session user with the new name, so later reads of the session see
                // it.
                SessionService.Instance.SalvarUsuario(_user);

                EbdDialog.ShowSuccess("Informações da igreja atualizadas com sucesso.", "Sucesso");
                // Sinaliza mudança
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                EbdDialog.ShowError(ex.Message, "Configurações");
            }
            finally
            {
                Loading.Visibility = Visibility.Collapsed;
                // Runs on every exit, success or failure, so a failed save can be retried.
                BtnSalvar.IsEnabled = true;
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only input all become null; anything else is trimmed, e.g. "
        /// Centro " gives "Centro".
        /// </summary>
        private static string? Trimmed(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        // ==== HEADER ====

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();

        private void HeaderArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element. If any ancestor is a Button, the
            // press belongs to that button, so dragging is skipped.
            if (e.OriginalSource is DependencyObject dep)
            {
                DependencyObject current = dep;
                while (current != null)
                {
                    if (current is Button) return;
                    current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                }
            }
            // DragMove works only while the left button is held down, hence this check.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Holds 27 pairs of state abbreviation and name, in the same order as the combo lists
        /// them.
        /// </summary>
        private static readonly (string Uf, string Nome)[] EstadosBr = new[]
        {
            ("AC", "Acre"), ("AL", "Alagoas"), ("AP", "Amapá"), ("AM", "Amazonas"),
            ("BA", "Bahia"), ("CE", "Ceará"), ("DF", "Distrito Federal"), ("ES", "Espírito Santo"),
            ("GO", "Goiás"), ("MA", "Maranhão"), ("MT", "Mato Grosso"), ("MS", "Mato Grosso do Sul"),
            ("MG", "Minas Gerais"), ("PA", "Pará"), ("PB", "Paraíba"), ("PR", "Paraná"),
            ("PE", "Pernambuco"), ("PI", "Piauí"), ("RJ", "Rio de Janeiro"), ("RN", "Rio Grande do Norte"),
            ("RS", "Rio Grande do Sul"), ("RO", "Rondônia"), ("RR", "Roraima"), ("SC", "Santa Catarina"),
            ("SP", "São Paulo"), ("SE", "Sergipe"), ("TO", "Tocantins"),
        };
    }
}
