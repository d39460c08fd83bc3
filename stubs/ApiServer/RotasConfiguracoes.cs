// Part of the stand-in for the EBD Ixvito REST server: stored settings, one value per key, either
// for every church or for one; `versao_minima_android` can be read without a session.
using static ApiServer.Servidor;

namespace ApiServer;

public static class RotasConfiguracoes
{
    private static Resposta Ler(string chave, string? igrejaId)
    {
        var config = Loja.Tabela("configuracoes").FirstOrDefault(c => (string?)c["chave"] == chave
            && (c["igreja_id"] == null || (string?)c["igreja_id"] == igrejaId));
        return config == null ? Erro(404, "Configuração não encontrada.") : Ok(new { status = "sucesso", dados = config });
    }

    [Rota("GET", "configuracoes/versao_minima_android", Publica = true)]
    static Resposta VersaoMinimaAndroid(Pedido p) => Ler("versao_minima_android", null);

    [Rota("GET", "configuracoes/{chave}")]
    static Resposta Obter(Pedido p) => Ler(p["chave"], p.IgrejaId);
}
