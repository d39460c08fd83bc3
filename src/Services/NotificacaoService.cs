using System;
using System.Threading.Tasks;

namespace EBD_Ixvito.Services;

/// <summary>
/// Contador de mensagens não lidas do usuário logado, lido de <c>mensagens/nao-lidas</c>.
/// O shell pede a contagem ao abrir e a cada atualização automática e mostra o selo; a página de
/// Mensagens relê a contagem ao abrir e ao ler uma mensagem.
/// </summary>
public sealed class NotificacaoService
{
    public static NotificacaoService Instance { get; } = new();

    /// <summary>Levantado com o número de não lidas sempre que ele é lido.</summary>
    public event Action<int>? ContadorAtualizado;

    private NotificacaoService() { }

    /// <summary>Pede ao servidor a contagem atual. Erros de rede chegam a quem chamou.</summary>
    public async Task AtualizarAsync()
    {
        var resumo = await ApiService.Instance.GetMensagensResumo();
        ContadorAtualizado?.Invoke(resumo?.Dados?.NaoLidas ?? 0);
    }

    public Task ResetarContador() => AtualizarAsync();
}
