/*
 * Newtonsoft.Json request and response shapes, plus two local view items. Snake_case JSON keys map
 * onto PascalCase properties. Most string and list properties start as "" or empty lists, so a
 * missing JSON key leaves them non-null. The nullable ones stay null when absent. A few read-only
 * properties on the message DTO derive display text from the raw fields.
 */
using Newtonsoft.Json;

namespace EBD_Ixvito.Models;

// ---------- Configuracoes ----------

public class ConfiguracaoDto
{
    [JsonProperty("chave")]      public string Chave { get; set; } = "";
    [JsonProperty("valor")]      public string Valor { get; set; } = "";
    [JsonProperty("descricao")]  public string? Descricao { get; set; }
    [JsonProperty("atualizado_em")] public string? AtualizadoEm { get; set; }
}

/// <summary>
/// Takes its shape entirely from ItemResponse, with a ConfiguracaoDto as the item.
/// </summary>
public class ConfiguracaoResponse : ItemResponse<ConfiguracaoDto> { }

public class AtualizarOfertaRequest
{
    /// <summary>
    /// Decimal, so a corrected offering such as 25.50 keeps exact cents when serialized.
    /// </summary>
    [JsonProperty("valor_oferta")] public decimal ValorOferta { get; set; }
}

public class AlterarSenhaRequest
{
    [JsonProperty("senha_atual")] public string SenhaAtual { get; set; } = "";
    [JsonProperty("nova_senha")]  public string NovaSenha  { get; set; } = "";
}

public class RecuperacaoSolicitarRequest
{
    [JsonProperty("email")] public string Email { get; set; } = "";
}

public class RecuperacaoRedefinirRequest
{
    [JsonProperty("email")]      public string Email      { get; set; } = "";
    [JsonProperty("codigo")]     public string Codigo     { get; set; } = "";
    [JsonProperty("nova_senha")]  public string NovaSenha  { get; set; } = "";
}

// ---------- Usuario Classes ----------

public class UsuarioClassesUpdateRequest
{
    /// <summary>
    /// Carries a list of class ids. An empty list is sent as [] rather than omitted.
    /// </summary>
    [JsonProperty("classes_ids")] public List<string> ClassesIds { get; set; } = new();
}

// ---------- Analytics ----------

public class RankingResponse
{
    [JsonProperty("status")]              public string? Status { get; set; }
    [JsonProperty("ranking_global")]      public List<RankingItemDto> RankingGlobal { get; set; } = new();
    /// <summary>
    /// Keyed by the category name from the JSON. Each key holds its own ranked list with the same
    /// item shape as the global ranking.
    /// </summary>
    [JsonProperty("ranking_por_categoria")] public Dictionary<string, List<RankingItemDto>> RankingPorCategoria { get; set; } = new();
}

public class RankingItemDto
{
    [JsonProperty("classe")]              public string Classe { get; set; } = "";
    [JsonProperty("faixa_etaria")]        public string FaixaEtaria { get; set; } = "";
    [JsonProperty("matriculados")]        public int Matriculados { get; set; }
    [JsonProperty("presentes")]           public int Presentes { get; set; }
    /// <summary>
    /// A double percentage as sent by the server. Nothing here recomputes it from Matriculados and
    /// Presentes.
    /// </summary>
    [JsonProperty("aproveitamento_percentual")] public double AproveitamentoPercentual { get; set; }
}

// ---------- Assinatura ----------

public class AssinaturaStatusResponse
{
    [JsonProperty("status")] public string Status { get; set; } = "";
    /// <summary>
    /// Null when the response has no "dados" object, so readers must check it before using
    /// AcessoPermitido.
    /// </summary>
    [JsonProperty("dados")]  public AssinaturaStatusDto? Dados { get; set; }
}

public class AssinaturaStatusDto
{
    [JsonProperty("ativa")]            public bool Ativa { get; set; }
    [JsonProperty("plano")]            public string? Plano { get; set; }
    [JsonProperty("assinante_id")]     public string? AssinanteId { get; set; }
    [JsonProperty("atualizada_em")]    public string? AtualizadaEm { get; set; }
    [JsonProperty("origem")]           public string? Origem { get; set; }
    [JsonProperty("expira_em")]        public string? ExpiraEm { get; set; }
    [JsonProperty("graca_ativa")]      public bool GracaAtiva { get; set; }
    [JsonProperty("graca_expira_em")]  public string? GracaExpiraEm { get; set; }
    [JsonProperty("bloqueado")]        public bool Bloqueado { get; set; }
    [JsonProperty("mensagem")]         public string? MensagemStatus { get; set; }

    /// <summary>
    /// Computed from Ativa and GracaAtiva alone. For example, Ativa false with GracaAtiva true
    /// still gives true. Bloqueado and the expiry strings play no part.
    /// </summary>
    public bool AcessoPermitido => Ativa || GracaAtiva;
}

public class SincronizarAssinaturaRequest
{
    [JsonProperty("subscription_id")] public string SubscriptionId { get; set; } = "";
    [JsonProperty("purchase_token")]  public string PurchaseToken { get; set; } = "";
}

public class SincronizarAssinaturaResponse
{
    [JsonProperty("status")]  public string? Status { get; set; }
    [JsonProperty("ativa")]   public bool Ativa { get; set; }
    [JsonProperty("mensagem")] public string? Mensagem { get; set; }
}

// ---------- Mensagens ----------

