/*
 * Tests that saved logins persist between program runs. Each check builds a new service instance
 * through its non-public constructor, which rereads the stored state. The saved accounts are
 * cleared first, because the storage is shared between runs and between these tests.
 */
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

public class LoginPrefsServiceTests
{
    // A new instance reads what the next start of the program reads.
    private static LoginPrefsService NovaInstancia() => (LoginPrefsService)Activator.CreateInstance(typeof(LoginPrefsService), true)!;

    /// <summary>
    /// Iterates over a copy, because RemoverConta changes Contas while the loop walks it.
    /// </summary>
    private static void Esvaziar(LoginPrefsService prefs)
    {
        foreach (var c in prefs.Contas.ToList()) prefs.RemoverConta(c.Email);
    }

    [Fact]
    public void Contas_salvas_sao_listadas_lembradas_na_proxima_instancia_e_esquecidas()
    {
        var prefs = NovaInstancia();
        Esvaziar(prefs);
        // Saving must be switched on before SalvarConta stores anything; the second test shows the
        // off case.
        prefs.SetEnabled(true);

        prefs.SalvarConta("ana@igreja.local", "senha-1", "Ana", null);
        prefs.SalvarConta("bia@igreja.local", "senha-2", "Bia", "http://127.0.0.1/foto.jpg");
        // The same address in other letter case replaces Ana's entry instead of adding a third. It
        // keeps her place ahead of bia, but takes the new spelling and password.
        prefs.SalvarConta("ANA@igreja.local", "senha-3", "Ana", null);

        var relida = NovaInstancia();
        Assert.True(relida.Enabled);
        Assert.Equal(new[] { "ANA@igreja.local", "bia@igreja.local" }, relida.Contas.Select(c => c.Email));
        Assert.Equal("senha-3", relida.Contas[0].Senha);

        relida.RemoverConta("bia@igreja.local");
        // The removal is persisted: yet another fresh instance no longer sees bia.
        Assert.Equal(new[] { "ANA@igreja.local" }, NovaInstancia().Contas.Select(c => c.Email));
    }

    [Fact]
    public void Com_salvar_login_desligado_nenhuma_conta_e_guardada_nem_listada()
    {
        var prefs = NovaInstancia();
        Esvaziar(prefs);
        // With saving off, SalvarConta stores nothing. The empty list is checked on this instance
        // and on a fresh one.
        prefs.SetEnabled(false);

        prefs.SalvarConta("caio@igreja.local", "senha", "Caio", null);

        Assert.Empty(prefs.Contas);
        var relida = NovaInstancia();
        Assert.False(relida.Enabled);
        Assert.Empty(relida.Contas);
    }
}
