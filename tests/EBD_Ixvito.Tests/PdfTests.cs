/*
 * Builds each PDF report through the same service calls the screens use, then reads the pages back
 * as text with the pdftotext tool. Regexes on that text check the figures each report computes,
 * the row order, the page numbering and the header repeats. All files are written under
 * Ambiente.Pasta. Most checks match runs of whitespace between values, because -layout output
 * spaces columns by their position on the page.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using EBD_Ixvito.Data;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

/// <summary>
/// Each export writes its PDF as the screen asks for it; the pages are read back with pdftotext
/// (poppler-utils), as a reader of the file sees them.
/// </summary>
public class PdfTests
{
    /// <summary>
    /// The user whose details go into the report headers; its church name is expected back in upper
    /// case.
    /// </summary>
    private static readonly UsuarioDto Usuario = new() { Id = "u1", Nome = "Ana Souza", Email = "ana@igreja.local", IgrejaNome = "Igreja Central" };

    private static string Arquivo(string nome) => Path.Combine(Ambiente.Pasta, nome);

    /// <summary>The text of each page, in order (pdftotext -layout ends each page with a form feed).</summary>
    private static string[] Paginas(string pdf)
    {
        // The "-" output argument sends the text to standard output, which is read whole before
        // waiting for exit so the pipe cannot fill and block.
        var info = new ProcessStartInfo("pdftotext") { RedirectStandardOutput = true, ArgumentList = { "-layout", pdf, "-" } };
        using var p = Process.Start(info)!;
        var texto = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        // Non-breaking spaces become plain ones so the regexes' \s and literal spaces match. Every
        // page ends with a form feed, so the piece after the last one is empty and is dropped.
        return texto.Replace('\u00A0', ' ').Split('\f')[..^1];
    }

    private static string Texto(string pdf) => string.Join("\n", Paginas(pdf));

    /// <summary>Every page says "Página i/N" with N the real page count.</summary>
    private static void PaginasNumeradas(string[] paginas)
    {
        // The counter is 1-based and N comes from the text actually extracted, so an extra or
        // missing page shows up as a mismatch.
        for (int i = 0; i < paginas.Length; i++)
            Assert.Contains($"Página {i + 1}/{paginas.Length}", paginas[i]);
    }

    [Fact]
    public void Relatorio_da_licao_traz_os_totais_as_classes_na_ordem_do_ranking_e_o_podio()
    {
        // Global ranking order is Jovens then Adultos, while the treasury detail below lists
        // Adultos first.
        var ranking = new RankingResponse
        {
            RankingGlobal =
            {
                new RankingItemDto { Classe = "Jovens", Matriculados = 23, Presentes = 20, AproveitamentoPercentual = 87 },
                new RankingItemDto { Classe = "Adultos", Matriculados = 17, Presentes = 10, AproveitamentoPercentual = 59 }
            }
        };
        var tesouraria = new TesourariaResponse
        {
            ResumoGeral = new TesourariaResumoDto { TotalOfertasReais = 1234.5m, TotalVisitantes = 6, TotalBiblias = 9, TotalRevistas = 11 },
            DetalhamentoPorClasse =
            {
                new TesourariaClasseDto { ClasseNome = "Adultos", ValorOferta = 800, QtdVisitantes = 4, QtdBiblias = 5, QtdRevistas = 7 },
                new TesourariaClasseDto { ClasseNome = "Jovens", ValorOferta = 434.5m, QtdVisitantes = 2, QtdBiblias = 4, QtdRevistas = 4 }
            }
        };
        var pdf = Arquivo("Relatorio_Licao_7.pdf");

        // Lesson 7's report; the status text passed with its check mark should appear as
        // "Concluída" in the summary sentence.
        RelatorioPdfService.GerarLicao(pdf, "O fruto do Espírito", 7, "12/01/2025", "✓ Concluída", ranking, tesouraria, Usuario);

        var paginas = Paginas(pdf);
        var texto = string.Join("\n", paginas);
        Assert.Single(paginas);
        PaginasNumeradas(paginas);
        Assert.Contains("IGREJA CENTRAL", texto);
        Assert.Contains("LIÇÃO 7", texto);
        Assert.Contains("Lição 7 — O fruto do Espírito. Realizada em 12/01/2025. Situação: Concluída.", texto);
        // Totals row: 23+17 = 40 enrolled, 20+10 = 30 present, 10 absent, 30/40 = 75% and 6
        // visitors.
        Assert.Matches(@"\n\s*40\s+30\s+10\s+75%\s+6\s*\n", texto);
        // Money uses Brazilian formatting, with a dot for thousands and a comma for cents.
        Assert.Matches(@"R\$ 1\.234,50\s+6\s+9\s+11", texto);
        // Rows follow the ranking order, not the treasury order. Absentees are worked out as 23−20
        // = 3 and 17−10 = 7, and each class's offering and counts are joined by class name.
        Assert.Matches(@"1\s+Jovens\s+23\s+20\s+3\s+87%\s+R\$ 434,50\s+2\s+4\s+4[^\n]*\n\s*\n\s*2\s+Adultos\s+17\s+10\s+7\s+59%\s+R\$ 800,00\s+4\s+5\s+7", texto);
        Assert.Matches(@"1º lugar\s+Jovens\s+87%", texto);
        Assert.Matches(@"2º lugar\s+Adultos\s+59%", texto);
        // The podium lists only as many places as there are classes.
        Assert.DoesNotContain("3º lugar", texto);
    }

    [Fact]
    public void Relatorio_do_trimestre_traz_resumo_evolucao_ranking_e_destaques()
    {
        // Tuples give each lesson's percentage, each ranked class's totals, and a featured student
        // with present/total lessons and a percentage.
        var dados = new RelatorioPdfService.TrimestreReportInput
        {
            Ano = 2025, Trimestre = 2, Matriculados = 52, Presentes = 41, Ausentes = 11, Visitantes = 8,
            MediaPresenca = 78.4, TotalLicoes = 13, MediaPresencasPorLicao = 37, OfertaTotal = 2500,
            Evolucao = { ("L1 - A criação", 82), ("L2 - A queda", 64) },
            Ranking = { (1, "Jovens", 210, 18, 89), (2, "Adultos", 150, 20, 58) },
            Destaques = { ("Jovens", "Maria Lima", 12, 13, 92) }
        };
        var pdf = Arquivo("Relatorio_Trimestre_T2_2025.pdf");

        RelatorioPdfService.GerarTrimestre(pdf, dados, Usuario);

        var texto = Texto(pdf);
        Assert.Contains("RELATÓRIO TRIMESTRAL", texto);
        Assert.Contains("2º Trimestre de 2025", texto);
        Assert.Contains("T2-2025", texto);
        // The same 78.4 mean is shown rounded to 78% in the top row and with one decimal, 78,4%,
        // in the detail row.
        Assert.Matches(@"\n\s*52\s+41\s+11\s+78%\s+8\s*\n", texto);
        Assert.Matches(@"13\s+37\s+78,4%\s+R\$ 2\.500,00", texto);
        Assert.Matches(@"L1 - A criação\s+82%", texto);
        Assert.Matches(@"L2 - A queda\s+64%", texto);
        Assert.Matches(@"1\s+Jovens\s+210\s+18\s+89%", texto);
        Assert.Matches(@"2\s+Adultos\s+150\s+20\s+58%", texto);
        // A featured student's presence shows as 12/13 from the two counts given.
        Assert.Matches(@"Jovens\s+Maria Lima\s+12/13\s+92%", texto);
    }

    [Fact]
    public void Relatorio_analitico_completo_traz_os_numeros_calculados()
    {
        // Lessons are supplied out of order, 2 before 1, to check that the report sorts them by
        // number.
        var freq = new AnalyticsFrequenciaDto
        {
            Licoes =
            {
                new FrequenciaLicaoDto { NumeroAula = 2, Titulo = "A queda", Percentual = 60, Presentes = 12, Ausentes = 8 },
                new FrequenciaLicaoDto { NumeroAula = 1, Titulo = "A criação", Percentual = 80, Presentes = 16, Ausentes = 4 }
            },
            PorClasse =
            {
                new FrequenciaPorClasseDto { ClasseNome = "Adultos", MediaPercentual = 50, TotalPresentes = 10, TotalRegistros = 20 },
                new FrequenciaPorClasseDto { ClasseNome = "Jovens", MediaPercentual = 90, TotalPresentes = 18, TotalRegistros = 20 }
            }
        };
        var faltosos = new List<AnalyticsAlunosFaltososDto>
        {
            new() { ClasseNome = "Adultos", Alunos = { new AlunoFaltosoDto { Nome = "João Reis", TotalFaltas = 8, TotalChamadas = 10, PctFaltas = 80 } } }
        };
        var risco = new List<AnalyticsRiscoEvasaoDto>
        {
            new()
            {
                ClasseNome = "Adultos",
                Alunos =
                {
                    new AlunoRiscoDto { Nome = "Pedro Alves", FaltasConsecutivas = 2, PctFrequencia = 55, NivelRisco = "MEDIO" },
                    new AlunoRiscoDto { Nome = "João Reis", FaltasConsecutivas = 4, PctFrequencia = 20, NivelRisco = "ALTO" }
                }
            }
        };
        // As BtnPdfAnaliticoFull_Click joins the analyses: a numbered section, its blocks, a spacer.
        var blocks = new List<ReportBlock>();
        // Each analysis builds its own blocks; they are joined below into a single document.
        var analises = new[]
        {
            ("Frequência", RelatorioPdfService.BlocksFrequencia(freq, faltosos)),
            ("Desempenho", RelatorioPdfService.BlocksDesempenho(freq)),
            ("Risco de evasão", RelatorioPdfService.BlocksRiscoEvasao(risco))
        };
        int idx = 1;
        foreach (var (titulo, blocos) in analises)
        {
            // idx++ numbers the sections 1, 2 and 3 in array order.
            blocks.Add(new SectionBlock($"{idx++}. {titulo}"));
            blocks.AddRange(blocos);
            blocks.Add(new SpacerBlock { Height = 6 });
        }
        var pdf = Arquivo("Relatorio_Analitico_Completo_T2_2025.pdf");

        RelatorioPdfService.GerarAnalitico(pdf, "RELATÓRIO ANALÍTICO COMPLETO", "Relatório Analítico", 2025, 2, blocks, Usuario);

        var paginas = Paginas(pdf);
        var texto = string.Join("\n", paginas);
        PaginasNumeradas(paginas);
        // The document code for this report combines "ANL" with the quarter and year.
        Assert.Contains("ANL-T2-2025", texto);
        // Frequência: 2 lessons, mean of 80 and 60, 28 present, 12 absent; lessons by number.
        Assert.Matches(@"\n\s*2\s+70,0%\s+28\s+12\s*\n", texto);
        // [\s\S]* lets the two lessons sit on separate lines or pages while still requiring lesson
        // 1 before lesson 2.
        Assert.Matches(@"L1 - A criação\s+80%[\s\S]*L2 - A queda\s+60%", texto);
        Assert.Matches(@"Adultos\s+João Reis\s+8/10\s+80%", texto);
        // Desempenho: mean of 90 and 50, one class on each side, ranking by mean.
        Assert.Matches(@"70,0%\s+1\s+1\s*\n", texto);
        // Ranked by mean percentage, so Jovens at 90% comes first although Adultos was given
        // first.
        Assert.Matches(@"1\s+Jovens\s+18\s+20\s+90%\s*\n\s*\n\s*2\s+Adultos\s+10\s+20\s+50%", texto);
        // The class below the mean is named with its rate to one decimal.
        Assert.Contains("Adultos — 50,0% de frequência", texto);
        // Risco: one ALTO, one MEDIO, two followed; ALTO listed first.
        Assert.Matches(@"\n\s*1\s+1\s+2\s*\n", texto);
        // Risk level orders the students, ALTO before MEDIO, whatever order they were given in.
        // MEDIO is shown with its accent.
        Assert.Matches(@"Adultos\s+João Reis\s+4\s+20%\s+ALTO\s*\n\s*\n\s*Adultos\s+Pedro Alves\s+2\s+55%\s+MÉDIO", texto);
    }

    [Fact]
    public void Tabela_longa_repete_o_cabecalho_em_cada_pagina_e_mantem_a_ordem_das_linhas()
    {
        // Two columns weighted 3:1 for width, names left-aligned and ages right-aligned.
        var tabela = new TableBlock { Columns = { new ReportColumn("Nome", 3.0f, CellAlign.Left), new ReportColumn("Idade", 1.0f, CellAlign.Right) } };
        // Seventy bold-named rows, far more than one page holds.
        foreach (var i in Enumerable.Range(1, 70))
            tabela.Rows.Add(new[] { new ReportCell($"Aluno {i:00}", bold: true), new ReportCell($"{i}") });
        var doc = new ReportDocument { DocTitle = "TABELA LONGA", RunningTitle = "Tabela longa", Period = "2025", Blocks = { tabela } };
        var pdf = Arquivo("Tabela_longa.pdf");

        PremiumReportPdf.Generate(pdf, doc, Usuario);

        var paginas = Paginas(pdf);
        // Seventy rows must spill onto at least three pages.
        Assert.True(paginas.Length >= 3);
        PaginasNumeradas(paginas);
        // Every page, not only the first, starts with the column titles.
        Assert.All(paginas, p => Assert.Matches(@"Nome\s+Idade", p));
        var linhas = Regex.Matches(string.Join("\n", paginas), @"Aluno (\d\d)\s+(\d+)").Select(m => (m.Groups[1].Value, m.Groups[2].Value));
        // The rows extracted across all pages must be exactly 01..70 in order, so none is lost,
        // doubled or moved at a page break.
        Assert.Equal(Enumerable.Range(1, 70).Select(i => ($"{i:00}", $"{i}")), linhas);
    }

    /// <summary>
    /// Each extra 10.00 offering is added to total entries, current balance and the cash account.
    /// With 30 offerings, entries are 1300+300 = 1600 and the balance is 2300+300 = 2600. The
    /// transfer out of the cash account and the one into the bank carry OrigemTipo TRANSFERENCIA.
    /// </summary>
    private static TesourariaDashboardDto Dashboard(int ofertasAvulsas) => new()
    {
        Periodo = { Ano = 2025, Trimestre = 2 },
        Resumo = { SaldoAnterior = 1250, TotalEntradas = 1300 + 10 * ofertasAvulsas, TotalSaidas = 250, SaldoAtual = 2300 + 10 * ofertasAvulsas },
        Contas =
        {
            new FinanceiroContaDto { Id = "c1", Nome = "Caixa Geral", Tipo = "CAIXA", SaldoAtual = 1500 + 10 * ofertasAvulsas },
            new FinanceiroContaDto { Id = "c2", Nome = "Banco do Povo", Tipo = "BANCO", SaldoAtual = 800 }
        },
        Movimentacoes = new List<FinanceiroMovimentoDto>
        {
            new() { ContaId = "c1", ContaNome = "Caixa Geral", Tipo = "ENTRADA", DataMovimento = "2025-04-06", Descricao = "Oferta da EBD", Categoria = "Oferta", Valor = 1000, FormaPagamento = "Dinheiro" },
            new() { ContaId = "c1", ContaNome = "Caixa Geral", Tipo = "ENTRADA", DataMovimento = "2025-04-13", Descricao = "Venda de revistas", Categoria = "Revistas", Valor = 300, FormaPagamento = "PIX" },
            new() { ContaId = "c1", ContaNome = "Caixa Geral", Tipo = "SAIDA", DataMovimento = "2025-04-20", Descricao = "Compra de material", Categoria = "Material", Valor = 250, FormaPagamento = "PIX" },
            new() { ContaId = "c1", ContaNome = "Caixa Geral", Tipo = "SAIDA", DataMovimento = "2025-05-04", Descricao = "Depósito no banco", Categoria = "Transferencia", OrigemTipo = "TRANSFERENCIA", Valor = 300, FormaPagamento = "Transferencia" },
            new() { ContaId = "c2", ContaNome = "Banco do Povo", Tipo = "ENTRADA", DataMovimento = "2025-05-04", Descricao = "Depósito do caixa", Categoria = "Transferencia", OrigemTipo = "TRANSFERENCIA", Valor = 300, FormaPagamento = "Transferencia" }
        }.Concat(Enumerable.Range(1, ofertasAvulsas).Select(i => new FinanceiroMovimentoDto
        {
            ContaId = "c1", ContaNome = "Caixa Geral", Tipo = "ENTRADA", DataMovimento = "2025-06-01", Descricao = $"Oferta avulsa {i:00}", Categoria = "Oferta", Valor = 10, FormaPagamento = "PIX"
        })).ToList()
    };

    /// <summary>
    /// Ana appears twice and the last entry has an empty name, to check that repeats and blanks are
    /// dropped.
    /// </summary>
    private static readonly UsuarioDto[] Assinantes =
    {
        new() { Id = "u1", Nome = "Ana Souza", Email = "ana@igreja.local" },
        new() { Id = "u2", Nome = "Bruno Dias", Email = "bruno@igreja.local" },
        new() { Id = "u1", Nome = "Ana Souza", Email = "ana@igreja.local" },
        new() { Id = "u3", Nome = "" }
    };

    [Fact]
    public void Relatorio_financeiro_longo_traz_resumo_contas_extrato_e_assinaturas_em_paginas_numeradas()
    {
        var pdf = Arquivo("Relatorio_Financeiro_T2_2025.pdf");

        // Thirty extra offerings make the statement long enough to run over pages.
        TesourariaPdfService.GerarRelatorio(pdf, Dashboard(ofertasAvulsas: 30), Usuario, Assinantes);

        var paginas = Paginas(pdf);
        var texto = string.Join("\n", paginas);
        Assert.True(paginas.Length >= 3);
        PaginasNumeradas(paginas);
        Assert.Contains("RELATÓRIO FINANCEIRO DA TESOURARIA", texto);
        Assert.Contains("FIN-2025-T2-GERAL", texto);
        // Summary: opening 1.250,00, entries 1.600,00, exits 250,00, current 2.600,00.
        Assert.Matches(@"R\$ 1\.250,00\s+\+R\$ 1\.600,00\s+-R\$ 250,00\s+R\$ 2\.600,00", texto);
        // Operating result is entries minus exits: 1600 − 250 = 1350. Transfers are kept out of
        // it.
        Assert.Matches(@"Resultado operacional\s+R\$ 1\.350,00", texto);
        Assert.Matches(@"Transferências recebidas\s+R\$ 300,00", texto);
        Assert.Matches(@"Transferências enviadas\s+R\$ 300,00", texto);
        // Per account, the opening balance worked back from the current one; transfers are net.
        Assert.Matches(@"R\$ 750,00\s+R\$ 1\.600,00\s+R\$ 250,00\s+-R\$ 300,00\s+R\$ 1\.800,00", texto);
        // Bank account: 800 − 300 received = 500 opening, with no ordinary entries or exits.
        Assert.Matches(@"R\$ 500,00\s+R\$ 0,00\s+R\$ 0,00\s+R\$ 300,00\s+R\$ 800,00", texto);
        // Every page that carries movements starts them under the column titles again.
        var comExtrato = paginas.Where(p => p.Contains("Oferta avulsa")).ToList();
        // The 30 offerings must spread over at least two pages for the repeated column titles to
        // be tested.
        Assert.True(comExtrato.Count >= 2);
        Assert.All(comExtrato, p => Assert.Matches(@"Data\s+Tipo\s+Descrição / categoria\s+Conta\s+Valor / forma", p));
        Assert.All(Enumerable.Range(1, 30), i => Assert.Contains($"Oferta avulsa {i:00}", texto));
        // Signers: the first is the responsible treasurer, repeats and blank names are dropped.
        Assert.Matches(@"Ana Souza\s+Superintendente da EBD", texto);
        Assert.Matches(@"Tesoureiro\(a\) Responsável", texto);
        Assert.Matches(@"Bruno Dias\s*\n\s*Tesoureiro\(a\)\s*\n", texto);
        // The address shows once in the whole text, so the duplicate signer is not printed twice.
        Assert.Single(Regex.Matches(texto, "ana@igreja.local"));
    }

    [Fact]
    public void Fechamento_traz_os_valores_gravados_no_fechamento_e_nao_os_do_painel()
    {
        // Closing figures that differ from the dashboard's, so the test can tell which source the
        // report used.
        var fechamento = new FinanceiroFechamentoDto
        {
            Id = "a1b2-c3d4-e5f6", Ano = 2025, Trimestre = 2,
            SaldoInicial = 1000, TotalEntradas = 4321.09m, TotalSaidas = 1321.09m,
            TotalTransferenciasEntrada = 75, TotalTransferenciasSaida = 25, SaldoFinal = 4050,
            UsuarioNome = "Carlos Prado", FechadoEm = "2025-07-01T10:30:00", Observacoes = "Conferido com os comprovantes.",
            Contas = { new FinanceiroFechamentoContaDto { ContaNome = "Cofre", Tipo = "CAIXA", SaldoInicial = 1000, TotalEntradas = 4321.09m, TotalSaidas = 1321.09m, TransferenciasEntrada = 75, TransferenciasSaida = 25, SaldoFinal = 4050 } }
        };
        // The dashboard is passed with no movements, to reach the empty statement text.
        var dados = Dashboard(0);
        dados.Movimentacoes.Clear();
        var pdf = Arquivo("Fechamento_T2_2025.pdf");

        TesourariaPdfService.GerarFechamento(pdf, fechamento, dados, Usuario, Assinantes);

        var paginas = Paginas(pdf);
        var texto = string.Join("\n", paginas);
        PaginasNumeradas(paginas);
        Assert.Contains("RELATÓRIO DE FECHAMENTO FINANCEIRO", texto);
        // The code takes the closing id with its hyphens removed, first six characters, upper
        // case: "a1b2-c3d4-…" gives A1B2C3.
        Assert.Contains("FIN-2025-T2-A1B2C3", texto);
        Assert.Matches(@"Fechado por:\s+Carlos Prado", texto);
        // The stored ISO timestamp is printed as day/month/year hours:minutes.
        Assert.Matches(@"Data do fechamento:\s+01/07/2025 10:30", texto);
        Assert.Matches(@"R\$ 1\.000,00\s+\+R\$ 4\.321,09\s+-R\$ 1\.321,09\s+R\$ 4\.050,00", texto);
        // 4321.09 − 1321.09 = 3000.00.
        Assert.Matches(@"Resultado operacional\s+R\$ 3\.000,00", texto);
        Assert.Matches(@"Transferências recebidas\s+R\$ 75,00", texto);
        Assert.Matches(@"Transferências enviadas\s+R\$ 25,00", texto);
        // The account row shows transfers as net: 75 received − 25 sent = 50.
        Assert.Matches(@"R\$ 1\.000,00\s+R\$ 4\.321,09\s+R\$ 1\.321,09\s+R\$ 50,00\s+R\$ 4\.050,00", texto);
        // The dashboard's accounts do not appear; only the closing's own accounts are listed.
        Assert.DoesNotContain("Caixa Geral", texto);
        Assert.Contains("Conferido com os comprovantes.", texto);
        Assert.Contains("Nenhuma movimentação financeira registrada no período.", texto);
    }

    [Fact]
    public void Certificados_saem_um_por_pagina_com_cada_variavel_trocada()
    {
        // An extra element is added to a built-in template. Its first token uses other case and
        // inner spaces than the dictionary key.
        var modelo = CertificateService.ListTemplates().First(t => t.Name == "Modelo de conclusao");
        modelo.Elements.Add(new CertificateElement { Text = "Entregue em {{ Data_Entrega }} por {{igreja_nome}}", X = 300, Y = 980, Width = 1000, Height = 40, FontSize = 22 });
        var destinatarios = new[]
        {
            new CertificateRecipient { Nome = "Ana Lima", Classe = "Jovens" },
            new CertificateRecipient { Nome = "Bruno Dias", Classe = "Adultos" },
            new CertificateRecipient { Nome = "Carla Reis", Classe = "Jovens" }
        };
        // As the page builds them: the fields, the church, and the custom field under its token.
        var variaveis = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["{{data_entrega}}"] = "30/03/2025", ["{{periodo}}"] = "1º Trimestre de 2025",
            ["{{assinatura_1}}"] = "Pr. João Alves", ["{{assinatura_2}}"] = "Maria Souza", ["{{igreja_nome}}"] = "Igreja Central"
        };
        var pdf = Arquivo("Certificados.pdf");

        CertificadoPdfService.Gerar(pdf, modelo, destinatarios, variaveis);

        // Whitespace is collapsed so text wrapped across lines still matches the expected
        // sentences.
        var paginas = Paginas(pdf).Select(p => Regex.Replace(p, @"\s+", " ")).ToArray();
        // One page per recipient, in the order given.
        Assert.Equal(3, paginas.Length);
        for (int i = 0; i < 3; i++)
        {
            // Name and class come from each recipient; the period comes from the shared variables.
            Assert.Contains($"{destinatarios[i].Nome} concluiu a Escola Bíblica Dominical na classe {destinatarios[i].Classe}, no período 1º Trimestre de 2025.", paginas[i]);
            Assert.Contains("Pr. João Alves", paginas[i]);
            Assert.Contains("Maria Souza", paginas[i]);
            // "{{ Data_Entrega }}" resolved despite its spaces and capitals.
            Assert.Contains("Entregue em 30/03/2025 por Igreja Central", paginas[i]);
            // No unreplaced token is left anywhere on the page.
            Assert.DoesNotContain("{{", paginas[i]);
        }
    }
}