public class MensagemDto
{
    [JsonProperty("id")]               public string Id { get; set; } = "";
    [JsonProperty("titulo")]           public string Titulo { get; set; } = "";
    [JsonProperty("corpo")]            public string Corpo { get; set; } = "";
    [JsonProperty("tipo")]             public string? Tipo { get; set; }
    [JsonProperty("criada_em")]        public string? CriadaEm { get; set; }
    [JsonProperty("remetente_id")]     public string? RemetenteId { get; set; }
    [JsonProperty("remetente_nome")]   public string? RemetenteNome { get; set; }
    [JsonProperty("remetente_email")]  public string? RemetenteEmail { get; set; }
    [JsonProperty("remetente_foto_perfil_url")] public string? RemetenteFotoPerfilUrl { get; set; }
    [JsonProperty("lida")]             public bool Lida { get; set; }
    [JsonProperty("lida_em")]          public string? LidaEm { get; set; }
    [JsonProperty("total_destinatarios")] public int TotalDestinatarios { get; set; }
    [JsonProperty("total_lidas")]      public int TotalLidas { get; set; }
    [JsonProperty("destinatarios")]    public List<UsuarioDto>? Destinatarios { get; set; }

    /// <summary>
    /// Uses the name when it has non-blank text, then the email, then "Sistema". The `??` only
    /// skips null, so an empty-string email is returned as "".
    /// </summary>
    public string RemetenteDisplay =>
        !string.IsNullOrWhiteSpace(RemetenteNome) ? RemetenteNome! : (RemetenteEmail ?? "Sistema");

    public string Iniciais
    {
        get
        {
            var parts = RemetenteDisplay.Trim().Split(new[] { ' ', '@' });
            var sb = new System.Text.StringBuilder();
            // Empty pieces from doubled spaces are skipped, and the loop stops once two letters
            // are collected, so "Ana Maria Souza" gives "AM".
            foreach (var p in parts) { if (p.Length > 0) { sb.Append(char.ToUpper(p[0])); if (sb.Length == 2) break; } }
            // A display text with no letters at all, such as "" from an empty email, gives "?".
            return sb.Length > 0 ? sb.ToString() : "?";
        }
    }

    public string DataFormatada
    {
        get
        {
            if (string.IsNullOrWhiteSpace(CriadaEm)) return "";
            // The fractional format needs exactly three digits, so a timestamp with six fractional
            // digits matches none of these and falls back.
            var formats = new[] { "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss" };
            foreach (var fmt in formats)
            {
                // AssumeUniversal treats every match as UTC, including the format without 'Z', so
                // the shown time is converted to the machine's local zone.
                if (DateTime.TryParseExact(CriadaEm, fmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
                    return dt.ToLocalTime().ToString("dd/MM HH:mm");
            }
            // Unparseable text is cut to its first 10 characters, the date part of an ISO-like
            // timestamp. Shorter text is returned as is.
            return CriadaEm.Length > 10 ? CriadaEm.Substring(0, 10) : CriadaEm;
        }
    }

    /// <summary>
    /// Same parsing as DataFormatada but with the year and "às" before the time. On failure it
    /// returns the raw text untruncated.
    /// </summary>
    public string DataCompleta
    {
        get
        {
            if (string.IsNullOrWhiteSpace(CriadaEm)) return "";
            var formats = new[] { "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss" };
            foreach (var fmt in formats)
            {
                if (DateTime.TryParseExact(CriadaEm, fmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
                    return dt.ToLocalTime().ToString("dd/MM/yyyy 'às' HH:mm");
            }
            return CriadaEm;
        }
    }
}

public class MensagemCreateRequest
{
    [JsonProperty("todos")]            public bool Todos { get; set; }
    [JsonProperty("titulo")]           public string Titulo { get; set; } = "";
    [JsonProperty("corpo")]            public string Corpo { get; set; } = "";
    /// <summary>
    /// Defaults to "GERAL" when the caller sets no type.
    /// </summary>
    [JsonProperty("tipo")]             public string Tipo { get; set; } = "GERAL";
    [JsonProperty("destinatarios")]    public List<string> Destinatarios { get; set; } = new();
}

public class MensagensListResponse
{
    [JsonProperty("status")] public string? Status { get; set; }
    [JsonProperty("total")] public int Total { get; set; }
    [JsonProperty("pagina")] public int Pagina { get; set; }
    [JsonProperty("dados")] public List<MensagemDto> Dados { get; set; } = new();
}

public class MensagemResumoResponse
{
    [JsonProperty("status")] public string? Status { get; set; }
    [JsonProperty("dados")] public MensagemResumoDto? Dados { get; set; }
}

public class MensagemResumoDto
{
    [JsonProperty("nao_lidas")]        public int NaoLidas { get; set; }
    [JsonProperty("ultima")]           public MensagemDto? Ultima { get; set; }
}

// ---------- Chamada items (local) ----------

public class ChamadaAlunoItem
{
    /// <summary>
    /// Local item with no JSON attributes, filled by the page rather than deserialized from the
    /// API.
    /// </summary>
    public string AlunoId { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Iniciais { get; set; } = "";
    public bool Presente { get; set; }
    /// <summary>
    /// Decimal so that offerings summed per student keep exact cents.
    /// </summary>
    public decimal Oferta { get; set; }
}

// ---------- Nav item (local) ----------

public class NavItem
{
    /// <summary>
    /// Plain strings for a navigation entry. Nothing here checks that Page is a known page name.
    /// </summary>
    public string Icon { get; set; } = "";
    public string Label { get; set; } = "";
    public string Page { get; set; } = "";
}
