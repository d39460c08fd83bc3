/*
 * Checks password recovery against the live API: request a code, reset the password with it, then
 * log in with the new password.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

public class RecuperacaoTests
{
    private static ApiService Api => ApiService.Instance;

    /// <summary>
    /// The code is not in the response; Ambiente.CodigoImpresso captures it around the request.
    /// </summary>
    private static Task<string> PedirCodigo(string email) =>
        Ambiente.CodigoImpresso(() => Api.SolicitarRecuperacao(new RecuperacaoSolicitarRequest { Email = email }));

    [Fact]
    public async Task Codigo_impresso_redefine_a_senha_e_o_login_aceita_a_nova()
    {
        var (email, _) = Ambiente.NovaIgreja();
        // The code is requested with the address in upper case, so the lookup must ignore case;
        // the reset then uses the original spelling.
        var codigo = await PedirCodigo(email.ToUpperInvariant());

        await Api.RedefinirSenha(new RecuperacaoRedefinirRequest { Email = email, Codigo = codigo, NovaSenha = "recuperada" });

        // A non-empty token means the new password was accepted.
        var r = await Api.Login(new LoginRequest { Email = email, Senha = "recuperada" });
        Assert.False(string.IsNullOrEmpty(r!.Token));
    }
}
