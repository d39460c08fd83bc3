// Part of the stand-in for the EBD Ixvito REST server: internal messages between the users of a
// church. Each message keeps its recipients with the time each one read it.
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasMensagens
{
    private static JsonArray Destinatarios(JsonObject m) => (JsonArray)m["destinatarios"]!;

    private static JsonObject? Leitura(JsonObject m, string usuarioId) =>
        Destinatarios(m).OfType<JsonObject>().FirstOrDefault(d => (string?)d["usuario_id"] == usuarioId);

    /// <summary>The message as the caller reads it: sender, his own reading and the counts.</summary>
    private static JsonObject Visto(Pedido p, JsonObject m)
    {
        var remetente = Loja.Achar("usuarios", (string)m["remetente_id"]!);
        var lidaEm = (string?)Leitura(m, p.UsuarioId)?["lida_em"];
        var proprio = (string?)m["remetente_id"] == p.UsuarioId;
        return new JsonObject
        {
            ["id"] = (string?)m["id"], ["titulo"] = (string?)m["titulo"], ["corpo"] = (string?)m["corpo"],
            ["tipo"] = (string?)m["tipo"], ["criada_em"] = (string?)m["criada_em"], ["remetente_id"] = (string?)m["remetente_id"],
            ["remetente_nome"] = (string?)remetente?["nome"], ["remetente_email"] = (string?)remetente?["email"],
            ["remetente_foto_perfil_url"] = p.Url((string?)remetente?["foto_perfil"]),
            ["lida"] = proprio || lidaEm != null, ["lida_em"] = lidaEm,
            ["total_destinatarios"] = Destinatarios(m).Count,
            ["total_lidas"] = Destinatarios(m).Count(d => d!["lida_em"] != null)
        };
    }

    /// <summary>The caller's received messages, newest first.</summary>
    private static IEnumerable<JsonObject> Recebidas(Pedido p) =>
        Loja.Tabela("mensagens").Where(m => (string?)m["igreja_id"] == p.IgrejaId && Leitura(m, p.UsuarioId) != null).Reverse();

    [Rota("GET", "mensagens")]
    static Resposta Listar(Pedido p)
    {
        var mensagens = p.Q("caixa") == "enviadas"
            ? Loja.Tabela("mensagens").Where(m => (string?)m["igreja_id"] == p.IgrejaId && (string?)m["remetente_id"] == p.UsuarioId).Reverse()
            : Recebidas(p);
        var busca = p.Q("busca");
        // The page filters and pages locally, so every match goes in the first page.
        var lista = mensagens.Select(m => Visto(p, m))
            .Where(v => busca == null || new[] { "titulo", "corpo", "remetente_nome", "remetente_email" }
                .Any(c => ((string?)v[c])?.Contains(busca, StringComparison.OrdinalIgnoreCase) == true))
            .ToList();
        return Ok(new { status = "sucesso", total = lista.Count, pagina = 1, dados = lista });
    }

    [Rota("GET", "mensagens/nao-lidas")]
    static Resposta NaoLidas(Pedido p)
    {
        var naoLidas = Recebidas(p).Where(m => Leitura(m, p.UsuarioId)!["lida_em"] == null).ToList();
        return Ok(new { status = "sucesso", dados = new { nao_lidas = naoLidas.Count, ultima = naoLidas.Select(m => Visto(p, m)).FirstOrDefault() } });
    }

    [Rota("POST", "mensagens")]
    static Resposta Enviar(Pedido p)
    {
        if (string.IsNullOrWhiteSpace(p.Texto("titulo")) || string.IsNullOrWhiteSpace(p.Texto("corpo")))
            return Erro(400, "Informe o título e a mensagem.");
        var escolhidos = (p.Corpo["destinatarios"] as JsonArray ?? []).Select(d => d?.ToString()).ToHashSet();
        var todos = Campos.Bool(p.Corpo["todos"]);
        var destinatarios = Loja.Tabela("usuarios")
            .Where(u => (string?)u["igreja_id"] == p.IgrejaId && u["deletado_em"] == null && (string?)u["id"] != p.UsuarioId
                && (todos || escolhidos.Contains((string?)u["id"])))
            .Select(u => (JsonNode)new JsonObject { ["usuario_id"] = (string?)u["id"], ["lida_em"] = null })
            .ToArray();
        if (destinatarios.Length == 0) return Erro(400, "Escolha ao menos um destinatário.");
        var m = new JsonObject
        {
            ["id"] = Loja.NovoId(), ["igreja_id"] = p.IgrejaId, ["remetente_id"] = p.UsuarioId,
            ["titulo"] = p.Texto("titulo")!.Trim(), ["corpo"] = p.Texto("corpo"), ["tipo"] = p.Texto("tipo") ?? "GERAL",
            ["criada_em"] = Loja.Agora(), ["destinatarios"] = new JsonArray(destinatarios)
        };
        Loja.Tabela("mensagens").Add(m);
        return Ok(new { id = (string)m["id"]!, mensagem = "Mensagem enviada." });
    }

    [Rota("POST", "mensagens/{id}/lida")]
    static Resposta MarcarLida(Pedido p)
    {
        if (Loja.DaIgreja("mensagens", p["id"], p.IgrejaId) is not { } m || Leitura(m, p.UsuarioId) is not { } leitura)
            return Erro(404, "Mensagem não encontrada.");
        leitura["lida_em"] ??= Loja.Agora();
        return Ok(new { mensagem = "Mensagem marcada como lida." });
    }

    /// <summary>The sender, or an ADMIN, deletes the message for everyone.</summary>
    [Rota("DELETE", "mensagens/{id}")]
    static Resposta Excluir(Pedido p)
    {
        if (Loja.DaIgreja("mensagens", p["id"], p.IgrejaId) is not { } m
            || ((string?)m["remetente_id"] != p.UsuarioId && Leitura(m, p.UsuarioId) == null))
            return Erro(404, "Mensagem não encontrada.");
        if ((string?)m["remetente_id"] != p.UsuarioId && (string?)p.Usuario!["perfil"] != "ADMIN")
            return Erro(403, "Só quem enviou a mensagem ou um administrador pode excluí-la.");
        Loja.Tabela("mensagens").Remove(m);
        return Ok(new { mensagem = "Mensagem excluída." });
    }
}
