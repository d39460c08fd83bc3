/*
 * Exercises user administration through ApiService. Each test signs in as a new church's admin and
 * creates a user with Ambiente.CriarUsuario. It then edits the user's profile, links classes or
 * uploads a photo, and reads the result back from the user list. Listado filters that list by
 * status and returns null when the id is absent, which is how deactivation is observed.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

public class UsuariosTests
{
    private static ApiService Api => ApiService.Instance;

    private static async Task<UsuarioDto?> Listado(string id, string status = "todos") =>
        (await Api.ListarUsuarios(status))!.Itens.SingleOrDefault(u => u.Id == id);

    [Fact]
    public async Task Usuario_criado_editado_desativado_e_reativado()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);
        var (id, emailU) = await Ambiente.CriarUsuario("Paulo");

        await Api.AtualizarUsuario(id, new UsuarioUpdateRequest { Nome = "Paulo Silva", Email = emailU, Perfil = "SECRETARIO" });
        var editado = await Listado(id, "ativos");
        Assert.Equal(("Paulo Silva", "SECRETARIO"), (editado!.Nome, editado.Perfil));
        // Logging in with the user's password must still work after the edit; a refusal would
        // throw and fail the test.
        await Api.Login(new LoginRequest { Email = emailU, Senha = "senha-u" });

        // Deletion only deactivates the user. The user leaves the active list, stays in the full
        // list with Ativo false, and can no longer log in.
        await Api.ExcluirUsuario(id);
        Assert.Null(await Listado(id, "ativos"));
        Assert.False((await Listado(id))!.Ativo);
        await Assert.ThrowsAsync<ApiException>(() => Api.Login(new LoginRequest { Email = emailU, Senha = "senha-u" }));

        // Reactivation puts the user back in the active list.
        await Api.ReativarUsuario(id);
        Assert.True((await Listado(id, "ativos"))!.Ativo);
    }

    [Fact]
    public async Task Professor_ligado_a_uma_classe_mostra_a_classe_ate_ser_desligado()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);
        var classeId = (await Api.CriarClasse(new ClasseCreateRequest { Nome = "Jovens" }))!.Id!;
        var (id, emailU) = await Ambiente.CriarUsuario("Marcos");

        // Linking a class makes the listing report it as ClasseId and ClasseNome, and sending an
        // empty id list later unlinks it.
        await Api.AtualizarClassesDoUsuario(id, new UsuarioClassesUpdateRequest { ClassesIds = [classeId] });
        await Api.AtualizarUsuario(id, new UsuarioUpdateRequest { Nome = "Marcos", Email = emailU, Perfil = "PROFESSOR" });

        var professor = await Listado(id);
        Assert.Equal((classeId, "Jovens"), (professor!.ClasseId, professor.ClasseNome));
        Assert.Equal("Jovens", (await Api.ListarClassesDoUsuario(id))!.Itens.Single().Nome);

        await Api.AtualizarClassesDoUsuario(id, new UsuarioClassesUpdateRequest { ClassesIds = [] });
        Assert.Null((await Listado(id))!.ClasseNome);
        Assert.Empty((await Api.ListarClassesDoUsuario(id))!.Itens);
    }

    [Fact]
    public async Task Foto_de_outro_usuario_e_servida_em_url_absoluta_e_removida()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);
        var (id, _) = await Ambiente.CriarUsuario("Rita");
        var foto = Path.Combine(Ambiente.Pasta, "rita.jpg");
        // A few bytes saved under a .jpg name are enough for the upload.
        File.WriteAllBytes(foto, [0xFF, 0xD8, 0xFF, 9]);

        var r = await Api.UploadFotoUsuario(id, foto);

        // The returned URL is absolute, on the test server's address, and matches FotoPerfilUrl;
        // removing the photo sets it to null.
        Assert.StartsWith(Ambiente.Endereco, r!.Url);
        Assert.Equal(r.Url, (await Listado(id))!.FotoPerfilUrl);
        await Api.RemoverFotoUsuario(id);
        Assert.Null((await Listado(id))!.FotoPerfilUrl);
    }
}
