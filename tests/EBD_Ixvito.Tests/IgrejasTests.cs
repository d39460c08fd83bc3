/*
 * Runs two checks against a live API. The first registers a church with a confirmation code, then
 * signs in as its new admin. The second edits the church's data, uploads a logo, downloads it back
 * and removes it.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

public class IgrejasTests
{
    private static ApiService Api => ApiService.Instance;

    [Fact]
    public async Task Cadastro_de_igreja_confirmado_com_o_codigo_impresso_deixa_o_admin_entrar()
    {
        // A fresh address on every run keeps the sign-up from clashing with an earlier run's
        // church.
        var email = $"nova-{Guid.NewGuid():N}@teste.local";
        // The code is not returned by the request itself. Ambiente.CodigoImpresso wraps the call
        // and hands back the code it captures.
        var codigo = await Ambiente.CodigoImpresso(() => Api.SolicitarCadastroIgreja(new CadastroIgrejaRequest
            { IgrejaNome = "Igreja Nova", AdminNome = "Ana", AdminEmail = email, AdminSenha = "senha-ana" }));
        // The confirmation code is exactly six digits.
        Assert.Matches("^[0-9]{6}$", codigo);

        var r = await Api.ConfirmarCadastroIgreja(new ConfirmarCadastroRequest { Email = email, Codigo = codigo });

        // Signing in only succeeds once confirmation has created the admin with the password
        // chosen at sign-up.
        var admin = await Ambiente.Entrar(email, "senha-ana");
        Assert.Equal("ADMIN", admin.Perfil);
        Assert.Equal("Igreja Nova", admin.IgrejaNome);
        // The id returned by the confirmation is the church the admin belongs to.
        Assert.Equal(r!.Id, admin.IgrejaId);
    }

    [Fact]
    public async Task Configuracao_da_igreja_guarda_os_dados_e_serve_o_logo_em_url_absoluta()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        var u = await Ambiente.Entrar(email, senha);
        var logo = Path.Combine(Ambiente.Pasta, "logo.png");
        // A few fixed bytes. After the download they are compared byte for byte, so any
        // re-encoding on the server would fail the test.
        byte[] bytes = [0x89, 0x50, 0x4E, 0x47, 1, 2];
        File.WriteAllBytes(logo, bytes);

        await Api.AtualizarIgreja(u.IgrejaId, new IgrejaUpdateRequest { Nome = "Igreja Central", Cidade = "Recife", Estado = "PE" });
        await Api.UploadLogoIgreja(u.IgrejaId, logo);

        var igreja = (await Api.ObterIgreja(u.IgrejaId))!.Dados!;
        Assert.Equal(("Igreja Central", "Recife", "PE"), (igreja.Nome, igreja.Cidade, igreja.Estado));
        // The logo URL is absolute, rooted at the API address, not a relative path.
        Assert.StartsWith(Ambiente.Endereco, igreja.LogoUrl);
        // A plain client with no session fetches the URL, so the file must be reachable at that
        // address directly.
        using var http = new HttpClient();
        Assert.Equal(bytes, await http.GetByteArrayAsync(igreja.LogoUrl));

        await Api.RemoverLogoIgreja(u.IgrejaId);
        // After removal the church reports no logo URL at all, rather than a dangling one.
        Assert.Null((await Api.ObterIgreja(u.IgrejaId))!.Dados!.LogoUrl);
    }
}
