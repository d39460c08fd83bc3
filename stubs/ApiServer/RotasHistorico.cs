// Part of the stand-in for the EBD Ixvito REST server: the church's history (audit log), written
// by the routes themselves through Registrar, read with the filters and paging of
// HistoricoUsuarioDialog.
using System.Globalization;
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasHistorico
{
    /// <summary>Records what the caller (or <paramref name="autor"/>, for the login) did.
    /// entidade is one of the dialog's modules: usuarios, alunos, turmas, chamadas; acao one of
    /// LOGIN, LOGOUT, CRIAR, EDITAR, EXCLUIR.</summary>
    public static void Registrar(Pedido p, string entidade, string acao, string descricao, JsonObject? autor = null)
    {
        autor ??= p.Usuario!;
        Loja.Tabela("historico").Add(new JsonObject
        {
            ["id"] = Loja.NovoId(), ["igreja_id"] = (string?)autor["igreja_id"], ["usuario_id"] = (string?)autor["id"],
            ["usuario_nome"] = (string?)autor["nome"], ["usuario_perfil"] = (string?)autor["perfil"],
            ["acao"] = acao, ["entidade"] = entidade, ["descricao"] = descricao,
            ["ip"] = p.Ip, ["dispositivo"] = p.Dispositivo, ["criado_em"] = Loja.Agora()
        });
    }

    private static bool Igual(JsonObject h, string campo, string? valor) =>
        valor == null || string.Equals((string?)h[campo], valor, StringComparison.OrdinalIgnoreCase);

    /// <summary>The day of an entry on this machine's clock, as the client's periods count days.</summary>
    private static DateTime Dia(JsonObject h) =>
        DateTime.Parse((string)h["criado_em"]!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime().Date;

    private static DateTime? Data(Pedido p, string chave) =>
        DateTime.TryParseExact(p.Q(chave), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    [Rota("GET", "historico")]
    static Resposta Listar(Pedido p)
    {
        var (inicio, fim, busca) = (Data(p, "data_inicio"), Data(p, "data_fim"), p.Q("busca"));
        // Entries are appended as they happen, so the table's order is the ascending one.
        var lista = Loja.Tabela("historico").Where(h => (string?)h["igreja_id"] == p.IgrejaId
                && Igual(h, "entidade", p.Q("entidade")) && Igual(h, "acao", p.Q("acao")) && Igual(h, "usuario_id", p.Q("usuario_id"))
                && (busca == null || new[] { "descricao", "usuario_nome" }.Any(c => ((string?)h[c])?.Contains(busca, StringComparison.OrdinalIgnoreCase) == true))
                && (inicio == null || Dia(h) >= inicio) && (fim == null || Dia(h) <= fim))
            .ToList();
        if (!string.Equals(p.Q("ordem"), "asc", StringComparison.OrdinalIgnoreCase)) lista.Reverse();

        var porPagina = Math.Max(1, p.QInt("por_pagina") ?? 20);
        var totalPaginas = Math.Max(1, (lista.Count + porPagina - 1) / porPagina);
        var pagina = Math.Clamp(p.QInt("pagina") ?? 1, 1, totalPaginas);
        return Ok(new
        {
            status = "sucesso",
            dados = new
            {
                historico = lista.Skip((pagina - 1) * porPagina).Take(porPagina).ToList(),
                pagina, por_pagina = porPagina, total = lista.Count, total_paginas = totalPaginas
            }
        });
    }

    [Rota("DELETE", "historico/{id}")]
    static Resposta Excluir(Pedido p)
    {
        if (Loja.DaIgreja("historico", p["id"], p.IgrejaId) is not { } h) return Erro(404, "Registro não encontrado.");
        Loja.Tabela("historico").Remove(h);
        return Ok(new { mensagem = "Registro excluído." });
    }
}
