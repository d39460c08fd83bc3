using EBD_Ixvito.Models;

namespace EBD_Ixvito.Views.Dialogs;

/// <summary>
/// Linha do histórico de acesso: o registro do servidor com ação e módulo nos nomes dos filtros
/// do diálogo ("LOGIN" → "Login", "usuarios" → "Usuários").
/// </summary>
public class HistoricoEventoVM
{
    public HistoricoEventoVM(HistoricoDto source) => Source = source;

    public HistoricoDto Source { get; }

    public string AcaoLabel => Source.Acao switch
    {
        "LOGIN" => "Login",
        "LOGOUT" => "Logout",
        "CRIAR" => "Criação",
        "EDITAR" => "Edição",
        "EXCLUIR" => "Exclusão",
        _ => Source.Acao
    };

    public string EntidadeLabel => Source.Entidade switch
    {
        "usuarios" => "Usuários",
        "alunos" => "Alunos",
        "turmas" => "Turmas",
        "chamadas" => "Chamadas",
        _ => Source.Entidade
    };

    public string DataLabel => Source.CriadoEmFormatado;
    public string? Dispositivo => Source.Dispositivo;
    public string? Ip => Source.Ip;
    public string? Descricao => Source.Descricao;
}
