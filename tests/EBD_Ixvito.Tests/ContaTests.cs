/*
 * Covers the seeded admin's login, a failed login, a token the server rejects, a password change
 * and the user's own photo. All tests share the SessionService and ApiService singletons and run
 * one at a time, so each test sets up its own session before relying on it.
 */
using ApiServer;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

public class ContaTests
{
    private static ApiService Api => ApiService.Instance;

    [Fact]
    public async Task Login_do_admin_semeado_guarda_a_sessao_e_minha_conta_responde_o_mesmo_usuario()
    {
        // The seeded admin belongs to the church "Igreja Exemplo" and starts without a
        // subscription or grace period.
        var usuario = await Ambiente.Entrar(Loja.EmailAdmin, Loja.SenhaAdmin);

        Assert.True(SessionService.Instance.IsLogado);
        Assert.Equal(usuario.Id, SessionService.Instance.Usuario.Id);
        Assert.Equal("ADMIN", usuario.Perfil);
        Assert.False(usuario.AssinaturaAtiva);
        Assert.False(usuario.GracaAtiva);

        var conta = await Api.GetMinhaConta();
        Assert.Equal(usuario.Id, conta!.Item!.Id);
        Assert.Equal(Loja.EmailAdmin, conta.Item.Email);
        Assert.Equal("Igreja Exemplo", conta.Item.IgrejaNome);
    }

    [Fact]
    public async Task Senha_errada_traz_a_mensagem_do_servidor_e_nao_mexe_na_sessao()
    {
        var usuario = await Ambiente.Entrar(Loja.EmailAdmin, Loja.SenhaAdmin);
        var token = SessionService.Instance.Token;

        var ex = await Assert.ThrowsAsync<ApiException>(() =>
            Api.Login(new LoginRequest { Email = Loja.EmailAdmin, Senha = "errada" }));

        Assert.Equal(401, ex.StatusCode);
        Assert.Equal("E-mail ou senha inválidos.", ex.Message);
        // A failed login leaves the stored token and user untouched.
        Assert.Equal(token, SessionService.Instance.Token);
        Assert.Equal(usuario.Id, SessionService.Instance.Usuario.Id);
    }

    [Fact]
    public async Task Token_desconhecido_responde_401_limpa_a_sessao_e_avisa_Unauthorized()
    {
        // Stores a session whose token the server never issued.
        SessionService.Instance.Salvar("token-que-o-servidor-nao-conhece", new UsuarioDto { Id = "x" });
        var avisado = false;
        void Avisar() => avisado = true;
        // The handler is detached in finally so that later 401s in other tests do not run it.
        Api.Unauthorized += Avisar;
        try
        {
            var ex = await Assert.ThrowsAsync<ApiException>(() => Api.GetMinhaConta());
            Assert.Equal(401, ex.StatusCode);
        }
        finally { Api.Unauthorized -= Avisar; }

        Assert.True(avisado);
        // After the 401 the session is cleared: not logged in and with no user.
        Assert.False(SessionService.Instance.IsLogado);
        Assert.Null(SessionService.Instance.Usuario);
    }

    [Fact]
    public async Task AlterarSenha_faz_o_proximo_login_pedir_a_nova()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);

        var errada = await Assert.ThrowsAsync<ApiException>(() =>
            Api.AlterarSenha(new AlterarSenhaRequest { SenhaAtual = "outra", NovaSenha = "nova-senha" }));
        // A wrong current password gives 400, not 401, so the session stays.
        Assert.Equal(400, errada.StatusCode);

        await Api.AlterarSenha(new AlterarSenhaRequest { SenhaAtual = senha, NovaSenha = "nova-senha" });

        // The old password no longer logs in; only the new one does.
        await Assert.ThrowsAsync<ApiException>(() => Api.Login(new LoginRequest { Email = email, Senha = senha }));
        var r = await Api.Login(new LoginRequest { Email = email, Senha = "nova-senha" });
        Assert.False(string.IsNullOrEmpty(r!.Token));
    }

    [Fact]
    public async Task UploadMinhaFoto_devolve_uma_url_que_serve_os_mesmos_bytes_e_remover_a_tira()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);
        var arquivo = Path.Combine(Ambiente.Pasta, "ebd_foto_teste.jpg");
        var bytes = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 5 };
        File.WriteAllBytes(arquivo, bytes);

        var r = await Api.UploadMinhaFoto(arquivo);

        Assert.StartsWith(Ambiente.Endereco, r!.Url);
        using var http = new HttpClient();
        var servida = await http.GetAsync(r.Url);
        // The stored file is served as image/jpeg with the exact uploaded bytes.
        Assert.Equal("image/jpeg", servida.Content.Headers.ContentType!.MediaType);
        Assert.Equal(bytes, await servida.Content.ReadAsByteArrayAsync());
        Assert.Equal(r.Url, (await Api.GetMinhaConta())!.Item!.FotoPerfilUrl);

        await Api.RemoverMinhaFoto();
        Assert.Null((await Api.GetMinhaConta())!.Item!.FotoPerfilUrl);
    }
}
