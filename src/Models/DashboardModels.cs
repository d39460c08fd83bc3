/*
 * JSON shapes for per-class attendance over a quarter: each class carries its students, and each
 * student carries lesson, presence and absence counts plus a percentage.
 */
namespace EBD_Ixvito.Models;

public class FrequenciaTrimestreDto
{
    [Newtonsoft.Json.JsonProperty("classe_id")]
    public string ClasseId { get; set; } = "";

    [Newtonsoft.Json.JsonProperty("classe_nome")]
    public string ClasseNome { get; set; } = "";

    [Newtonsoft.Json.JsonProperty("alunos")]
    public List<AlunoFrequenciaDto> Alunos { get; set; } = new();
}

public class AlunoFrequenciaDto
{
    [Newtonsoft.Json.JsonProperty("aluno_id")]
    public string AlunoId { get; set; } = "";

    [Newtonsoft.Json.JsonProperty("aluno_nome")]
    public string AlunoNome { get; set; } = "";

    [Newtonsoft.Json.JsonProperty("total_licoes")]
    public int TotalLicoes { get; set; }

    [Newtonsoft.Json.JsonProperty("presencas")]
    public int Presencas { get; set; }

    [Newtonsoft.Json.JsonProperty("faltas")]
    public int Faltas { get; set; }

    /// <summary>
    /// Taken from the server as is. No code here checks it against Presencas / TotalLicoes or keeps
    /// Presencas + Faltas equal to TotalLicoes.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("percentual")]
    public double Percentual { get; set; }
}
