// Part of the stand-in for the EBD Ixvito REST server: registering a church (confirmed by a code
// printed to the console), and the caller's church with its logo.
using System.Text.Json.Nodes;
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasIgrejas
{
    private static readonly string[] Campos =
        ["nome", "nome_fantasia", "cnpj", "endereco", "numero", "complemento", "bairro", "cidade", "estado", "cep", "telefone", "email", "informacoes"];

    /// <summary>Requests waiting for their code, by the admin's e-mail.</summary>
    private static readonly Dictionary<string, JsonObject> Pendentes = new(StringComparer.OrdinalIgnoreCase);

    [Rota("POST", "igrejas/solicitar", Publica = true)]
    static Resposta Solicitar(Pedido p)
    {
        var email = p.Texto("admin_email")?.Trim() ?? "";
        if (new[] { p.Texto("igreja_nome"), p.Texto("admin_nome"), email, p.Texto("admin_senha") }.Any(string.IsNullOrWhiteSpace))
            return Erro(400, "Preencha o nome da igreja, o nome, o e-mail e a senha do administrador.");
        if (RotasUsuarios.EmailEmUso(email)) return Erro(409, "Já existe um usuário com este e-mail.");
        Pendentes[email] = p.Corpo;
        RotasRecuperacao.EmitirCodigo("igreja:" + email, email, "cadastro de igreja");
        return Ok(new { mensagem = "Código de confirmação enviado para o e-mail do administrador." });
    }

    [Rota("POST", "igrejas/confirmar", Publica = true)]
    static Resposta Confirmar(Pedido p)
    {
        var email = p.Texto("email")?.Trim() ?? "";
        if (!Pendentes.TryGetValue(email, out var pedido) || !RotasRecuperacao.ConferirCodigo("igreja:" + email, p.Texto("codigo")))
            return Erro(400, "Código inválido ou expirado.");
        Pendentes.Remove(email);
        if (RotasUsuarios.EmailEmUso(email)) return Erro(409, "Já existe um usuário com este e-mail.");
        var admin = Loja.CriarIgreja(((string)pedido["igreja_nome"]!).Trim(), ((string)pedido["admin_nome"]!).Trim(), email, (string)pedido["admin_senha"]!);
        return Ok(new { id = (string)admin["igreja_id"]!, mensagem = "Igreja cadastrada. Entre com o e-mail e a senha do administrador." });
    }

    /// <summary>The caller's own church, or null for any other id.</summary>
    private static JsonObject? Igreja(Pedido p) => p["id"] == p.IgrejaId ? Loja.Achar("igrejas", p.IgrejaId) : null;

    [Rota("GET", "igrejas/{id}")]
    static Resposta Obter(Pedido p)
    {
        if (Igreja(p) is not { } igreja) return Erro(404, "Igreja não encontrada.");
        var dados = (JsonObject)igreja.DeepClone();
        dados["logo_url"] = p.Url((string?)igreja["logo_path"]);
        return Ok(new { status = "sucesso", dados });
    }

    [Rota("PUT", "igrejas/{id}")]
    static Resposta Atualizar(Pedido p)
    {
        if (Igreja(p) is not { } igreja) return Erro(404, "Igreja não encontrada.");
        if (string.IsNullOrWhiteSpace(p.Texto("nome"))) return Erro(400, "Informe o nome da igreja.");
        foreach (var campo in Campos) igreja[campo] = p.Texto(campo)?.Trim();
        return Ok(new { id = p.IgrejaId, mensagem = "Dados da igreja atualizados." });
    }

    [Rota("POST", "igrejas/{id}/logo")]
    static Resposta EnviarLogo(Pedido p)
    {
        if (Igreja(p) is not { } igreja) return Erro(404, "Igreja não encontrada.");
        if (p.Arquivo == null) return Erro(400, "Envie o logo no campo 'foto'.");
        var caminho = Loja.Guardar(p.Arquivo);
        igreja["logo_path"] = caminho;
        return Ok(new { mensagem = "Logo atualizado.", url = p.Url(caminho), logo_path = caminho });
    }

    [Rota("DELETE", "igrejas/{id}/logo")]
    static Resposta RemoverLogo(Pedido p)
    {
        if (Igreja(p) is not { } igreja) return Erro(404, "Igreja não encontrada.");
        igreja.Remove("logo_path");
        return Ok(new { mensagem = "Logo removido." });
    }
}
