// Part of the stand-in for the EBD Ixvito REST server: the church's subscription. It is bought in
// the mobile app, which can't be had here, so every church stays unpaid and no purchase can be
// confirmed; only a test's own in-process call (Loja.MarcarPaga) marks a church as paid.
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasAssinatura
{
    [Rota("GET", "assinaturas/status")]
    static Resposta Status(Pedido p)
    {
        var igreja = Loja.Achar("igrejas", p.IgrejaId)!;
        var ativa = (bool?)igreja["assinatura_ativa"] ?? false;
        return Ok(new
        {
            status = "sucesso",
            dados = new
            {
                ativa, plano = (string?)igreja["plano"], graca_ativa = false, bloqueado = !ativa,
                mensagem = ativa ? "Assinatura ativa." : "Nenhuma assinatura ativa. Ative pelo app no celular."
            }
        });
    }

    [Rota("POST", "assinaturas/sincronizar")]
    static Resposta Sincronizar(Pedido p) =>
        Erro(422, "Não foi possível verificar a compra: este servidor não consulta a loja de aplicativos.");
}
