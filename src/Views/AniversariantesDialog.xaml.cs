/*
 * Loads every student once when the window opens and keeps that list in memory. Later week
 * changes, page changes and PDF exports all work from this cached list without calling the service
 * again. RenderWeek turns the week offset into a Sunday-to-Saturday range, keeps the students
 * whose birth month and day fall in it, sorts them and resets to page one. RenderPage then slices
 * that list, builds one card per student through BuildRow and rebuilds the pager. The PDF export
 * reuses the week list or builds a full-year list from the cached students, then writes the report
 * on a background task.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Microsoft.Win32;

namespace EBD_Ixvito.Views
{
    /// <summary>
    /// Diálogo de aniversariantes: lista os alunos com aniversário na semana
    /// calendário selecionada (Dom–Sáb), permite navegar entre semanas,
    /// paginar a lista e gerar um PDF da semana ou do ano inteiro.
    /// </summary>
    public partial class AniversariantesDialog : Window
    {
        /// <summary>
        /// A fixed pt-BR culture, so month and weekday abbreviations in the header, cards and PDF
        /// stay Portuguese whatever the machine's culture is.
        /// </summary>
        private static readonly CultureInfo PtBr = new("pt-BR");

        /// <summary>
        /// The full student list, fetched once and replaced only in CarregarAsync; RenderWeek and
        /// the yearly PDF both read from it.
        /// </summary>
        private List<AlunoDto> _alunos = new();
        /// <summary>
        /// Weeks relative to the current one: 0 is this week and -1 is last week. It is not
        /// clamped, so navigation can go any distance.
        /// </summary>
        private int _weekOffset;
        /// <summary>
        /// The Sunday and Saturday of the displayed week, set by RenderWeek and reused by the
        /// weekly PDF for its subtitle and file name.
        /// </summary>
        private DateTime _ini, _fim;
        /// <summary>
        /// A 1-based page number; RenderPage clamps it into 1..totalPages before use.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Rows per page until the combo supplies another value through an item Tag.
        /// </summary>
        private int _pageSize = 10;
        /// <summary>
        /// Each student of the shown week is paired with the date in that week on which the
        /// birthday lands, sorted by that date and then by name. This list feeds both the page list
        /// and the weekly PDF.
        /// </summary>
        private List<(AlunoDto Aluno, DateTime Dia)> _semana = new();

        // Paleta determinística para a pulseira/bolinha do aluno.
        private static readonly (string Bg, string Fg)[] Palette = new[]
        {
            ("#FFE4CC", "#C2410C"),
            ("#D1FAE5", "#047857"),
            ("#EDE9FE", "#6D28D9"),
            ("#DBEAFE", "#1D4ED8"),
            ("#FEE2E2", "#DC2626"),
            ("#CCFBF1", "#0F766E"),
            ("#FEF3C7", "#B45309"),
            ("#FCE7F3", "#DB2777"),
        };

        public AniversariantesDialog()
        {
            InitializeComponent();
            // Loading waits for Loaded so the UI scale is applied first and the named elements
            // exist when RenderWeek writes to them.
            Loaded += async (_, _) =>
            {
                UiScaleService.Instance.ApplyDialog(this);
                await CarregarAsync();
            };
        }

        private async Task CarregarAsync()
        {
            // The overlay stays visible for the whole fetch; the finally hides it whether the call
            // succeeds or throws.
            Loading.Visibility = Visibility.Visible;
            try
            {
                var r = await ApiService.Instance.ListarAlunos(null, null);
                // A null response or any exception leaves an empty list. The dialog still renders
                // a week and shows the empty message instead of failing; an exception is shown
                // first.
                _alunos = r?.Itens ?? new List<AlunoDto>();
            }
            catch (Exception ex)
            {
                _alunos = new List<AlunoDto>();
                EbdDialog.ShowError(ex.Message, "Erro");
            }
            finally
            {
                Loading.Visibility = Visibility.Collapsed;
            }
            // Rendering runs after the finally, so the week header and the empty message appear
            // even when the fetch failed.
            RenderWeek();
        }

        // --- Navegação entre semanas ---------------------------------------
        private void BtnPrev_Click(object sender, RoutedEventArgs e) { _weekOffset--; RenderWeek(); }
        /// <summary>
        /// Each navigation button changes only the offset; RenderWeek recomputes the range and
        /// resets the page.
        /// </summary>
        private void BtnNext_Click(object sender, RoutedEventArgs e) { _weekOffset++; RenderWeek(); }
        private void BtnHoje_Click(object sender, RoutedEventArgs e) { _weekOffset = 0; RenderWeek(); }

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Lets the window be dragged by its header. DragMove throws InvalidOperationException when
        /// the left button is not down, so that error is swallowed.
        /// </summary>
        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); } catch { }
        }

        private void RenderWeek()
        {
            // Domingo da semana atual + offset
            var hoje = DateTime.Today;
            // DayOfWeek is 0 for Sunday, so subtracting it lands on this week's Sunday; a
            // Wednesday (3) minus 3 days gives Sunday.
            var domingo = hoje.AddDays(-(int)hoje.DayOfWeek);
            // The offset moves in whole weeks: with -2 the range starts 14 days before this
            // Sunday, and _fim is the Saturday six days after _ini.
            _ini = domingo.AddDays(7 * _weekOffset);
            _fim = _ini.AddDays(6);

            TbWeekRange.Text = $"{_ini.ToString("dd MMM", PtBr)} – {_fim.ToString("dd MMM yyyy", PtBr)}";
            // Relative label: -3 gives "3 semanas atrás" and 4 gives "Daqui a 4 semanas".
            TbWeekRel.Text = _weekOffset switch
            {
                0 => "Esta semana",
                -1 => "Semana passada",
                1 => "Próxima semana",
                < -1 => $"{-_weekOffset} semanas atrás",
                _ => $"Daqui a {_weekOffset} semanas"
            };
            // The button that returns to this week shows only when another week is displayed.
            BtnHoje.Visibility = _weekOffset == 0 ? Visibility.Collapsed : Visibility.Visible;
            TbListaSub.Text = $"Estas são as pessoas que fazem aniversário entre {_ini:dd/MM} e {_fim:dd/MM}.";

            // Filtragem: aluno está na semana se o mês+dia da data cai entre
            // _ini e _fim (mantém estável entre anos — só importa o dia/mês).
            _semana = new List<(AlunoDto Aluno, DateTime Dia)>();
            foreach (var a in _alunos)
            {
                // Students with a blank or unparsable birth date are skipped, so they never reach
                // the list or the weekly PDF.
                if (string.IsNullOrWhiteSpace(a.DataNascimento)) continue;
                if (!DateTime.TryParse(a.DataNascimento, out var dn)) continue;
                // Cai na semana? Comparamos somente Month/Day por ano da semana.
                for (int i = 0; i <= 6; i++)
                {
                    var d = _ini.AddDays(i);
                    // Matching month and day against each of the seven dates handles weeks that
                    // cross a month or year boundary. For example, a 29 Dec–4 Jan week matches a 2
                    // January birthday to the January date. A 29 February birthday matches only
                    // when the week contains that date. The break keeps one entry per student.
                    if (dn.Month == d.Month && dn.Day == d.Day)
                    {
                        _semana.Add((a, d));
                        break;
                    }
                }
            }
            // Sorted by the in-week date, then by name, so the pages read in calendar order.
            _semana = _semana.OrderBy(x => x.Dia).ThenBy(x => x.Aluno.Nome).ToList();
            // The badge and the total count the whole week, not just the current page.
            TbBadge.Text = _semana.Count.ToString();
            TbTotal.Text = $"Total: {_semana.Count} aniversariante{(_semana.Count == 1 ? "" : "s")}";

            // The page is reset because the old page number may not exist in the new week's list.
            _page = 1;
            RenderPage();
        }

        /// <summary>
        /// Builds one card in a four-column grid: avatar, name with class and age, date column, and
        /// chevron.
        /// </summary>
        private FrameworkElement BuildRow(AlunoDto a, DateTime dia)
        {
            // Rows come only from _semana, whose dates already parsed, so dn here is the real
            // birth date.
            DateTime.TryParse(a.DataNascimento, out var dn);
            // Age reached on the shown birthday, e.g. a date in 2025 for someone born in 2010
            // gives 15. No month or day adjustment is needed, because dia is the birthday itself.
            int idade = dia.Year - dn.Year;
            // Colours are keyed on Id when present, otherwise on Nome, so a student keeps the same
            // colours across weeks and sessions.
            var (bgClr, fgClr) = ColorFor(string.IsNullOrEmpty(a.Id) ? a.Nome : a.Id);

            var card = new Border
            {
                Background = (Brush)FindResource("SurfaceBrush"),
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 10),
            };

            // The star column takes the remaining width, so long names trim with an ellipsis while
            // the date and chevron keep their natural size.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 1) Avatar / pulseira: foto do aluno se houver, senão bolinha colorida com iniciais
            var avatarHost = new Grid { Width = 48, Height = 48, VerticalAlignment = VerticalAlignment.Center };
            var circle = new Border
            {
                Width = 48,
                Height = 48,
                CornerRadius = new CornerRadius(24),
                Background = new SolidColorBrush(bgClr),
                Child = new TextBlock
                {
                    Text = a.Iniciais,
                    Foreground = new SolidColorBrush(fgClr),
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            // The initials circle is added first and the photo ellipse after, so the photo paints
            // over the circle when an image exists.
            avatarHost.Children.Add(circle);
            var img = a.AvatarImage;
            if (img != null)
            {
                avatarHost.Children.Add(new Ellipse
                {
                    Width = 48,
                    Height = 48,
                    Fill = new ImageBrush(img) { Stretch = Stretch.UniformToFill }
                });
            }
            grid.Children.Add(avatarHost);

            // 2) Nome + pílula "X anos" + Classe (se houver)
            var sp = new StackPanel { Margin = new Thickness(14, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(sp, 1);
            sp.Children.Add(new TextBlock
            {
                Text = a.Nome,
                Foreground = (Brush)FindResource("TextBrush"),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            // The class line appears only with a class name; the label uses the secondary brush
            // and the name uses the student's palette colour.
            if (!string.IsNullOrWhiteSpace(a.ClasseNome))
            {
                var lblClasse = new TextBlock
                {
                    FontSize = 12,
                    Margin = new Thickness(0, 3, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                lblClasse.Inlines.Add(new System.Windows.Documents.Run("Classe: ")
                {
                    Foreground = (Brush)FindResource("TextSecondaryBrush")
                });
                lblClasse.Inlines.Add(new System.Windows.Documents.Run(a.ClasseNome)
                {
                    Foreground = new SolidColorBrush(fgClr),
                    FontWeight = FontWeights.SemiBold
                });
                sp.Children.Add(lblClasse);
            }

            // Pílula "X ano(s)" — só aparece quando a idade calculada é positiva.
            if (idade > 0)
            {
                // The pill background is the foreground colour at alpha 0x22 (34 of 255), which
                // gives a light tint of the same hue as its text.
                var pill = new Border
                {
                    Background = new SolidColorBrush(WithAlpha(fgClr, 0x22)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(9, 2, 9, 2),
                    Margin = new Thickness(0, 7, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock
                    {
                        Text = $"{idade} ano{(idade == 1 ? "" : "s")}",
                        Foreground = new SolidColorBrush(fgClr),
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold
                    }
                };
                sp.Children.Add(pill);
            }
            grid.Children.Add(sp);

            // 3) Datas + dia-semana + contagem em destaque:
            // "Hoje" vem na cor de destaque; os demais dias com tom secundário.
            var colRight = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(colRight, 2);
            var headLine = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            headLine.Children.Add(MakeIcon("M19 3h-1V1h-2v2H8V1H6v2H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm0 16H5V8h14v11z",
                (Brush)FindResource("TextSecondaryBrush"), 14, new Thickness(0, 0, 7, 0)));
            headLine.Children.Add(new TextBlock
            {
                Text = dia.ToString("ddd, dd/MM", PtBr),
                Foreground = (Brush)FindResource("TextBrush"),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            });
            colRight.Children.Add(headLine);
            // The relative day text ("Hoje", "amanhã", "em 3 dias") is shown in the accent brush
            // only when the birthday is today.
            colRight.Children.Add(new TextBlock
            {
                Text = DiasTexto(dia),
                Foreground = dia.Date == DateTime.Today
                    ? (Brush)FindResource("AccentBrush")
                    : (Brush)FindResource("TextSecondaryBrush"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 2, 0, 0)
            });
            grid.Children.Add(colRight);

            // Chevron ">" à direita da linha (estilo lista iOS)
            var chev = MakeIcon("M8.5,19 L15.5,12 L8.5,5 L7,6.5 L12.5,12 L7,17.5 Z", (Brush)FindResource("TextMutedBrush"), 14, new Thickness(0));
            chev.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chev, 3);
            grid.Children.Add(chev);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Parses path mini-language data into a filled Path, stretched uniformly into a square of
        /// the given size.
        /// </summary>
        private static FrameworkElement MakeIcon(string data, Brush fill, double size, Thickness margin)
        {
            var p = new Path { Data = Geometry.Parse(data), Fill = fill, Stretch = Stretch.Uniform };
            p.Width = size; p.Height = size; p.Margin = margin;
            p.VerticalAlignment = VerticalAlignment.Center;
            return p;
        }

        private static string DiasTexto(DateTime dia)
        {
            // Whole-day difference between the dates. A Friday birthday seen on Wednesday gives 2,
            // "em 2 dias"; seen the next Monday it gives -3, "há 3 dias".
            int dias = (dia.Date - DateTime.Today).Days;
            return dias switch
            {
                0 => "Hoje",
                1 => "amanhã",
                -1 => "ontem",
                > 1 => $"em {dias} dias",
                _ => $"há {-dias} dias"
            };
        }

        // --- Cores ----------------------------------------------------------
        private static (Color Bg, Color Fg) ColorFor(string key)
        {
            // The hash is made non-negative and reduced modulo the 8 palette entries, giving an
            // index from 0 to 7.
            int idx = Math.Abs(StableHash(key)) % Palette.Length;
            var bg = (Color)ColorConverter.ConvertFromString(Palette[idx].Bg);
            var fg = (Color)ColorConverter.ConvertFromString(Palette[idx].Fg);
            return (bg, fg);
        }

        /// <summary>
        /// Keeps the RGB channels and replaces only the alpha.
        /// </summary>
        private static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);

        /// <summary>
        /// Deterministic across runs, unlike string.GetHashCode, whose value is not guaranteed
        /// stable between processes. For example, "A" gives 17*31+65 = 592; long strings wrap
        /// around in the default unchecked context.
        /// </summary>
        private static int StableHash(string s)
        {
            int h = 17;
            foreach (var ch in s)
                h = h * 31 + ch;
            return h;
        }

        // --- PDF ------------------------------------------------------------
        /// <summary>Abre o botão PDF com suas duas opções.</summary>
        private void BtnGerarPdf_Click(object sender, RoutedEventArgs e)
        {
            // The context menu is opened on a normal click and placed under the button; if the
            // button has no ContextMenu, nothing happens.
            if (sender is Button btn && btn.ContextMenu is ContextMenu menu)
            {
                menu.PlacementTarget = btn;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
            }
        }

        private void MenuPdfSemana_Click(object sender, RoutedEventArgs e) => GerarPdf(somenteSemana: true);
        private void MenuPdfTodos_Click(object sender, RoutedEventArgs e) => GerarPdf(somenteSemana: false);

        /// <summary>
        /// It is async void because click handlers call it. Errors from generation and from opening
        /// the file are caught inside and shown as a dialog.
        /// </summary>
        private async void GerarPdf(bool somenteSemana)
        {
            // Fonte dos dados + título. Todos os alunos com data de nascimento,
            // ordenados pelo dia/mês do aniversário; semana, pelo dia que cai.
            List<(AlunoDto Aluno, DateTime Dia, int Idade)> dados;
            string titulo, subtitulo, nomeArq;
            if (somenteSemana)
            {
                // An empty week shows a notice and stops before the save dialog opens.
                if (_semana.Count == 0)
                {
                    EbdDialog.ShowInfo("Não há aniversariantes nesta semana para gerar o PDF.", "Aniversários");
                    return;
                }
                // Age is computed the same way as in BuildRow; the sort repeats the order _semana
                // already has.
                dados = _semana.Select(x =>
                {
                    DateTime.TryParse(x.Aluno.DataNascimento, out var dn);
                    return (x.Aluno, x.Dia, Idade: x.Dia.Year - dn.Year);
                }).OrderBy(x => x.Dia).ThenBy(x => x.Aluno.Nome).ToList();
                titulo = "ANIVERSARIANTES DA SEMANA";
                subtitulo = $"Semana de {_ini:dd/MM/yyyy} a {_fim:dd/MM/yyyy}";
                nomeArq = $"Aniversariantes_{_ini:yyyy-MM-dd}.pdf";
            }
            else
            {
                // Yearly mode takes every student with a parsable date and maps each birthday onto
                // the current year.
                dados = _alunos
                    .Where(a => DateTime.TryParse(a.DataNascimento, out _))
                    .Select(a =>
                    {
                        DateTime.TryParse(a.DataNascimento, out var dn);
                        // The day is clamped to the month's length in the current year, so 29
                        // February becomes 28 February in non-leap years instead of making the
                        // DateTime constructor throw.
                        var dia = new DateTime(DateTime.Today.Year, dn.Month,
                            Math.Min(dn.Day, DateTime.DaysInMonth(DateTime.Today.Year, dn.Month)));
                        // Idade is the age reached this year, whether or not the birthday has
                        // already passed.
                        return (Aluno: a, Dia: dia, Idade: DateTime.Today.Year - dn.Year);
                    })
                    .OrderBy(x => x.Dia.Month).ThenBy(x => x.Dia.Day).ThenBy(x => x.Aluno.Nome)
                    .ToList();
                if (dados.Count == 0)
                {
                    EbdDialog.ShowInfo("Nenhum aluno com data de nascimento cadastrada.", "Aniversários");
                    return;
                }
                titulo = "AGENDA DE ANIVERSARIOS";
                subtitulo = $"Ano de {DateTime.Today.Year}";
                nomeArq = $"Aniversariantes_{DateTime.Today.Year}.pdf";
            }

            var sfd = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = nomeArq };
            // Cancelling the save dialog returns before any report objects are built.
            if (sfd.ShowDialog() != true) return;

            var doc = new ReportDocument
            {
                DocTitle = titulo,
                RunningTitle = "Agenda de Aniversários",
                Period = subtitulo,
                Subtitle = "Escola Bíblica Dominical · Agenda de aniversários",
                ReportNumber = $"ANIV-{DateTime.Today:yyyyMMdd}",
                HeaderMetrics = { new ReportStat("Aniversariantes", dados.Count.ToString(), "#2563EB") }
            };
            var tabela = new TableBlock
            {
                Columns =
                {
                    new ReportColumn("Data",   1.4f, CellAlign.Left),
                    new ReportColumn("Nome",   3.0f, CellAlign.Left),
                    new ReportColumn("Classe", 2.4f, CellAlign.Left),
                    new ReportColumn("Idade",  1.0f, CellAlign.Right)
                }
            };
            // In weekly mode the date cell shows the capitalised weekday and date; in yearly mode
            // it shows dd/MM. A blank class or an age of zero or less shows a dash.
            foreach (var (a, dia, idade) in dados)
                tabela.Rows.Add(new[]
                {
                    new ReportCell(somenteSemana ? CapWeekday(dia) : dia.ToString("dd/MM", PtBr)),
                    new ReportCell(a.Nome, bold: true),
                    new ReportCell(string.IsNullOrWhiteSpace(a.ClasseNome) ? "—" : a.ClasseNome),
                    new ReportCell(idade <= 0 ? "—" : $"{idade} ano{(idade == 1 ? "" : "s")}")
                });
            doc.Blocks.Add(new SectionBlock(
                somenteSemana ? "Aniversariantes da semana" : "Aniversariantes do ano",
                $"{dados.Count} pessoa(s) listada(s).", "#2563EB"));
            doc.Blocks.Add(tabela);

            // The user and the path are read on the UI thread before Task.Run, so the background
            // work receives only plain values.
            var usuario = SessionService.Instance.Usuario;
            var path = sfd.FileName;
            // Disabled while generating, so a second click cannot start another export; the
            // finally re-enables it on both success and failure.
            BtnGerarPdf.IsEnabled = false;
            try
            {
                // Generating on the thread pool keeps the window responsive; the await resumes on
                // the UI thread, so the dialogs and the button update there.
                await Task.Run(() => PremiumReportPdf.Generate(path, doc, usuario));
                EbdDialog.ShowSuccess("PDF de aniversariantes gerado com sucesso.", "Sucesso");
                // Shell execute opens the file in the default PDF viewer. A failure here still
                // lands in the catch, after the success message.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) { EbdDialog.ShowError(ex.Message, "Aniversários"); }
            finally { BtnGerarPdf.IsEnabled = true; }
        }

        private string CapWeekday(DateTime dia)
        {
            var s = dia.ToString("ddd, dd/MM", PtBr);
            // Uppercases the first character with pt-BR rules, so a lowercase weekday abbreviation
            // starts with a capital letter; an empty string is returned unchanged.
            return s.Length == 0 ? s : char.ToUpper(s[0], PtBr) + s[1..];
        }

        // --- Paginação ------------------------------------------------------
        private void CmbPageSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Only items whose Tag is a numeric string change the page size; any other selection
            // is ignored.
            if (CmbPageSize.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && int.TryParse(tag, out var n))
            {
                _pageSize = n;
                _page = 1;
                RenderPage();
            }
        }

        /// <summary>
        /// Rebuilds the visible rows for _page and then the pager; it is called after every week,
        /// size or page change.
        /// </summary>
        private void RenderPage()
        {
            // Limpa o painel (mantendo o TbVazio como filho permanente).
            for (int i = PanelLista.Children.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so removals do not shift the indexes still to be
                // visited; TbVazio stays as a permanent child.
                if (!ReferenceEquals(PanelLista.Children[i], TbVazio))
                    PanelLista.Children.RemoveAt(i);
            }
            TbVazio.Visibility = _semana.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            int total = _semana.Count;
            // There is always at least one page: 23 items at size 10 give ceil(2.3) = 3, and 0
            // items give 1.
            int totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)_pageSize));
            // Clamping keeps _page valid whatever the pager buttons or other callers set.
            _page = Math.Min(Math.Max(1, _page), totalPages);
            int start = (_page - 1) * _pageSize;
            var fatia = _semana.Skip(start).Take(_pageSize).ToList();

            foreach (var (a, dia) in fatia)
                PanelLista.Children.Add(BuildRow(a, dia));

            // Informações de paginação na barra inferior
            if (total == 0)
            {
                TbPageInfo.Text = "0 aniversariantes";
            }
            else
            {
                // On page 3 of 23 items at size 10, start is 20 and the slice holds 3, so the text
                // reads "21–23 de 23 aniversariantes".
                TbPageInfo.Text = $"{start + 1}–{start + fatia.Count} de {total} aniversariante{(total == 1 ? "" : "s")}";
            }

            BuildPagination(totalPages);
        }

        private void BuildPagination(int totalPages)
        {
            PageButtons.Children.Clear();

            // Quando não há itens, esconde a barra inteira (a mensagem "vazio"
            // já ocupa o espaço inteiro com a lista filtrada).
            PaginationBar.Visibility = _semana.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // With no items, the bar is hidden and no buttons are built.
            if (_semana.Count == 0) return;

            // Primeira página
            PageButtons.Children.Add(PageArrow("M18.5,5 L11.5,12 L18.5,19 M13.5,5 L6.5,12 L13.5,19", _page > 1, () => { _page = 1; RenderPage(); }));

            // Página anterior
            PageButtons.Children.Add(PageArrow("M15.5,19 L8.5,12 L15.5,5 L17,6.5 L11.5,12 L17,17.5 Z", _page > 1, () => { _page--; RenderPage(); }));

            // Janela de 5 números centrada na página atual (no máximo totalPages)
            int first = Math.Max(1, _page - 2);
            // The window is at most 5 pages wide. With _page 1 and 8 pages it gives 1–5. With
            // _page 8, first starts at 6 and last at 8, then first moves back to 4, so it shows
            // 4–8.
            int last = Math.Min(totalPages, first + 4);
            // This pulls first back when last hit the end, so the window keeps 5 numbers whenever
            // totalPages allows.
            first = Math.Max(1, last - 4);

            for (int i = first; i <= last; i++)
            {
                // A per-iteration copy, because the for-loop variable is shared across iterations
                // and every closure would otherwise see its final value.
                int captured = i;
                var btn = new Button
                {
                    Style = (Style)FindResource("AnivPageBtn"),
                    Content = i.ToString(),
                };
                // The current page is highlighted with the accent background and white text.
                if (i == _page)
                {
                    btn.Background = (Brush)FindResource("AccentBrush");
                    btn.Foreground = Brushes.White;
                    btn.BorderBrush = (Brush)FindResource("AccentBrush");
                }
                btn.Click += (_, _) => { _page = captured; RenderPage(); };
                PageButtons.Children.Add(btn);
            }

            // Próxima página
            PageButtons.Children.Add(PageArrow("M8.5,19 L15.5,12 L8.5,5 L7,6.5 L12.5,12 L7,17.5 Z", _page < totalPages, () => { _page++; RenderPage(); }));

            // Última página
            PageButtons.Children.Add(PageArrow("M5.5,5 L12.5,12 L5.5,19 M10.5,5 L17.5,12 L10.5,19", _page < totalPages, () => { _page = totalPages; RenderPage(); }));
        }

        /// <summary>
        /// Boundary arrows are built disabled rather than hidden, so the pager keeps its layout. A
        /// fill is applied only to closed paths (those containing Z); the double chevrons are open
        /// strokes.
        /// </summary>
        private Button PageArrow(string data, bool enabled, Action onClick)
        {
            var b = new Button
            {
                Style = (Style)FindResource("AnivPageBtn"),
                IsEnabled = enabled,
                Width = 34,
                Content = new Path
                {
                    Data = Geometry.Parse(data),
                    Stroke = (Brush)FindResource("TextSecondaryBrush"),
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Fill = data.Contains("Z") ? (Brush)FindResource("TextSecondaryBrush") : null,
                    Stretch = Stretch.Uniform,
                    Width = 12,
                    Height = 12
                }
            };
            b.Click += (_, _) => onClick();
            return b;
        }
    }
}
