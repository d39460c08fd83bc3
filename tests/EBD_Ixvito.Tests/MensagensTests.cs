using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Xunit;

namespace EBD_Ixvito.Tests;

public class MensagensTests
{
    private static ApiService Api => ApiService.Instance;

    [Fact]
    public async Task Mensagem_a_um_usuario_chega_nao_lida_e_lida_e_excluida()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);
        var (liaId, emailLia) = await Ambiente.CriarUsuario("Lia");
        // Rui receives only the broadcast; Lia receives the direct message and the broadcast.
        var (_, emailRui) = await Ambiente.CriarUsuario("Rui");
        await Api.EnviarMensagem(new MensagemCreateRequest { Titulo = "Reunião", Corpo = "Sábado às 9h", Destinatarios = [liaId] });
        await Api.EnviarMensagem(new MensagemCreateRequest { Titulo = "Aviso geral", Corpo = "Para todos", Todos = true });

        // Users created by CriarUsuario log in with "senha-u".
        await Ambiente.Entrar(emailRui, "senha-u");
        Assert.Equal("Aviso geral", (await Api.ListarMensagens())!.Dados.Single().Titulo);

        await Ambiente.Entrar(emailLia, "senha-u");
        var resumo = (await Api.GetMensagensResumo())!.Dados!;
        // Both messages are unread, and Ultima is the last one sent, the broadcast.
        Assert.Equal((2, "Aviso geral"), (resumo.NaoLidas, resumo.Ultima!.Titulo));
        // The search "sábado" matches only the body of the direct message.
        var recebida = (await Api.ListarMensagens("recebidas", "sábado"))!.Dados.Single();
        Assert.False(recebida.Lida);
        Assert.Equal("Admin de Teste", recebida.RemetenteNome);
        Assert.Contains(" às ", recebida.DataCompleta);
        await Api.MarcarMensagemLida(recebida.Id);
        Assert.Equal(1, (await Api.GetMensagensResumo())!.Dados!.NaoLidas);
        // A recipient may read a message but not delete it: 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => Api.ExcluirMensagem(recebida.Id))).StatusCode);

        await Ambiente.Entrar(email, senha);
        var enviada = (await Api.ListarMensagens("enviadas", "reunião"))!.Dados.Single();
        // The sender's view counts Lia's read: one recipient, one read.
        Assert.Equal((1, 1), (enviada.TotalDestinatarios, enviada.TotalLidas));
        await Api.ExcluirMensagem(enviada.Id);
        // Deleting the direct message leaves only the broadcast among the sent messages.
        Assert.Equal(["Aviso geral"], (await Api.ListarMensagens("enviadas"))!.Dados.Select(m => m.Titulo));
    }

    [Fact]
    public async Task Contador_do_shell_traz_as_nao_lidas_do_servidor_e_a_rele_ao_ler_uma_mensagem()
    {
        var (email, senha) = Ambiente.NovaIgreja();
        await Ambiente.Entrar(email, senha);
        var (_, emailLia) = await Ambiente.CriarUsuario("Lia");
        await Api.EnviarMensagem(new MensagemCreateRequest { Titulo = "Um", Corpo = "1", Todos = true });
        await Api.EnviarMensagem(new MensagemCreateRequest { Titulo = "Dois", Corpo = "2", Todos = true });
        await Ambiente.Entrar(emailLia, "senha-u");

        var contagens = new List<int>();
        // Every value raised by ContadorAtualizado is recorded in order.
        Action<int> ouvir = contagens.Add;
        NotificacaoService.Instance.ContadorAtualizado += ouvir;
        try
        {
            await NotificacaoService.Instance.AtualizarAsync();
            await Api.MarcarMensagemLida((await Api.ListarMensagens())!.Dados.First().Id);
            await NotificacaoService.Instance.ResetarContador();
        }
        finally { NotificacaoService.Instance.ContadorAtualizado -= ouvir; }
        // AtualizarAsync raises 2. After one message is read, ResetarContador reloads from the
        // server and raises 1. Any extra raise would change the list.
        Assert.Equal([2, 1], contagens);
    }
}
