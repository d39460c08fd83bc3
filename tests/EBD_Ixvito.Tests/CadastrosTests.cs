/*
 * Drives age bands, classes and students through ApiService against the in-process server, as the
 * pages would. Each test first makes its own church with Ambiente.NovaIgreja and logs in as its
 * admin, so listings hold only that test's data. This is why calls such as Itens.Single() can
 * assume exactly one class or student. Within a test the order matters: each listing reads what
 * the calls before it changed, and the history assertions expect one entry per create, edit,
 * delete or reactivation call, in that order.
 */
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

public class CadastrosTests
{
    private static ApiService Api => ApiService.Instance;

    /// <summary>
    /// The listing includes hidden bands; after hiding, Adultos is still found with Oculta set.
    /// </summary>
    private static async Task<List<FaixaEtariaDto>> Faixas() => (await Api.ListarFaixasEtarias())!.Itens;

    [Fact]
    public async Task Faixas_da_igreja_sao_criadas_editadas_ocultadas_e_excluidas_e_as_universais_so_se_ocultam()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);
        // Adultos exists before this church creates any band and is flagged Universal, so
        // universal bands come with every church.
        var adultos = (await Faixas()).Single(f => f.Nome == "Adultos");
        Assert.True(adultos.Universal);

        var criada = (await Api.CriarFaixaEtaria(new FaixaEtariaRequest { Nome = "Casais", IdadeMin = 25 }))!.Item!;
        Assert.False(criada.Universal);
        // A band created by the church is placed after the existing ones in display order.
        Assert.True(criada.OrdemExibicao > adultos.OrdemExibicao);
        // Updates name and ages only; the assertion below shows OrdemExibicao keeps the value
        // given at creation.
        await Api.AtualizarFaixaEtaria(criada.Id, new FaixaEtariaRequest { Nome = "Casais jovens", IdadeMin = 20, IdadeMax = 35 });
        await Api.AlternarVisibilidadeFaixa(adultos.Id, new VisibilidadeRequest { Ocultar = true });

        var lista = await Faixas();
        var editada = lista.Single(f => f.Id == criada.Id);
        Assert.Equal(("Casais jovens", 20, 35, criada.OrdemExibicao), (editada.Nome, editada.IdadeMin, editada.IdadeMax, editada.OrdemExibicao));
        Assert.True(lista.Single(f => f.Id == adultos.Id).Oculta);

        // Hiding is allowed for a universal band, but deleting it gives 403, and
        // ApiException.Message carries the server's text.
        var ex = await Assert.ThrowsAsync<ApiException>(() => Api.ExcluirFaixaEtaria(adultos.Id));
        Assert.Equal(403, ex.StatusCode);
        Assert.Equal("Faixas universais não podem ser excluídas. Use ocultar.", ex.Message);
        await Api.ExcluirFaixaEtaria(criada.Id);
        lista = await Faixas();
        Assert.DoesNotContain(lista, f => f.Id == criada.Id);
        // The refused delete left Adultos in place, while the church's own band is gone.
        Assert.Contains(lista, f => f.Id == adultos.Id);
    }

    [Fact]
    public async Task Classe_criada_traz_faixa_e_professor_editada_perde_o_professor_e_desativada_sai_da_lista()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);
        var jovens = (await Faixas()).Single(f => f.Nome == "Jovens");
        var (professor, _) = await Ambiente.CriarUsuario("Paulo");

        // The listing derives the first teacher's id and name from the user created above, and the
        // band's name from FaixaEtariaId.
        var id = (await Api.CriarClasse(new ClasseCreateRequest { Nome = "Jovens A", FaixaEtariaId = jovens.Id, ProfessorId = professor }))!.Id!;
        var classe = (await Api.ListarClasses())!.Itens.Single();
        Assert.Equal((id, "Jovens", professor, "Paulo"), (classe.Id, classe.FaixaEtariaNome, classe.PrimeiroProfessorId, classe.PrimeiroProfessorNome));

        // This request leaves ProfessorId out, and afterwards the class has no first teacher.
        await Api.AtualizarClasse(id, new ClasseCreateRequest { Nome = "Jovens B", FaixaEtariaId = jovens.Id, Descricao = "Sala 2" });
        classe = (await Api.ListarClasses())!.Itens.Single();
        Assert.Equal(("Jovens B", "Sala 2"), (classe.Nome, classe.Descricao));
        Assert.Null(classe.PrimeiroProfessorNome);

        await Api.ExcluirClasse(id);
        // After ExcluirClasse the class no longer appears in ListarClasses.
        Assert.Empty((await Api.ListarClasses())!.Itens);
        // History for classes is filtered by the entity name "turmas"; with "desc" the newest
        // entry comes first.
        Assert.Equal(["EXCLUIR", "EDITAR", "CRIAR"], (await Api.ListarHistorico(entidade: "turmas", ordem: "desc"))!.Dados!.Historico.Select(h => h.Acao));
    }

    [Fact]
    public async Task Aluno_criado_editado_desativado_sai_dos_ativos_e_reativado_volta()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);
        var faixa = (await Faixas()).First().Id;
        var classeA = (await Api.CriarClasse(new ClasseCreateRequest { Nome = "A", FaixaEtariaId = faixa }))!.Id!;
        var classeB = (await Api.CriarClasse(new ClasseCreateRequest { Nome = "B", FaixaEtariaId = faixa }))!.Id!;
        var ana = (await Api.CriarAluno(new AlunoCreateRequest { Nome = "Ana", Sexo = "F", ClasseId = classeA, DataNascimento = "2010-05-04" }))!.Id!;
        var bruno = (await Api.CriarAluno(new AlunoCreateRequest { Nome = "Bruno", ClasseId = classeB }))!.Id!;

        await Api.AtualizarAluno(ana, new AlunoCreateRequest { Nome = "Ana Maria", Sexo = "F", ClasseId = classeA, Telefone = "11 9999-0000" });
        // Passing classeA filters the listing to that class, so only Ana comes back.
        var daClasseA = (await Api.ListarAlunos(classeA))!.Itens.Single();
        Assert.Equal((ana, "Ana Maria", "A", "11 9999-0000"), (daClasseA.Id, daClasseA.Nome, daClasseA.ClasseNome, daClasseA.Telefone));

        await Api.ExcluirAluno(ana);
        // With no status the listing gives the same result as "ativos": the deleted student drops
        // out of both.
        Assert.Equal([bruno], (await Api.ListarAlunos(status: "ativos"))!.Itens.Select(a => a.Id));
        Assert.Equal([bruno], (await Api.ListarAlunos())!.Itens.Select(a => a.Id));
        var inativo = (await Api.ListarAlunos(status: "inativos"))!.Itens.Single();
        Assert.Equal(ana, inativo.Id);
        Assert.False(inativo.Ativo);
        Assert.Equal(2, (await Api.ListarAlunos(status: "todos"))!.Itens.Count);

        await Api.ReativarAluno(ana);
        Assert.Equal(["Ana Maria", "Bruno"], (await Api.ListarAlunos(status: "ativos"))!.Itens.Select(a => a.Nome));
        // In ascending order: two creations, the edit, the deletion as EXCLUIR, and the
        // reactivation, recorded as EDITAR.
        Assert.Equal(["CRIAR", "CRIAR", "EDITAR", "EXCLUIR", "EDITAR"], (await Api.ListarHistorico(entidade: "alunos", ordem: "asc"))!.Dados!.Historico.Select(h => h.Acao));
    }

    /// <summary>The dashboard's birthday tile takes the students with AniversarioHoje or
    /// AniversarioNaSemana: today and the next seven days, never next year's.</summary>
    [Fact]
    public async Task Aniversariantes_da_semana_sao_os_de_hoje_ate_sete_dias_a_frente()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);
        var classe = (await Api.CriarClasse(new ClasseCreateRequest { Nome = "A", FaixaEtariaId = (await Faixas()).First().Id }))!.Id!;
        var hoje = DateTime.Today;
        // Each student is born twelve years before a day offset from today by -1, 0, 3, 7 or 8
        // days, and is named by the offset so the dictionary below keys on it.
        foreach (var dias in new[] { -1, 0, 3, 7, 8 })
            await Api.CriarAluno(new AlunoCreateRequest { Nome = $"{dias}", ClasseId = classe, DataNascimento = hoje.AddDays(dias).AddYears(-12).ToString("yyyy-MM-dd") });

        var alunos = (await Api.ListarAlunos())!.Itens.ToDictionary(a => a.Nome);
        Assert.Equal([false, true, false, false, false], new[] { "-1", "0", "3", "7", "8" }.Select(n => alunos[n].AniversarioHoje));
        Assert.False(alunos["-1"].AniversarioNaSemana);
        Assert.False(alunos["8"].AniversarioNaSemana);
        // Offsets 3 and 7 count as this week only if that day is still in the current year. For
        // example, on 28 December, +7 is 4 January, so AniversarioNaSemana is expected false.
        foreach (var dias in new[] { 3, 7 })
            Assert.Equal(hoje.AddDays(dias).Year == hoje.Year, alunos[$"{dias}"].AniversarioNaSemana);
    }

    [Fact]
    public async Task Foto_do_aluno_enviada_e_servida_e_removida()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);
        var classe = (await Api.CriarClasse(new ClasseCreateRequest { Nome = "A", FaixaEtariaId = (await Faixas()).First().Id }))!.Id!;
        var aluno = (await Api.CriarAluno(new AlunoCreateRequest { Nome = "Ana", ClasseId = classe }))!.Id!;
        var arquivo = Path.Combine(Ambiente.Pasta, "ebd_foto_aluno.jpg");
        var bytes = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 9, 8, 7 };
        File.WriteAllBytes(arquivo, bytes);
        using var http = new HttpClient();

        var r = await Api.UploadFotoAluno(aluno, arquivo);
        // The URL starts at the address the client called, and a plain HttpClient without a token
        // fetches the same bytes from it.
        Assert.StartsWith(Ambiente.Endereco, r!.Url);
        Assert.Equal(bytes, await http.GetByteArrayAsync(r.Url));
        Assert.Equal(r.Url, (await Api.ListarAlunos())!.Itens.Single().FotoPerfilUrl);

        await Api.RemoverFotoAluno(aluno);
        // After removal the student's FotoPerfilUrl comes back null.
        Assert.Null((await Api.ListarAlunos())!.Itens.Single().FotoPerfilUrl);
    }
}
