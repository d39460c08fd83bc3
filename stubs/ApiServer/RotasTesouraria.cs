// Part of the stand-in for the EBD Ixvito REST server: the treasury. Accounts (table
// "contas-financeiras": nome, tipo, banco, agencia, conta, saldo_inicial, descricao, padrao, ativa;
// one default account per church, created as "Caixa" when the church has none), movements (table
// "movimentacoes": conta_id, tipo ENTRADA/SAIDA, data_movimento yyyy-MM-dd, descricao, categoria,
// valor, forma_pagamento, classe_id, observacoes, origem_tipo, origem_id, usuario_id and the
// receipt's comprovante_path/_nome/_mime/_tamanho/_enviado_em), and closings (table
// "fechamentos": the quarter's totals and per-account balances, frozen when it is closed).
// The offerings of the class reports are movements of their own, never stored: id
// oferta_<relatorio_id>, origem_tipo RELATORIO, into the default account on the lesson's date.
// A transfer is two stored legs with origem_tipo TRANSFERENCIA and one origem_id.
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasTesouraria
{
    static readonly string[] CamposConta = ["nome", "tipo", "banco", "agencia", "conta", "saldo_inicial", "descricao", "padrao", "ativa"];
    static readonly string[] CamposMovimento =
        ["conta_id", "tipo", "data_movimento", "descricao", "categoria", "valor", "forma_pagamento", "classe_id", "observacoes"];

    static List<JsonObject> Contas(string igrejaId) =>
        Loja.Tabela("contas-financeiras").Where(c => (string?)c["igreja_id"] == igrejaId).ToList();

    /// <summary>The church's default account: the one marked, else the first, else a new "Caixa".</summary>
    static JsonObject ContaPadrao(string igrejaId)
    {
        var contas = Contas(igrejaId);
        var conta = contas.FirstOrDefault(c => Campos.Bool(c["padrao"])) ?? contas.FirstOrDefault();
        if (conta == null)
            Loja.Tabela("contas-financeiras").Add(conta = new JsonObject
            {
                ["id"] = Loja.NovoId(), ["igreja_id"] = igrejaId, ["nome"] = "Caixa", ["tipo"] = "CAIXA",
                ["saldo_inicial"] = 0m, ["ativa"] = true, ["criado_em"] = Loja.Agora()
            });
        conta["padrao"] = true;
        return conta;
    }

    static JsonObject? Conta(string? id, string igrejaId) => Loja.DaIgreja("contas-financeiras", id ?? "", igrejaId);

    /// <summary>Every movement of the church: the stored ones and the class reports' offerings.</summary>
    static List<JsonObject> Movimentos(string igrejaId)
    {
        var padrao = (string)ContaPadrao(igrejaId)["id"]!;
        var ofertas = from l in RotasLicoes.Ativas(igrejaId)
                      from r in RotasRelatorios.DaLicao((string)l["id"]!)
                      where Campos.Dec(r["valor_oferta"]) > 0
                      select new JsonObject
                      {
                          ["id"] = "oferta_" + (string)r["id"]!, ["igreja_id"] = igrejaId, ["conta_id"] = padrao, ["tipo"] = "ENTRADA",
                          ["data_movimento"] = (string?)l["data_aula"],
                          ["descricao"] = $"Oferta da classe {Loja.Achar("classes", (string)r["classe_id"]!)?["nome"]} - {l["titulo"]}",
                          ["categoria"] = "Oferta", ["valor"] = Campos.Dec(r["valor_oferta"]), ["forma_pagamento"] = "Dinheiro",
                          ["classe_id"] = (string?)r["classe_id"], ["observacoes"] = (string?)r["oferta_observacoes"],
                          ["origem_tipo"] = "RELATORIO", ["origem_id"] = (string?)r["id"], ["usuario_id"] = (string?)r["usuario_id"]
                      };
        return Loja.Tabela("movimentacoes").Where(m => (string?)m["igreja_id"] == igrejaId).Concat(ofertas).ToList();
    }

    static DateTime Dia(JsonObject m) => (Campos.Data(m["data_movimento"]) ?? DateTime.MinValue).Date;
    static bool Transferencia(JsonObject m) => (string?)m["origem_tipo"] == "TRANSFERENCIA";
    static decimal Soma(IEnumerable<JsonObject> movs, string tipo) => movs.Where(m => (string?)m["tipo"] == tipo).Sum(m => Campos.Dec(m["valor"]));

    /// <summary>Opening balance plus the account's entries less its expenses dated up to the day.</summary>
    static decimal Saldo(JsonObject conta, List<JsonObject> movs, DateTime ate)
    {
        var daConta = movs.Where(m => (string?)m["conta_id"] == (string?)conta["id"] && Dia(m) <= ate).ToList();
        return Campos.Dec(conta["saldo_inicial"]) + Soma(daConta, "ENTRADA") - Soma(daConta, "SAIDA");
    }

    static bool Valido(int ano, int trimestre) => ano is > 1 and < 9999 && trimestre is >= 1 and <= 4;

    static (DateTime Inicio, DateTime Fim) Intervalo(int ano, int trimestre)
    {
        var inicio = new DateTime(ano, trimestre * 3 - 2, 1);
        return (inicio, inicio.AddMonths(3).AddDays(-1));
    }

    static JsonObject Visto(Pedido p, JsonObject m)
    {
        var visto = (JsonObject)m.DeepClone();
        string? Nome(string tabela, string campo) => (string?)Loja.DaIgreja(tabela, (string?)m[campo] ?? "", p.IgrejaId)?["nome"];
        visto["conta_nome"] = Nome("contas-financeiras", "conta_id");
        visto["classe_nome"] = Nome("classes", "classe_id");
        visto["responsavel_nome"] = Nome("usuarios", "usuario_id");
        visto["comprovante_url"] = p.Url((string?)m["comprovante_path"]);
        return visto;
    }

    [Rota("GET", "tesouraria")]
    static Resposta Painel(Pedido p)
    {
        var (ano, trimestre) = RotasRelatorios.Periodo(p);
        if (!Valido(ano, trimestre)) return Erro(400, "Informe um ano e um trimestre de 1 a 4.");
        var (inicio, fim) = Intervalo(ano, trimestre);
        var movs = Movimentos(p.IgrejaId);
        var contas = Contas(p.IgrejaId);
        var doPeriodo = movs.Where(m => Dia(m) >= inicio && Dia(m) <= fim).OrderBy(Dia).ToList();
        var operacionais = doPeriodo.Where(m => !Transferencia(m)).ToList();
        var (entradas, saidas) = (Soma(operacionais, "ENTRADA"), Soma(operacionais, "SAIDA"));
        var saldos = contas.ToDictionary(c => c, c => Saldo(c, movs, fim));
        var saldoFinal = saldos.Values.Sum();
        return Ok(new
        {
            status = "sucesso",
            dados = new
            {
                periodo = new { ano, trimestre, inicio = inicio.ToString("yyyy-MM-dd"), fim = fim.ToString("yyyy-MM-dd") },
                resumo = new
                {
                    saldo_anterior = contas.Sum(c => Saldo(c, movs, inicio.AddDays(-1))), saldo_atual = saldoFinal,
                    total_entradas = entradas, total_saidas = saidas, resultado_periodo = entradas - saidas, previsao_fechamento = saldoFinal,
                    entradas_count = operacionais.Count(m => (string?)m["tipo"] == "ENTRADA"),
                    saidas_count = operacionais.Count(m => (string?)m["tipo"] == "SAIDA")
                },
                contas = contas.OrderByDescending(c => Campos.Bool(c["padrao"])).ThenBy(c => (string?)c["nome"]).Select(c =>
                {
                    var visto = (JsonObject)c.DeepClone();
                    visto["saldo_atual"] = saldos[c];
                    return visto;
                }).ToList(),
                movimentacoes = doPeriodo.Select(m => Visto(p, m)).ToList(),
                despesas_por_categoria = operacionais.Where(m => (string?)m["tipo"] == "SAIDA").GroupBy(m => (string?)m["categoria"] ?? "")
                    .Select(g => new { categoria = g.Key, total = g.Sum(m => Campos.Dec(m["valor"])) }).OrderByDescending(x => x.total).ToList(),
                mensal = Enumerable.Range(0, 3).Select(i => inicio.AddMonths(i)).Select(mes =>
                {
                    var doMes = operacionais.Where(m => Dia(m).Month == mes.Month).ToList();
                    return new { mes = mes.ToString("yyyy-MM"), entradas = Soma(doMes, "ENTRADA"), saidas = Soma(doMes, "SAIDA") };
                }).ToList(),
                fechamentos = Loja.Tabela("fechamentos").Where(f => (string?)f["igreja_id"] == p.IgrejaId).ToList()
            }
        });
    }

    /// <summary>The lesson's offerings and counts, from its class reports.</summary>
    [Rota("GET", "tesouraria/{licaoId}")]
    static Resposta DaLicao(Pedido p)
    {
        if (RotasLicoes.Achar(p["licaoId"], p.IgrejaId) is not { } l) return Erro(404, "Lição não encontrada.");
        var relatorios = RotasRelatorios.DaLicao(p["licaoId"]).Select(r => (R: r, C: Loja.Achar("classes", (string)r["classe_id"]!)!))
            .OrderBy(x => (string?)x.C["nome"], StringComparer.CurrentCultureIgnoreCase).ToList();
        int Total(string campo) => relatorios.Sum(x => Campos.Int(x.R[campo]));
        return Ok(new
        {
            status = "sucesso",
            licao = new { titulo = (string?)l["titulo"], data_aula = (string?)l["data_aula"] },
            resumo_geral = new
            {
                total_ofertas_reais = relatorios.Sum(x => Campos.Dec(x.R["valor_oferta"])), total_visitantes = Total("qtd_visitantes"),
                total_biblias = Total("qtd_biblias"), total_revistas = Total("qtd_revistas")
            },
            detalhamento_por_classe = relatorios.Select(x => new
            {
                classe_id = (string?)x.C["id"], classe_nome = (string?)x.C["nome"], relatorio_id = (string?)x.R["id"],
                professor_nome = RotasClasses.ProfessorNome(x.C), qtd_visitantes = Campos.Int(x.R["qtd_visitantes"]),
                qtd_biblias = Campos.Int(x.R["qtd_biblias"]), qtd_revistas = Campos.Int(x.R["qtd_revistas"]),
                valor_oferta = Campos.Dec(x.R["valor_oferta"])
            }).ToList()
        });
    }

    static Resposta? Invalido(Pedido p)
    {
        if (p.Texto("tipo") is not ("ENTRADA" or "SAIDA")) return Erro(400, "O tipo deve ser ENTRADA ou SAIDA.");
        if (!string.IsNullOrEmpty(p.Texto("conta_id")) && Conta(p.Texto("conta_id"), p.IgrejaId) == null) return Erro(404, "Conta não encontrada.");
        return null;
    }

    /// <summary>The stored movement of the route's id; a report offering is answered with a refusal.</summary>
    static Resposta? Recusa(Pedido p, out JsonObject m)
    {
        m = Loja.DaIgreja("movimentacoes", p["id"], p.IgrejaId)!;
        if (p["id"].StartsWith("oferta_", StringComparison.OrdinalIgnoreCase))
            return Erro(409, "Esta entrada veio da oferta enviada no relatório da classe: corrija a oferta, ela não pode ser alterada nem excluída aqui.");
        return m == null ? Erro(404, "Movimentação não encontrada.") : null;
    }

    [Rota("POST", "tesouraria/movimentacoes")]
    static Resposta CriarMovimento(Pedido p)
    {
        if (Invalido(p) is { } erro) return erro;
        var m = new JsonObject { ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["usuario_id"] = p.UsuarioId, ["criado_em"] = Loja.Agora() };
        Campos.Copiar(m, p.Corpo, CamposMovimento);
        if (string.IsNullOrEmpty((string?)m["conta_id"])) m["conta_id"] = (string?)ContaPadrao(p.IgrejaId)["id"];
        Loja.Tabela("movimentacoes").Add(m);
        return Ok(new { id = (string)m["id"]!, mensagem = "Movimentação registrada." });
    }

    /// <summary>Editing a transfer leg carries its value and date to the other leg.</summary>
    [Rota("PUT", "tesouraria/movimentacoes/{id}")]
    static Resposta AtualizarMovimento(Pedido p)
    {
        if (Recusa(p, out var m) is { } recusa) return recusa;
        if (Invalido(p) is { } erro) return erro;
        Campos.Copiar(m, p.Corpo, CamposMovimento);
        if (string.IsNullOrEmpty((string?)m["conta_id"])) m["conta_id"] = (string?)ContaPadrao(p.IgrejaId)["id"];
        foreach (var perna in Pernas(m).Where(x => x != m))
            Campos.Copiar(perna, p.Corpo, "valor", "data_movimento");
        return Ok(new { id = p["id"], mensagem = "Movimentação atualizada." });
    }

    static List<JsonObject> Pernas(JsonObject m) => Transferencia(m)
        ? Loja.Tabela("movimentacoes").Where(x => Transferencia(x) && (string?)x["origem_id"] == (string?)m["origem_id"]).ToList()
        : [m];

    /// <summary>Deleting either leg of a transfer deletes the transfer.</summary>
    [Rota("DELETE", "tesouraria/movimentacoes/{id}")]
    static Resposta ExcluirMovimento(Pedido p)
    {
        if (Recusa(p, out var m) is { } recusa) return recusa;
        foreach (var perna in Pernas(m)) Loja.Tabela("movimentacoes").Remove(perna);
        return Ok(new { mensagem = "Movimentação excluída." });
    }

    [Rota("POST", "tesouraria/movimentacoes/{id}/comprovante")]
    static Resposta EnviarComprovante(Pedido p)
    {
        if (Recusa(p, out var m) is { } recusa) return recusa;
        if (p.Arquivo == null) return Erro(400, "Envie o comprovante no campo 'comprovante'.");
        var caminho = Loja.Guardar(p.Arquivo);
        m["comprovante_path"] = caminho;
        m["comprovante_nome"] = p.Arquivo.Nome;
        m["comprovante_mime"] = p.Arquivo.Tipo;
        m["comprovante_tamanho"] = p.Arquivo.Bytes.Length;
        m["comprovante_enviado_em"] = Loja.Agora();
        return Ok(new { id = p["id"], mensagem = "Comprovante anexado.", url = p.Url(caminho), comprovante = caminho, nome = p.Arquivo.Nome, mime = p.Arquivo.Tipo });
    }

    [Rota("DELETE", "tesouraria/movimentacoes/{id}/comprovante")]
    static Resposta RemoverComprovante(Pedido p)
    {
        if (Recusa(p, out var m) is { } recusa) return recusa;
        foreach (var c in new[] { "path", "nome", "mime", "tamanho", "enviado_em" }) m.Remove("comprovante_" + c);
        return Ok(new { mensagem = "Comprovante removido." });
    }

    /// <summary>Corrects a report's offering, authorised by the password of one of the church's ADMINs.</summary>
    [Rota("PATCH", "tesouraria/ofertas/{relatorioId}")]
    static Resposta CorrigirOferta(Pedido p)
    {
        if (Loja.DaIgreja("relatorios", p["relatorioId"], p.IgrejaId) is not { } r) return Erro(404, "Relatório não encontrado.");
        var senha = p.Texto("admin_senha");
        if (!Loja.Tabela("usuarios").Any(u => (string?)u["igreja_id"] == p.IgrejaId && (string?)u["perfil"] == "ADMIN" && u["deletado_em"] == null
                && Loja.Senhas.TryGetValue((string)u["id"]!, out var s) && s == senha))
            return Erro(403, "Senha de administrador incorreta.");
        r["valor_oferta"] = Campos.Dec(p.Corpo["valor_oferta"]);
        r["oferta_observacoes"] = p.Texto("observacoes");
        return Ok(new { id = "oferta_" + (string)r["id"]!, mensagem = "Oferta corrigida." });
    }

    [Rota("POST", "tesouraria/transferencias")]
    static Resposta Transferir(Pedido p)
    {
        var origem = Conta(p.Texto("conta_origem_id"), p.IgrejaId);
        var destino = Conta(p.Texto("conta_destino_id"), p.IgrejaId);
        if (origem == null || destino == null) return Erro(404, "Conta não encontrada.");
        if (origem == destino) return Erro(400, "A conta de origem e a de destino não podem ser a mesma.");
        if (Campos.Dec(p.Corpo["valor"]) <= 0) return Erro(400, "Informe um valor maior que zero.");
        var id = Loja.NovoId();
        foreach (var (conta, tipo, descricao) in new[] { (origem, "SAIDA", $"Transferência para {destino["nome"]}"), (destino, "ENTRADA", $"Transferência de {origem["nome"]}") })
            Loja.Tabela("movimentacoes").Add(new JsonObject
            {
                ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["conta_id"] = (string?)conta["id"], ["tipo"] = tipo,
                ["data_movimento"] = p.Texto("data_movimento"), ["descricao"] = descricao, ["categoria"] = "Transferencia",
                ["valor"] = Campos.Dec(p.Corpo["valor"]), ["forma_pagamento"] = "Transferencia", ["classe_id"] = null,
                ["observacoes"] = p.Texto("observacoes"), ["origem_tipo"] = "TRANSFERENCIA", ["origem_id"] = id,
                ["usuario_id"] = p.UsuarioId, ["criado_em"] = Loja.Agora()
            });
        return Ok(new { id, mensagem = "Transferência registrada." });
    }

    /// <summary>Marking an account as default unmarks the church's others.</summary>
    static void SoUmaPadrao(JsonObject conta)
    {
        if (!Campos.Bool(conta["padrao"])) return;
        foreach (var c in Contas((string)conta["igreja_id"]!).Where(c => c != conta)) c["padrao"] = false;
    }

    [Rota("POST", "tesouraria/contas")]
    static Resposta CriarConta(Pedido p)
    {
        var c = new JsonObject { ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["criado_em"] = Loja.Agora() };
        Campos.Copiar(c, p.Corpo, CamposConta);
        Loja.Tabela("contas-financeiras").Add(c);
        SoUmaPadrao(c);
        return Ok(new { id = (string)c["id"]!, mensagem = "Conta criada." });
    }

    [Rota("PUT", "tesouraria/contas/{id}")]
    static Resposta AtualizarConta(Pedido p)
    {
        if (Conta(p["id"], p.IgrejaId) is not { } c) return Erro(404, "Conta não encontrada.");
        Campos.Copiar(c, p.Corpo, CamposConta);
        SoUmaPadrao(c);
        return Ok(new { id = p["id"], mensagem = "Conta atualizada." });
    }

    /// <summary>An account that holds movements is kept (it can be made inactive instead).</summary>
    [Rota("DELETE", "tesouraria/contas/{id}")]
    static Resposta ExcluirConta(Pedido p)
    {
        if (Conta(p["id"], p.IgrejaId) is not { } c) return Erro(404, "Conta não encontrada.");
        if (Movimentos(p.IgrejaId).Any(m => (string?)m["conta_id"] == p["id"]))
            return Erro(409, "Esta conta tem movimentações e não pode ser excluída; desative-a.");
        Loja.Tabela("contas-financeiras").Remove(c);
        return Ok(new { mensagem = "Conta excluída." });
    }

    /// <summary>Per account: balance the day before the quarter, its entries and expenses, the
    /// transfers in and out, and saldo_final = inicial + entradas − saídas + transf. in − out.</summary>
    [Rota("POST", "tesouraria/fechamentos")]
    static Resposta Fechar(Pedido p)
    {
        var (ano, trimestre) = (Campos.Int(p.Corpo["ano"]), Campos.Int(p.Corpo["trimestre"]));
        if (!Valido(ano, trimestre)) return Erro(400, "Informe um ano e um trimestre de 1 a 4.");
        var (inicio, fim) = Intervalo(ano, trimestre);
        var movs = Movimentos(p.IgrejaId);
        var contas = Contas(p.IgrejaId).Select(c =>
        {
            var doPeriodo = movs.Where(m => (string?)m["conta_id"] == (string?)c["id"] && Dia(m) >= inicio && Dia(m) <= fim).ToList();
            var (operacionais, transferencias) = (doPeriodo.Where(m => !Transferencia(m)).ToList(), doPeriodo.Where(Transferencia).ToList());
            var inicial = Saldo(c, movs, inicio.AddDays(-1));
            var (entradas, saidas) = (Soma(operacionais, "ENTRADA"), Soma(operacionais, "SAIDA"));
            var (tEntrada, tSaida) = (Soma(transferencias, "ENTRADA"), Soma(transferencias, "SAIDA"));
            return new JsonObject
            {
                ["conta_id"] = (string?)c["id"], ["conta_nome"] = (string?)c["nome"], ["tipo"] = (string?)c["tipo"], ["saldo_inicial"] = inicial,
                ["total_entradas"] = entradas, ["total_saidas"] = saidas, ["transferencias_entrada"] = tEntrada,
                ["transferencias_saida"] = tSaida, ["saldo_final"] = inicial + entradas - saidas + tEntrada - tSaida
            };
        }).ToList();
        decimal Total(string campo) => contas.Sum(c => Campos.Dec(c[campo]));
        var f = new JsonObject
        {
            ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["ano"] = ano, ["trimestre"] = trimestre,
            ["data_inicio"] = inicio.ToString("yyyy-MM-dd"), ["data_fim"] = fim.ToString("yyyy-MM-dd"),
            ["saldo_inicial"] = Total("saldo_inicial"), ["total_entradas"] = Total("total_entradas"), ["total_saidas"] = Total("total_saidas"),
            ["total_transferencias_entrada"] = Total("transferencias_entrada"), ["total_transferencias_saida"] = Total("transferencias_saida"),
            ["saldo_final"] = Total("saldo_final"), ["usuario_nome"] = (string?)p.Usuario!["nome"], ["fechado_em"] = Loja.Agora(),
            ["observacoes"] = p.Texto("observacoes"), ["contas"] = new JsonArray(contas.ToArray<JsonNode>())
        };
        Loja.Tabela("fechamentos").Add(f);
        return Ok(new { id = (string)f["id"]!, mensagem = "Trimestre fechado." });
    }

    [Rota("DELETE", "tesouraria/fechamentos/{id}")]
    static Resposta ExcluirFechamento(Pedido p)
    {
        if (Loja.DaIgreja("fechamentos", p["id"], p.IgrejaId) is not { } f) return Erro(404, "Fechamento não encontrado.");
        Loja.Tabela("fechamentos").Remove(f);
        return Ok(new { mensagem = "Fechamento excluído." });
    }
}
