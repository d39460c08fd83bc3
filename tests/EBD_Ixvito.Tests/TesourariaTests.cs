/*
 * Drives the treasury API end to end, with each test building its own Cenario for a newly created
 * church. Each test then posts movements, transfers, closings or magazine orders and checks the
 * dashboard for today's year and quarter. Balances and totals are compared as exact decimals.
 * Every expected number follows from Banco's opening 100, the class offering of 15 and the amounts
 * each test posts. Saldos returns current balances in dashboard account order, with Caixa first
 * and Banco second.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

public class TesourariaTests
{
    private static ApiService Api => ApiService.Instance;
    private static readonly DateTime Hoje = DateTime.Today;
    /// <summary>
    /// Quarter of today, from 1 to 4: in May, (5 - 1) / 3 + 1 = 2.
    /// </summary>
    private static int Trimestre => (Hoje.Month - 1) / 3 + 1;

    /// <summary>A church whose first treasury read gives it the default account "Caixa", plus
    /// "Banco" opened with 100, and class "Adultos" whose report of today's lesson brings 15.</summary>
    private sealed record Cenario(string Senha, string Caixa, string Banco, string Classe, string Licao, string Relatorio)
    {
        public static async Task<Cenario> Montar()
        {
            var (email, senha) = Ambiente.NovaIgreja();
            await Ambiente.Entrar(email, senha);
            // Single fails unless that first read yields exactly one account, and that account's
            // id becomes Caixa.
            var caixa = (await Painel()).Contas.Single().Id;
            var banco = (await Api.CriarContaFinanceira(new FinanceiroContaRequest { Nome = "Banco", Tipo = "BANCO", Banco = "Nubank", SaldoInicial = 100 }))!.Id!;
            var classe = (await Api.CriarClasse(new ClasseCreateRequest { Nome = "Adultos" }))!.Id!;
            // The lesson is dated today, and the offering it produces is expected with today's
            // date inside the quarter the dashboard reads.
            var licao = (await Api.CriarLicao(new LicaoCreateRequest { Titulo = "Lição 1", NumeroAula = 1, DataAula = Hoje.ToString("yyyy-MM-dd") }))!.LicaoId;
            var relatorio = (await Api.EnviarRelatorio(new RelatorioCreateRequest
            {
                LicaoId = licao, ClasseId = classe, Relatorio = new RelatorioDataDto { QtdVisitantes = 2, QtdBiblias = 3, ValorOferta = 15m }
            }))!.RelatorioId;
            return new Cenario(senha, caixa, banco, classe, licao, relatorio);
        }

        public static async Task<TesourariaDashboardDto> Painel() => (await Api.ObterTesourariaDashboard(Hoje.Year, Trimestre))!.Dados;

        /// <summary>
        /// Posts a movement with no date given and uses the category as its description too.
        /// </summary>
        public Task<ApiResponse?> Lancar(string conta, string tipo, decimal valor, string categoria = "Outras Despesas") =>
            Api.CriarMovimentacaoFinanceira(new FinanceiroMovimentoRequest { ContaId = conta, Tipo = tipo, Descricao = categoria, Categoria = categoria, Valor = valor });

        public Task<ApiResponse?> Transferir(string origem, string destino, decimal valor) =>
            Api.TransferirEntreContas(new FinanceiroTransferenciaRequest { ContaOrigemId = origem, ContaDestinoId = destino, Valor = valor });
    }

    /// <summary>
    /// Throws if any account has no current balance.
    /// </summary>
    private static async Task<decimal[]> Saldos() => (await Cenario.Painel()).Contas.Select(c => c.SaldoAtual!.Value).ToArray();

    [Fact]
    public async Task Trimestre_com_entrada_despesa_com_comprovante_transferencia_e_oferta_da_classe_da_saldos_resumo_e_categorias()
    {
        var c = await Cenario.Montar();
        await c.Lancar(c.Caixa, "ENTRADA", 50, "Doacao");
        var despesa = (await c.Lancar(c.Banco, "SAIDA", 20, "Material Didatico"))!.Id!;
        var arquivo = Path.Combine(Ambiente.Pasta, "nota.pdf");
        File.WriteAllBytes(arquivo, "%PDF-1.4 nota"u8.ToArray());
        var enviado = (await Api.UploadComprovanteMovimentacao(despesa, arquivo))!;
        await c.Transferir(c.Banco, c.Caixa, 30);

        var d = await Cenario.Painel();
        Assert.Equal((Hoje.Year, Trimestre), (d.Periodo.Ano, d.Periodo.Trimestre));
        // Caixa 95 = 15 offering + 50 entry + 30 transfer in; Banco 50 = 100 opening - 20 expense
        // - 30 transfer out.
        Assert.Equal([("Caixa", true, 95m), ("Banco", false, 50m)], d.Contas.Select(x => (x.Nome, x.Padrao, x.SaldoAtual!.Value)));
        // Transfers stay out of the totals: entries 65 = 50 + 15, exits 20, result 45. The opening
        // 100 plus 45 gives 145, the sum of both balances.
        Assert.Equal((100m, 65m, 20m, 45m, 145m, 2, 1), (d.Resumo.SaldoAnterior, d.Resumo.TotalEntradas, d.Resumo.TotalSaidas,
            d.Resumo.ResultadoPeriodo, d.Resumo.SaldoAtual, d.Resumo.EntradasCount, d.Resumo.SaidasCount));
        // Only the Banco expense is grouped here; the transfer's outgoing leg adds no category.
        Assert.Equal(["Material Didatico 20"], d.DespesasPorCategoria.Select(x => $"{x.Categoria} {x.Total:0}"));
        Assert.Equal((65m, 20m), d.Mensal.Where(m => m.Mes == Hoje.ToString("yyyy-MM")).Select(m => (m.Entradas, m.Saidas)).Single());
        // One monthly row for each month of the quarter.
        Assert.Equal(3, d.Mensal.Count);

        var oferta = d.Movimentacoes.Single(m => m.EhOfertaRelatorio);
        Assert.Equal(("oferta_" + c.Relatorio, "Caixa", 15m, "Adultos", Hoje.ToString("yyyy-MM-dd")),
            (oferta.Id, oferta.ContaNome, oferta.Valor, oferta.ClasseNome, oferta.DataMovimento));
        // A transfer appears as two movements, with the outgoing leg on the source account listed
        // before the incoming leg.
        Assert.Equal(["SAIDA Banco", "ENTRADA Caixa"], d.Movimentacoes.Where(m => m.OrigemTipo == "TRANSFERENCIA").Select(m => $"{m.Tipo} {m.ContaNome}"));

        var comprovante = d.Movimentacoes.Single(m => m.Id == despesa);
        Assert.Equal(("nota.pdf", enviado.Url, "Admin de Teste"), (comprovante.ComprovanteNome, comprovante.ComprovanteUrl, comprovante.ResponsavelNome));
        // Downloads the stored receipt from its URL and compares it byte for byte with the
        // uploaded file.
        Assert.Equal(File.ReadAllBytes(arquivo), await new HttpClient().GetByteArrayAsync(comprovante.ComprovanteUrl));
        await Api.RemoverComprovanteMovimentacao(despesa);
        // Removing the receipt keeps the movement but clears TemComprovante.
        Assert.False((await Cenario.Painel()).Movimentacoes.Single(m => m.Id == despesa).TemComprovante);

        // Lowering the expense from 20 to 5 leaves Banco at 100 - 5 - 30 = 65, and deleting it
        // next gives 70.
        await Api.AtualizarMovimentacaoFinanceira(despesa, new FinanceiroMovimentoRequest { ContaId = c.Banco, Tipo = "SAIDA", Descricao = "Lanche", Categoria = "Outras Despesas", Valor = 5 });
        Assert.Equal([95m, 65m], await Saldos());
        await Api.ExcluirMovimentacaoFinanceira(despesa);
        Assert.Equal([95m, 70m], await Saldos());
        // The account is created without an opening balance, shows 7 once SaldoInicial is updated,
        // and leaves the list when deleted.
        var poupanca = (await Api.CriarContaFinanceira(new FinanceiroContaRequest { Nome = "Poupança", Tipo = "POUPANCA" }))!.Id!;
        await Api.AtualizarContaFinanceira(poupanca, new FinanceiroContaRequest { Nome = "Poupança", Tipo = "POUPANCA", SaldoInicial = 7 });
        Assert.Equal([95m, 70m, 7m], await Saldos());
        await Api.ExcluirContaFinanceira(poupanca);
        Assert.Equal([95m, 70m], await Saldos());
    }

    [Fact]
    public async Task Oferta_da_classe_soma_no_resumo_da_licao_e_so_e_corrigida_com_a_senha_de_um_administrador_nunca_excluida()
    {
        var c = await Cenario.Montar();
        var licao = (await Api.ObterTesouraria(c.Licao))!;
        // The lesson summary carries the report's offering of 15, 2 visitors and 3 Bibles.
        Assert.Equal((15m, 2, 3, "Lição 1"), (licao.TotalOferta, licao.ResumoGeral.TotalVisitantes, licao.ResumoGeral.TotalBiblias, licao.Licao.Titulo));
        Assert.Equal(("Adultos", c.Relatorio, 15m, 2), licao.Classes.Select(x => (x.ClasseNome, x.RelatorioId, x.ValorOferta, x.QtdVisitantes)).Single());

        var correcao = new FinanceiroOfertaCorrecaoRequest { ValorOferta = 18m, Observacoes = "Recontada", AdminSenha = "errada" };
        // A wrong admin password is refused with 403, and only the signed-up password lets the
        // correction through.
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => Api.CorrigirOfertaTesouraria(c.Relatorio, correcao))).StatusCode);
        correcao.AdminSenha = c.Senha;
        await Api.CorrigirOfertaTesouraria(c.Relatorio, correcao);
        Assert.Equal(18m, (await Api.ObterTesouraria(c.Licao))!.TotalOferta);

        // The correction also reaches the offering's treasury movement, both its value and its
        // notes.
        var oferta = (await Cenario.Painel()).Movimentacoes.Single(m => m.EhOfertaRelatorio);
        Assert.Equal((18m, "Recontada"), (oferta.Valor, oferta.Observacoes));
        // Deleting an offering movement is refused with 409, so Caixa still shows the corrected 18
        // and Banco its untouched 100.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => Api.ExcluirMovimentacaoFinanceira(oferta.Id))).StatusCode);
        Assert.Equal([18m, 100m], await Saldos());
    }

    [Fact]
    public async Task Fechamento_guarda_os_saldos_de_cada_conta_no_fim_do_trimestre_e_e_excluido()
    {
        var c = await Cenario.Montar();
        await c.Lancar(c.Banco, "SAIDA", 40, "Revistas da EBD");
        await c.Transferir(c.Caixa, c.Banco, 10);
        // First day of the next quarter: in May the quarter starts in month 2 * 3 - 2 = 4, and
        // April 1 plus three months is July 1. In the fourth quarter this rolls into January of
        // the next year, so the second closing uses proximo's own year.
        var proximo = new DateTime(Hoje.Year, Trimestre * 3 - 2, 1).AddMonths(3);
        // This 5 falls in the next quarter, so only the second closing sees it.
        await Api.CriarMovimentacaoFinanceira(new FinanceiroMovimentoRequest
        {
            ContaId = c.Caixa, Descricao = "Doação", Categoria = "Doacao", Valor = 5, DataMovimento = proximo.ToString("yyyy-MM-dd")
        });

        // Closes the current quarter first, then the next one.
        var id = (await Api.CriarFechamentoFinanceiro(new FinanceiroFechamentoRequest { Ano = Hoje.Year, Trimestre = Trimestre, Observacoes = "Conferido" }))!.Id!;
        await Api.CriarFechamentoFinanceiro(new FinanceiroFechamentoRequest { Ano = proximo.Year, Trimestre = (proximo.Month - 1) / 3 + 1 });

        var fechamentos = (await Cenario.Painel()).Fechamentos;
        var f = fechamentos.Single(x => x.Id == id);
        // Whole church: opening 100 from Banco, entries 15 from the offering, exits 40, transfers
        // 10 each way, final 100 + 15 - 40 = 75.
        Assert.Equal((100m, 15m, 40m, 10m, 10m, 75m, "Admin de Teste", "Conferido"), (f.SaldoInicial, f.TotalEntradas, f.TotalSaidas,
            f.TotalTransferenciasEntrada, f.TotalTransferenciasSaida, f.SaldoFinal, f.UsuarioNome, f.Observacoes));
        // Each account: Caixa 0 + 15 - 10 = 5, Banco 100 - 40 + 10 = 70.
        Assert.Equal(["Caixa 0 +15 -0 +0 -10 = 5", "Banco 100 +0 -40 +10 -0 = 70"], f.Contas.Select(x =>
            $"{x.ContaNome} {x.SaldoInicial:0} +{x.TotalEntradas:0} -{x.TotalSaidas:0} +{x.TransferenciasEntrada:0} -{x.TransferenciasSaida:0} = {x.SaldoFinal:0}"));
        // The next closing opens at this quarter's 75 and ends at 80 after the 5.
        Assert.Equal((75m, 80m), fechamentos.Where(x => x.Id != id).Select(x => (x.SaldoInicial, x.SaldoFinal)).Single());

        // Deleting a closing removes it from the dashboard list.
        await Api.ExcluirFechamentoFinanceiro(id);
        Assert.DoesNotContain((await Cenario.Painel()).Fechamentos, x => x.Id == id);
    }

    [Fact]
    public async Task Pedido_de_revista_com_dois_itens_soma_o_total_e_pago_por_uma_conta_vira_despesa()
    {
        var c = await Cenario.Montar();
        // The professor item gives no Quantidade, yet the totals count it as one copy.
        var req = new PedidoRevistaRequest
        {
            ClasseId = c.Classe, Ano = Hoje.Year, Trimestre = Trimestre, DescontoPercentual = 10, ContaId = c.Banco,
            Itens =
            [
                new PedidoRevistaItemRequest { Tipo = "ALUNO", Titulo = "Revista do aluno", Quantidade = 3, PrecoUnitario = 12.5m },
                new PedidoRevistaItemRequest { Tipo = "PROFESSOR", Titulo = "Revista do professor", PrecoUnitario = 20m }
            ]
        };
        var pedido = (await Api.CriarPedidoRevista(req))!.Dados!;
        // Subtotal 3 × 12.5 + 20 = 57.5, 10% discount 5.75, total 51.75, quantity 3 + 1 = 4.
        Assert.Equal((57.5m, 5.75m, 51.75m, 4, "Adultos", "Banco"),
            (pedido.Subtotal, pedido.DescontoValor, pedido.Total, pedido.QuantidadeTotal, pedido.ClasseNome, pedido.ContaNome));
        Assert.Equal([37.5m, 20m], pedido.Itens.Select(i => i.Subtotal));
        // Paying from an account posts the total as a Banco expense under Revistas da EBD, leaving
        // Banco at 100 - 51.75 = 48.25.
        var despesa = (await Cenario.Painel()).Movimentacoes.Single(m => m.Tipo == "SAIDA");
        Assert.Equal((pedido.MovimentacaoId, 51.75m, "Revistas da EBD"), (despesa.Id, despesa.Valor, despesa.Categoria));
        Assert.Equal([15m, 48.25m], await Saldos());

        // The list filters by class, year and quarter, and the previous year returns nothing.
        Assert.Equal([pedido.Id], (await Api.ListarPedidosRevista(c.Classe, Hoje.Year, Trimestre))!.Itens.Select(x => x.Id));
        Assert.Empty((await Api.ListarPedidosRevista(ano: Hoje.Year - 1))!.Itens);

        // Dropping the professor item and setting RASCUNHO gives 37.5 less 10% = 33.75, clears the
        // expense link and returns Banco to 100.
        req.Itens.RemoveAt(1);
        req.Status = "RASCUNHO";
        var alterado = (await Api.AtualizarPedidoRevista(pedido.Id, req))!.Dados!;
        Assert.Equal((33.75m, null), (alterado.Total, alterado.MovimentacaoId));
        Assert.Equal("Rascunho", (await Api.ObterPedidoRevista(pedido.Id))!.Dados!.StatusLabel);
        Assert.Equal([15m, 100m], await Saldos());
        await Api.ExcluirPedidoRevista(pedido.Id);
        // The unfiltered list is empty once the order is deleted.
        Assert.Empty((await Api.ListarPedidosRevista())!.Itens);
    }
}
