using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace EBD_Ixvito.Models
{
    // ==================== AUTH ====================

    public class LoginResponse
    {
        [JsonProperty("token")]
        public string? Token { get; set; }

        [JsonProperty("usuario")]
        public UsuarioDto? Usuario { get; set; }
    }

    public class ApiResponse
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("mensagem")]
        public string? Mensagem { get; set; }

        [JsonProperty("erro")]
        public string? Erro { get; set; }

        /// <summary>
        /// Success is inferred only from the absence of "erro"; a response with neither "id" nor
        /// "mensagem" still counts as successful, and an empty string error also counts as success.
        /// </summary>
        public bool Sucesso => string.IsNullOrEmpty(Erro);
    }

    /// <summary>
    /// Generic envelope for single-item endpoints; the payload sits under "dados" and may be null.
    /// </summary>
    public class ItemResponse<T>
    {
        [JsonProperty("status")]
        public string? Status { get; set; }

        [JsonProperty("dados")]
        public T? Item { get; set; }

        [JsonProperty("erro")]
        public string? Erro { get; set; }
    }

    public class ListaResponse<T>
    {
        [JsonProperty("status")]
        public string? Status { get; set; }

        /// <summary>
        /// Initialised empty so callers can enumerate without a null check when "dados" is absent;
        /// an explicit JSON null may still replace it.
        /// </summary>
        [JsonProperty("dados")]
        public List<T> Itens { get; set; } = new();

        [JsonProperty("erro")]
        public string? Erro { get; set; }
    }

    // ==================== USUARIO ====================

    public class UsuarioDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("email")]
        public string Email { get; set; } = "";

        [JsonProperty("perfil")]
        public string Perfil { get; set; } = "";

        [JsonProperty("igreja_id")]
        public string IgrejaId { get; set; } = "";

        [JsonProperty("nome_igreja")]
        public string? IgrejaNome { get; set; }

        [JsonProperty("assinatura_ativa")]
        public bool AssinaturaAtiva { get; set; }

        [JsonProperty("graca_ativa")]
        public bool GracaAtiva { get; set; }

        [JsonProperty("graca_expira_em")]
        public string? GracaExpiraEm { get; set; }

        [JsonProperty("periodo_graca_ativo")]
        public bool PeriodoGracaAtivo { get; set; }

        [JsonProperty("horas_restantes_graca")]
        public int? HorasRestantesGraca { get; set; }

        [JsonProperty("classe_id")]
        public string? ClasseId { get; set; }

        [JsonProperty("classe_nome")]
        public string? ClasseNome { get; set; }

        [JsonProperty("foto_perfil")]
        public string? FotoPerfil { get; set; }

        [JsonProperty("foto_perfil_url")]
        public string? FotoPerfilUrl { get; set; }

        [JsonProperty("ultimo_acesso")]
        public string? UltimoAcesso { get; set; }

        [JsonProperty("criado_em")]
        public string? CriadoEm { get; set; }

        [JsonProperty("deletado_em")]
        public string? DeletadoEm { get; set; }

        /// <summary>
        /// Deletion is soft: a record counts as active exactly while "deletado_em" is null or
        /// empty.
        /// </summary>
        public bool Ativo => string.IsNullOrEmpty(DeletadoEm);
        /// <summary>
        /// Maps the known role codes to display labels; any other code, including an empty one, is
        /// shown unchanged.
        /// </summary>
        public string PerfilLabel => Perfil switch
        {
            "ADMIN" => "Administrador",
            "SECRETARIO" => "Secretário",
            "PROFESSOR" => "Professor",
            "TESOUREIRO" => "Tesoureiro",
            _ => Perfil
        };

        public override string ToString() => Nome;
    }

    public class CadastroIgrejaRequest
    {
        [JsonProperty("igreja_nome")]
        public string IgrejaNome { get; set; } = "";

        [JsonProperty("admin_nome")]
        public string AdminNome { get; set; } = "";

        [JsonProperty("admin_email")]
        public string AdminEmail { get; set; } = "";

        [JsonProperty("admin_senha")]
        public string AdminSenha { get; set; } = "";
    }

    public class ConfirmarCadastroRequest
    {
        [JsonProperty("email")]
        public string Email { get; set; } = "";

        [JsonProperty("codigo")]
        public string Codigo { get; set; } = "";
    }

    // ==================== IGREJA ====================

    public class IgrejaDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("nome_fantasia")]
        public string? NomeFantasia { get; set; }

        [JsonProperty("cnpj")]
        public string? Cnpj { get; set; }

        [JsonProperty("endereco")]
        public string? Endereco { get; set; }

        [JsonProperty("numero")]
        public string? Numero { get; set; }

        [JsonProperty("complemento")]
        public string? Complemento { get; set; }

        [JsonProperty("bairro")]
        public string? Bairro { get; set; }

        [JsonProperty("cidade")]
        public string? Cidade { get; set; }

        [JsonProperty("estado")]
        public string? Estado { get; set; }

        [JsonProperty("cep")]
        public string? Cep { get; set; }

        [JsonProperty("telefone")]
        public string? Telefone { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("informacoes")]
        public string? Informacoes { get; set; }

        [JsonProperty("logo_path")]
        public string? LogoPath { get; set; }

        [JsonProperty("logo_url")]
        public string? LogoUrl { get; set; }
    }

    public class IgrejaResponse : ApiResponse
    {
        [JsonProperty("dados")]
        public IgrejaDto? Dados { get; set; }
    }

    public class IgrejaUpdateRequest
    {
        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("nome_fantasia")]
        public string? NomeFantasia { get; set; }

        [JsonProperty("cnpj")]
        public string? Cnpj { get; set; }

        [JsonProperty("endereco")]
        public string? Endereco { get; set; }

        [JsonProperty("numero")]
        public string? Numero { get; set; }

        [JsonProperty("complemento")]
        public string? Complemento { get; set; }

        [JsonProperty("bairro")]
        public string? Bairro { get; set; }

        [JsonProperty("cidade")]
        public string? Cidade { get; set; }

        [JsonProperty("estado")]
        public string? Estado { get; set; }

        [JsonProperty("cep")]
        public string? Cep { get; set; }

        [JsonProperty("telefone")]
        public string? Telefone { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("informacoes")]
        public string? Informacoes { get; set; }
    }

    public class UsuarioCreateRequest
    {
        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("email")]
        public string Email { get; set; } = "";

        [JsonProperty("senha")]
        public string Senha { get; set; } = "";

        /// <summary>
        /// New users default to the teacher role when no profile is chosen.
        /// </summary>
        [JsonProperty("perfil")]
        public string Perfil { get; set; } = "PROFESSOR";

        [JsonProperty("classe_id")]
        public string? ClasseId { get; set; }
    }

    public class UsuarioUpdateRequest
    {
        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("email")]
        public string Email { get; set; } = "";

        [JsonProperty("perfil")]
        public string Perfil { get; set; } = "";

        /// <summary>
        /// Left null to keep the current password; Newtonsoft.Json still writes the key as null
        /// unless null handling is configured elsewhere.
        /// </summary>
        [JsonProperty("senha")]
        public string? Senha { get; set; }

        [JsonProperty("classe_id")]
        public string? ClasseId { get; set; }
    }

    // ==================== FAIXA ETÁRIA ====================

    public class FaixaEtariaDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("idade_min")]
        public int? IdadeMin { get; set; }

        [JsonProperty("idade_max")]
        public int? IdadeMax { get; set; }

        [JsonProperty("ordem_exibicao")]
        public int OrdemExibicao { get; set; }

        [JsonProperty("deletado_em")]
        public string? DeletadoEm { get; set; }

        // ── Campos de status ──────────────────────────────────────────────
        /// <summary>true = faixa da igreja (pode desocultar/excluir). false = faixa padrão do sistema (somente ocultar).</summary>
        [JsonProperty("universal")]
        public bool Universal { get; set; }

        /// <summary>true = faixa ocultada pela igreja (não aparece nos selects de classe).</summary>
        [JsonProperty("oculta")]
        public bool Oculta { get; set; }

        [JsonProperty("igreja_id")]
        public string? IgrejaId { get; set; }

        /// <summary>true = faixa não deletada.</summary>
        public bool Ativo => string.IsNullOrEmpty(DeletadoEm);

        public override string ToString() => Nome;
    }

    public class FaixaEtariaRequest
    {
        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("idade_min")]
        public int? IdadeMin { get; set; }

        [JsonProperty("idade_max")]
        public int? IdadeMax { get; set; }

        [JsonProperty("ordem_exibicao")]
        public int OrdemExibicao { get; set; }
    }

    public class VisibilidadeRequest
    {
        [JsonProperty("ocultar")]
        public bool Ocultar { get; set; }
    }

    // ==================== PROFESSOR RESUMO ====================

    public class ProfessorResumoDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";
    }

    // ==================== CLASSE ====================

    public class ClasseDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("faixa_etaria_nome")]
        public string? FaixaEtariaNome { get; set; }

        /// <summary>O backend pode retornar "faixa_etaria" como alias de "faixa_etaria_nome"</summary>
        [JsonProperty("faixa_etaria")]
        public string? FaixaEtariaApi
        {
            // Write-only so Newtonsoft.Json can fill FaixaEtariaNome from the "faixa_etaria" key
            // while never serializing it back; whichever of the two keys is read last wins.
            set => FaixaEtariaNome = value;
        }

        [JsonProperty("faixa_etaria_id")]
        public string FaixaEtariaId { get; set; } = "";

        [JsonProperty("descricao")]
        public string? Descricao { get; set; }

        [JsonProperty("professor_id")]
        public string? ProfessorId { get; set; }

        [JsonProperty("professor_nome")]
        public string? ProfessorNome { get; set; }

        [JsonProperty("professores")]
        public List<ProfessorResumoDto>? Professores { get; set; }

        [JsonProperty("total_alunos")]
        public int? TotalAlunos { get; set; }

        [JsonProperty("deletado_em")]
        public string? DeletadoEm { get; set; }

        /// <summary>
        /// Prefers the first entry of the Professores list; only when the list is null or empty, or
        /// its first entry is null, does it fall back to the single ProfessorId field.
        /// </summary>
        public string? PrimeiroProfessorId => Professores?.FirstOrDefault()?.Id ?? ProfessorId;
        /// <summary>
        /// With a non-empty list, all non-blank teacher names are joined with ", " and the single
        /// ProfessorNome is ignored; a null or empty list falls back to ProfessorNome.
        /// </summary>
        public string? PrimeiroProfessorNome => Professores?.Count > 0
            ? string.Join(", ", Professores.Select(p => p.Nome).Where(n => !string.IsNullOrWhiteSpace(n)))
            : ProfessorNome;

        public override string ToString() => Nome;
    }

    public class ClasseCreateRequest
    {
        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("faixa_etaria_id")]
        public string FaixaEtariaId { get; set; } = "";

        [JsonProperty("descricao")]
        public string? Descricao { get; set; }

        [JsonProperty("professor_id")]
        public string? ProfessorId { get; set; }
    }

    // ==================== ALUNO ====================

    public class AlunoDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        /// <summary>
        /// Defaults to "M" when the payload omits "sexo".
        /// </summary>
        [JsonProperty("sexo")]
        public string Sexo { get; set; } = "M";

        [JsonProperty("data_nascimento")]
        public string? DataNascimento { get; set; }

        [JsonProperty("telefone")]
        public string? Telefone { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("escolaridade")]
        public string? Escolaridade { get; set; }

        [JsonProperty("estado_civil")]
        public string? EstadoCivil { get; set; }

        [JsonProperty("endereco_cep")]
        public string? EnderecoCep { get; set; }

        [JsonProperty("endereco_logradouro")]
        public string? EnderecoLogradouro { get; set; }

        [JsonProperty("endereco_numero")]
        public string? EnderecoNumero { get; set; }

        [JsonProperty("endereco_bairro")]
        public string? EnderecoBairro { get; set; }

        [JsonProperty("endereco_cidade")]
        public string? EnderecoCidade { get; set; }

        [JsonProperty("endereco_estado")]
        public string? EnderecoEstado { get; set; }

        [JsonProperty("responsaveis")]
        public string? Responsaveis { get; set; }

        [JsonProperty("classe_id")]
        public string ClasseId { get; set; } = "";

        [JsonProperty("classe_nome")]
        public string? ClasseNome { get; set; }

        [JsonProperty("foto_perfil")]
        public string? FotoPerfil { get; set; }

        [JsonProperty("foto_perfil_url")]
        public string? FotoPerfilUrl { get; set; }

        [JsonProperty("criado_em")]
        public string? CriadoEm { get; set; }

        [JsonProperty("deletado_em")]
        public string? DeletadoEm { get; set; }

        public bool Ativo => string.IsNullOrEmpty(DeletadoEm);
        public string StatusLabel => Ativo ? "Ativo" : "Inativo";
        /// <summary>
        /// Takes the first letter of at most the first two words, upper-cased, so "maria da silva"
        /// gives "MD"; an empty name gives "?" and a name of only spaces gives an empty string.
        /// </summary>
        public string Iniciais => string.IsNullOrEmpty(Nome) ? "?"
            : string.Join("", Nome.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => p[0].ToString().ToUpper()));

