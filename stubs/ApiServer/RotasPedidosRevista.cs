// Part of the stand-in for the EBD Ixvito REST server: the magazine orders of the treasury (table
// "pedidos-revista": the fields of PedidoRevistaRequest, with `itens` [{id, pedido_id, tipo, titulo,
// descricao, quantidade, preco_unitario}] and movimentacao_id). Totals are worked out from the items
// on every read. A concluded order paid from an account (conta_id) is that account's expense:
// a movement with origem_tipo PEDIDO_REVISTA that follows the order.
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasPedidosRevista
{
    static readonly string[] CamposPedido =
    [
        "classe_id", "ano", "trimestre", "data_pedido", "status", "responsavel_id", "categoria", "forma_pagamento",
        "observacoes", "desconto_percentual", "conta_id", "data_pagamento", "observacoes_financeiras"
    ];
    static readonly string[] CamposItem = ["tipo", "titulo", "descricao", "quantidade", "preco_unitario"];

    static string? Nome(string tabela, JsonObject pedido, string campo) =>
        (string?)Loja.DaIgreja(tabela, Campos.Txt(pedido[campo]) ?? "", (string)pedido["igreja_id"]!)?["nome"];

    /// <summary>The order with its names and totals: item subtotal = quantity × price, discount =
    /// subtotal × percentage ÷ 100, total = subtotal − discount.</summary>
    static JsonObject Visto(JsonObject pedido)
    {
        var visto = (JsonObject)pedido.DeepClone();
        var itens = ((JsonArray)visto["itens"]!).OfType<JsonObject>().ToList();
        foreach (var i in itens) i["subtotal"] = Campos.Int(i["quantidade"]) * Campos.Dec(i["preco_unitario"]);
        var subtotal = itens.Sum(i => Campos.Dec(i["subtotal"]));
        var desconto = Math.Round(subtotal * Campos.Dec(pedido["desconto_percentual"]) / 100, 2);
        visto["classe_nome"] = Nome("classes", pedido, "classe_id");
        visto["responsavel_nome"] = Nome("usuarios", pedido, "responsavel_id");
        visto["conta_nome"] = Nome("contas-financeiras", pedido, "conta_id");
        visto["subtotal"] = subtotal;
        visto["desconto_valor"] = desconto;
        visto["total"] = subtotal - desconto;
        visto["quantidade_total"] = itens.Sum(i => Campos.Int(i["quantidade"]));
        if (Loja.Achar("movimentacoes", Campos.Txt(pedido["movimentacao_id"]) ?? "") == null) visto["movimentacao_id"] = null;
        return visto;
    }

    static Resposta? Invalido(Pedido p)
    {
        if (Loja.DaIgreja("classes", p.Texto("classe_id") ?? "", p.IgrejaId) == null) return Erro(404, "Classe não encontrada.");
        if (!string.IsNullOrEmpty(p.Texto("conta_id")) && Loja.DaIgreja("contas-financeiras", p.Texto("conta_id")!, p.IgrejaId) == null)
            return Erro(404, "Conta não encontrada.");
        return null;
    }

    /// <summary>Copies the request onto the order (items replaced) and brings its movement in line.</summary>
    static JsonObject Gravar(Pedido p, JsonObject pedido)
    {
        Campos.Copiar(pedido, p.Corpo, CamposPedido);
        pedido["status"] ??= "CONCLUIDO";
        pedido["itens"] = new JsonArray((p.Corpo["itens"] as JsonArray ?? []).OfType<JsonObject>().Select(i =>
        {
            var item = new JsonObject { ["id"] = Loja.NovoId(), ["pedido_id"] = (string?)pedido["id"] };
            Campos.Copiar(item, i, CamposItem);
            return (JsonNode)item;
        }).ToArray());

        var visto = Visto(pedido);
        var mov = Loja.DaIgreja("movimentacoes", Campos.Txt(pedido["movimentacao_id"]) ?? "", p.IgrejaId);
        if (string.IsNullOrEmpty(Campos.Txt(pedido["conta_id"])) || (string?)pedido["status"] != "CONCLUIDO" || Campos.Dec(visto["total"]) <= 0)
        {
            if (mov != null) Loja.Tabela("movimentacoes").Remove(mov);
            pedido["movimentacao_id"] = null;
            return Visto(pedido);
        }
        if (mov == null)
            Loja.Tabela("movimentacoes").Add(mov = new JsonObject
            {
                ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["usuario_id"] = p.UsuarioId, ["criado_em"] = Loja.Agora(),
                ["origem_tipo"] = "PEDIDO_REVISTA", ["origem_id"] = (string?)pedido["id"]
            });
        pedido["movimentacao_id"] = (string?)mov["id"];
        mov["conta_id"] = Campos.Txt(pedido["conta_id"]);
        mov["tipo"] = "SAIDA";
        mov["data_movimento"] = Campos.Txt(pedido["data_pagamento"]) ?? Campos.Txt(pedido["data_pedido"]);
        mov["descricao"] = $"Pedido de revistas - {visto["classe_nome"]} ({pedido["trimestre"]}º trimestre de {pedido["ano"]})";
        mov["categoria"] = Campos.Txt(pedido["categoria"]);
        mov["valor"] = Campos.Dec(visto["total"]);
        mov["forma_pagamento"] = Campos.Txt(pedido["forma_pagamento"]);
        mov["classe_id"] = Campos.Txt(pedido["classe_id"]);
        mov["observacoes"] = Campos.Txt(pedido["observacoes_financeiras"]);
        return Visto(pedido);
    }

    [Rota("GET", "tesouraria/pedidos-revista")]
    static Resposta Listar(Pedido p)
    {
        var (classe, ano, trimestre) = (p.Q("classe_id"), p.QInt("ano"), p.QInt("trimestre"));
        var pedidos = Loja.Tabela("pedidos-revista").Where(x => (string?)x["igreja_id"] == p.IgrejaId
                && (classe == null || (string?)x["classe_id"] == classe)
                && (ano == null || Campos.Int(x["ano"]) == ano) && (trimestre == null || Campos.Int(x["trimestre"]) == trimestre))
            .OrderByDescending(x => Campos.Data(x["data_pedido"])).Select(Visto).ToList();
        return Ok(new { status = "sucesso", itens = pedidos });
    }

    [Rota("GET", "tesouraria/pedidos-revista/{id}")]
    static Resposta Obter(Pedido p) => Loja.DaIgreja("pedidos-revista", p["id"], p.IgrejaId) is { } pedido
        ? Ok(new { status = "sucesso", dados = Visto(pedido) })
        : Erro(404, "Pedido não encontrado.");

    [Rota("POST", "tesouraria/pedidos-revista")]
    static Resposta Criar(Pedido p)
    {
        if (Invalido(p) is { } erro) return erro;
        var pedido = new JsonObject { ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["criado_em"] = Loja.Agora() };
        Loja.Tabela("pedidos-revista").Add(pedido);
        return Ok(new { id = (string)pedido["id"]!, mensagem = "Pedido registrado.", dados = Gravar(p, pedido) });
    }

    [Rota("PUT", "tesouraria/pedidos-revista/{id}")]
    static Resposta Atualizar(Pedido p)
    {
        if (Loja.DaIgreja("pedidos-revista", p["id"], p.IgrejaId) is not { } pedido) return Erro(404, "Pedido não encontrado.");
        if (Invalido(p) is { } erro) return erro;
        return Ok(new { id = p["id"], mensagem = "Pedido atualizado.", dados = Gravar(p, pedido) });
    }

    [Rota("DELETE", "tesouraria/pedidos-revista/{id}")]
    static Resposta Excluir(Pedido p)
    {
        if (Loja.DaIgreja("pedidos-revista", p["id"], p.IgrejaId) is not { } pedido) return Erro(404, "Pedido não encontrado.");
        if (Loja.DaIgreja("movimentacoes", Campos.Txt(pedido["movimentacao_id"]) ?? "", p.IgrejaId) is { } mov)
            Loja.Tabela("movimentacoes").Remove(mov);
        Loja.Tabela("pedidos-revista").Remove(pedido);
        return Ok(new { mensagem = "Pedido excluído." });
    }
}
