/*
 * Checks that SessionService writes a login to a session file under LocalApplicationData and that
 * a fresh instance, built through its non-public constructor, restores it from there. The first
 * test saves, rereads and clears a session. The second writes a legacy session.json in the working
 * directory and expects the next instance to move it into the new file.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Newtonsoft.Json;
using Xunit;

namespace EBD_Ixvito.Tests;

public class SessionServiceTests
{
    // The program has one instance, restored at start; a new one is what the next start sees.
    private static SessionService NovaInstancia() => (SessionService)Activator.CreateInstance(typeof(SessionService), true)!;

    private static string ArquivoSessao =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EBD Ixvito", "session.dat");

    [Fact]
    public void Sessao_salva_e_lida_de_volta_por_uma_nova_instancia_e_Limpar_apaga()
    {
        var atual = NovaInstancia();
        atual.Salvar("token-1", new UsuarioDto { Id = "u1", Nome = "Maria", Perfil = "ADMIN" });

        // Confirms that the session file resolves inside the test folder before anything is read
        // back.
        Assert.StartsWith(Ambiente.Pasta, ArquivoSessao);
        var relida = NovaInstancia();
        Assert.True(relida.IsLogado);
        Assert.Equal("token-1", relida.Token);
        Assert.Equal("Maria", relida.Usuario.Nome);

        relida.Limpar();
        Assert.False(NovaInstancia().IsLogado);
    }

    [Fact]
    public void Sessao_legada_em_session_json_migra_para_o_arquivo_novo()
    {
        // Clearing first removes any saved session, so the values read next can only come from the
        // legacy file.
        NovaInstancia().Limpar();
        File.WriteAllText("session.json", JsonConvert.SerializeObject(new { Token = "legado", Usuario = new UsuarioDto { Id = "u2", Nome = "João" } }));

        var migrada = NovaInstancia();

        Assert.Equal("legado", migrada.Token);
        Assert.Equal("João", migrada.Usuario.Nome);
        // Migration removes the legacy file and writes the new one, and a further fresh instance
        // then reads the token from the new file alone.
        Assert.False(File.Exists("session.json"));
        Assert.True(File.Exists(ArquivoSessao));
        Assert.Equal("legado", NovaInstancia().Token);
    }
}
