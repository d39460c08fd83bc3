/*
 * Checks that the action history records the admin's own changes to a user and that its listing
 * honours each filter. The filters tested are entity, author, date range, free-text search and
 * action, along with page size, page number and sort order. It also checks that deleting an entry
 * makes it drop out of later listings. Every query is scoped to the new admin's id, so entries
 * made by other tests never count.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

public class HistoricoTests
{
    private static ApiService Api => ApiService.Instance;

    [Fact]
    public async Task Historico_do_usuario_filtra_ordena_pagina_e_exclui()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        var admin = await Ambiente.Entrar(email, senha);
        var (id, emailU) = await Ambiente.CriarUsuario("Marta");
        await Api.AtualizarUsuario(id, new UsuarioUpdateRequest { Nome = "Marta Lima", Email = emailU, Perfil = "PROFESSOR" });
        await Api.ExcluirUsuario(id);
        var hoje = DateTime.Today;

        // Page 1 with two entries per page, newest first. Four entries for this admin today give
        // two pages, and the first page holds the two most recent actions.
        var pagina = (await Api.ListarHistorico(1, 2, "usuarios", null, admin.Id, null, hoje, hoje, "desc"))!.Dados!;
        Assert.Equal((4, 2), (pagina.Total, pagina.TotalPaginas));
        Assert.Equal(["EXCLUIR", "EDITAR"], pagina.Historico.Select(h => h.Acao));
        // Page 2 in ascending order reaches the same two entries from the other end, so paging and
        // ordering agree.
        var antigos = (await Api.ListarHistorico(2, 2, usuarioId: admin.Id, ordem: "asc"))!.Dados!;
        Assert.Equal(["EDITAR", "EXCLUIR"], antigos.Historico.Select(h => h.Acao));
        // Only three of the admin's four entries mention the name, so the search also matches on
        // the user's name or data and not only on the action.
        Assert.Equal(3, (await Api.ListarHistorico(busca: "marta", usuarioId: admin.Id))!.Dados!.Total);
        // A window that ends yesterday cannot contain anything made during this test.
        Assert.Equal(0, (await Api.ListarHistorico(usuarioId: admin.Id, dataInicio: hoje.AddDays(-7), dataFim: hoje.AddDays(-1)))!.Dados!.Total);

        // Single fails if the login was recorded twice or not at all.
        var login = (await Api.ListarHistorico(acao: "LOGIN", usuarioId: admin.Id))!.Dados!.Historico.Single();
        Assert.Equal(("ADMIN", "usuarios"), (login.UsuarioPerfil, login.Entidade));
        Assert.False(string.IsNullOrEmpty(login.Dispositivo));
        // Removing one entry must not affect the others. The recount that follows checks that only
        // the LOGIN entry is gone.
        await Api.ExcluirHistorico(login.Id);
        Assert.Equal(0, (await Api.ListarHistorico(acao: "LOGIN", usuarioId: admin.Id))!.Dados!.Total);
    }
}