#if WINDOWS
        /// <summary>
        /// Excluded from JSON because it is a UI image built from the photo URL, preferring the
        /// full URL over the stored path.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Media.ImageSource? AvatarImage =>
            EBD_Ixvito.Services.AvatarCache.Get(FotoPerfilUrl ?? FotoPerfil);
#endif

        public int? Idade
        {
            get
            {
                if (string.IsNullOrEmpty(DataNascimento)) return null;
                // TryParse uses the current culture, so the same text can parse to different dates
                // on machines with different regional settings; unparseable text yields null
                // rather than throwing.
                if (DateTime.TryParse(DataNascimento, out var dt))
                    return (int)((DateTime.Now - dt).TotalDays / 365.25);
                return null;
            }
        }

        /// <summary>
        /// Compares day and month only, so a 29 February birthday matches only in leap years.
        /// </summary>
        public bool AniversarioHoje
        {
            get
            {
                if (string.IsNullOrEmpty(DataNascimento)) return false;
                return DateTime.TryParse(DataNascimento, out var dt)
                    && dt.Day == DateTime.Now.Day && dt.Month == DateTime.Now.Month;
            }
        }

        public bool AniversarioNaSemana
        {
            get
            {
                if (string.IsNullOrEmpty(DataNascimento)) return false;
                if (!DateTime.TryParse(DataNascimento, out var dt)) return false;
                var now = DateTime.Today;
                // Clamps the day to the month's length in the current year, so a 29 February birth
                // date becomes 28 February in non-leap years instead of making the DateTime
                // constructor throw.
                var dia = Math.Min(dt.Day, DateTime.DaysInMonth(now.Year, dt.Month));
                // If the birthday already passed this year, niver lies in the past and diff is
                // negative, so a birthday in the first days of January is not flagged during the
                // last week of December; the check never looks into next year.
                var niver = new DateTime(now.Year, dt.Month, dia);
                // Both dates are midnights, so a birthday today gives 0 and one seven days ahead
                // gives 7; both are counted.
                var diff = (niver - now).TotalDays;
                return diff >= 0 && diff <= 7;
            }
        }

        /// <summary>
        /// Shows only day and month; unparseable text is returned as-is and a missing date as "-".
        /// </summary>
        public string DataNascimentoFormatada
        {
            get
            {
                if (string.IsNullOrEmpty(DataNascimento)) return "-";
                if (DateTime.TryParse(DataNascimento, out var dt))
                    return dt.ToString("dd/MM");
                return DataNascimento;
            }
        }
    }

    public class AlunoCreateRequest
    {
        [JsonProperty("nome")]
        public string Nome { get; set; } = "";

        [JsonProperty("sexo")]
        public string Sexo { get; set; } = "M";

        [JsonProperty("data_nascimento")]
        public string? DataNascimento { get; set; }

        [JsonProperty("telefone")]
        public string? Telefone { get; set; }

        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("escolaridade")]
        public string? Escolaridade { get; set; }

        [JsonProperty("estado_civil")]
        public string? EstadoCivil { get; set; }

        [JsonProperty("endereco_cep")]
        public string? EnderecoCep { get; set; }

        [JsonProperty("endereco_logradouro")]
        public string? EnderecoLogradouro { get; set; }

        [JsonProperty("endereco_numero")]
        public string? EnderecoNumero { get; set; }

        [JsonProperty("endereco_bairro")]
        public string? EnderecoBairro { get; set; }

        [JsonProperty("endereco_cidade")]
        public string? EnderecoCidade { get; set; }

        [JsonProperty("endereco_estado")]
        public string? EnderecoEstado { get; set; }

        [JsonProperty("responsaveis")]
        public string? Responsaveis { get; set; }

        [JsonProperty("classe_id")]
        public string ClasseId { get; set; } = "";
    }

    // ==================== FOTO ====================

    public class FotoUploadResponse : ApiResponse
    {
        [JsonProperty("url")]
        public string? Url { get; set; }

        [JsonProperty("foto_perfil")]
        public string? FotoPerfil { get; set; }

        [JsonProperty("logo_path")]
        public string? LogoPath { get; set; }
    }

    // ==================== LICAO ====================

    public class LicaoDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("titulo")]
        public string Titulo { get; set; } = "";

        [JsonProperty("numero_aula")]
        public int NumeroAula { get; set; }

        [JsonProperty("data_aula")]
        public string DataAula { get; set; } = "";

        [JsonProperty("descricao")]
        public string? Descricao { get; set; }

        [JsonProperty("criado_em")]
        public string? CriadoEm { get; set; }

        [JsonProperty("deletado_em")]
        public string? DeletadoEm { get; set; }

        /// <summary>
        /// Falls back to the raw server text when the date cannot be parsed.
        /// </summary>
        public string DataFormatada
        {
            get
            {
                if (DateTime.TryParse(DataAula, out var dt))
                    return dt.ToString("dd/MM/yyyy");
                return DataAula;
            }
        }

        public string DiaSemanaCurto
        {
            get
            {
                // Weekday abbreviation is always in Brazilian Portuguese regardless of the
                // machine's culture; an unparseable date gives an empty string.
                if (DateTime.TryParse(DataAula, out var dt))
                    return dt.ToString("ddd", new System.Globalization.CultureInfo("pt-BR"));
                return "";
            }
        }

        /// <summary>
        /// For example lesson 3 titled "Criação" on 2024-03-10 shows as "L3 — Criação
        /// (10/03/2024)".
        /// </summary>
        public string TituloCompleto => $"L{NumeroAula} — {Titulo}  ({DataFormatada})";

        public override string ToString() => TituloCompleto;
    }

    public class LicaoStatusDto
    {
        [JsonProperty("licao_id")]
        public string LicaoId { get; set; } = "";

        [JsonProperty("titulo")]
        public string Titulo { get; set; } = "";

        [JsonProperty("numero_aula")]
        public int NumeroAula { get; set; }

        [JsonProperty("data_aula")]
        public string DataAula { get; set; } = "";

        [JsonProperty("classes_submetidas")]
        public int ClassesSubmetidas { get; set; }

        [JsonProperty("total_classes")]
        public int TotalClasses { get; set; }

        /// <summary>
        /// Defaults to "PENDENTE" when the server omits the attendance status.
        /// </summary>
        [JsonProperty("status_chamada")]
        public string Status { get; set; } = "PENDENTE";
    }

    public class LicaoCreateRequest
    {
        [JsonProperty("titulo")]
        public string Titulo { get; set; } = "";

        [JsonProperty("numero_aula")]
        public int NumeroAula { get; set; }

        [JsonProperty("data_aula")]
        public string DataAula { get; set; } = "";

        [JsonProperty("descricao")]
        public string? Descricao { get; set; }
    }

    // ==================== RELATORIO ====================

    public class ChamadaItemDto
    {
        [JsonProperty("aluno_id")]
        public string AlunoId { get; set; } = "";

        [JsonProperty("presente")]
        public bool Presente { get; set; }

        /// <summary>
        /// Offering per student is a decimal to keep currency values exact.
        /// </summary>
        [JsonProperty("oferta")]
        public decimal Oferta { get; set; }
    }

    public class RelatorioDataDto
    {
        [JsonProperty("qtd_biblias")]
        public int QtdBiblias { get; set; }

        [JsonProperty("qtd_revistas")]
        public int QtdRevistas { get; set; }

        [JsonProperty("qtd_visitantes")]
        public int QtdVisitantes { get; set; }

        [JsonProperty("valor_oferta")]
        public decimal ValorOferta { get; set; }

        [JsonProperty("anotacoes")]
        public string? Anotacoes { get; set; }
    }

    /// <summary>
    /// One submission per lesson and class, carrying the class totals and the per-student
    /// attendance list together.
    /// </summary>
    public class RelatorioCreateRequest
    {
        [JsonProperty("licao_id")]
        public string LicaoId { get; set; } = "";

        [JsonProperty("classe_id")]
        public string ClasseId { get; set; } = "";

        [JsonProperty("relatorio")]
        public RelatorioDataDto Relatorio { get; set; } = new();

        [JsonProperty("chamada")]
        public List<ChamadaItemDto> Chamada { get; set; } = new();
    }

    // ==================== RELATORIO POR CLASSE ====================

    public class ClasseStatusDto
    {
        [JsonProperty("classe_id")]
        public string ClasseId { get; set; } = "";

        [JsonProperty("classe_nome")]
        public string ClasseNome { get; set; } = "";

        [JsonProperty("relatorio_id")]
        public string? RelatorioId { get; set; }

        /// <summary>
        /// Defaults to "PENDENTE" when the server sends no status for the class.
        /// </summary>
        [JsonProperty("status_chamada")]
        public string Status { get; set; } = "PENDENTE";

        [JsonProperty("professor_nome")]
        public string? ProfessorNome { get; set; }
    }
}
