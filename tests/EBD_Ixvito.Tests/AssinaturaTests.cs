/*
 * Checks that a new church's admin logs in with neither an active subscription nor a grace period.
 * A subscription sync with made-up purchase data is then refused, and both before and after the
 * refusal the status reports no access.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

public class AssinaturaTests
{
    private static ApiService Api => ApiService.Instance;

    [Fact]
    public async Task Igreja_nova_nao_tem_assinatura_e_sincronizar_e_recusado_sem_derrubar_a_sessao()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        var u = await Ambiente.Entrar(email, senha);
        Assert.False(u.AssinaturaAtiva || u.GracaAtiva);
        Assert.False((await Api.GetAssinaturaStatus())!.Dados!.AcessoPermitido);

        var ex = await Assert.ThrowsAsync<ApiException>(() => Api.SincronizarAssinatura(new SincronizarAssinaturaRequest
            { SubscriptionId = "mensal", PurchaseToken = "compra" }));

        // The range leaves out 401, because a 401 makes ApiService clear the session (see
        // ContaTests), and the session must survive this refusal.
        Assert.InRange(ex.StatusCode, 402, 499);
        Assert.True(SessionService.Instance.IsLogado);
        Assert.False((await Api.GetAssinaturaStatus())!.Dados!.Ativa);
    }
}
