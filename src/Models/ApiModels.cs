/*
 * These are the JSON data models for three areas: magazine orders, dashboard analytics and the
 * activity history. Newtonsoft.Json maps snake_case keys to PascalCase properties through
 * JsonProperty attributes. Request classes carry only what the client sends. DTO classes also hold
 * the server-filled ids, names and totals. Read-only properties derive display text or fallbacks
 * from the parsed fields. When Newtonsoft serializes an object it writes these getters out, but it
 * skips them when reading because they have no setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

#nullable disable
namespace EBD_Ixvito.Models
{
    // ============================================================
    // REVISTAS
    // ============================================================

    public class PedidoRevistaDto
    {
        /// <summary>
        /// An order as the server returns it. Unlike PedidoRevistaRequest, it carries the id, class
        /// and responsible names, computed money fields, the linked movement id and the total
        /// quantity. The initializers apply only when a key is absent from the JSON.
        /// </summary>
        [JsonProperty("id")]            public string Id { get; set; } = "";
        [JsonProperty("classe_id")]     public string ClasseId { get; set; } = "";
        [JsonProperty("classe_nome")]   public string? ClasseNome { get; set; }
        [JsonProperty("ano")]           public int Ano { get; set; }
        [JsonProperty("trimestre")]     public int Trimestre { get; set; }
        [JsonProperty("data_pedido")]   public string DataPedido { get; set; } = "";
        /// <summary>
        /// When the JSON omits "status", the default "CONCLUIDO" is used, which StatusLabel shows
        /// as "Concluído".
        /// </summary>
        [JsonProperty("status")]        public string Status { get; set; } = "CONCLUIDO";
        [JsonProperty("responsavel_id")]   public string? ResponsavelId { get; set; }
        [JsonProperty("responsavel_nome")] public string? ResponsavelNome { get; set; }
        [JsonProperty("categoria")]     public string Categoria { get; set; } = "Revistas da EBD";
        [JsonProperty("forma_pagamento")] public string FormaPagamento { get; set; } = "Dinheiro";
        [JsonProperty("observacoes")]   public string? Observacoes { get; set; }
        /// <summary>
        /// Both the percentage and the absolute discount are read as sent. Nothing here recomputes
        /// Subtotal or Total from them or from Itens.
        /// </summary>
        [JsonProperty("desconto_percentual")] public decimal DescontoPercentual { get; set; }
        [JsonProperty("desconto_valor")] public decimal DescontoValor { get; set; }
        [JsonProperty("subtotal")]      public decimal Subtotal { get; set; }
        [JsonProperty("total")]         public decimal Total { get; set; }
        [JsonProperty("conta_id")] public string? ContaId { get; set; }
        [JsonProperty("conta_nome")]  public string? ContaNome { get; set; }
        [JsonProperty("data_pagamento")] public string? DataPagamento { get; set; }
        [JsonProperty("observacoes_financeiras")] public string? ObservacoesFinanceiras { get; set; }
        [JsonProperty("movimentacao_id")] public string? MovimentacaoId { get; set; }
        [JsonProperty("quantidade_total")] public int QuantidadeTotal { get; set; }
        [JsonProperty("itens")]         public List<PedidoRevistaItemDto> Itens { get; set; } = new();
        [JsonProperty("criado_em")]     public string? CriadoEm { get; set; }

        /// <summary>
        /// There is no range check on Trimestre, so a value of 0 or 5 still yields a label such as
        /// "5º Trimestre de …".
        /// </summary>
        public string PeriodoLabel => $"{Trimestre}º Trimestre de {Ano}";
        /// <summary>
        /// DateTime.TryParse uses the current culture, so a "yyyy-MM-dd" value becomes
        /// "dd/MM/yyyy". When parsing fails, the raw text is returned unchanged, so an empty
        /// DataPedido displays as empty.
        /// </summary>
        public string DataPedidoFormatada => DateTime.TryParse(DataPedido, out var d) ? d.ToString("dd/MM/yyyy") : DataPedido;
        /// <summary>
        /// N2 follows the current culture's separators. For 1234.5 this gives "R$ 1.234,50" under
        /// pt-BR and "R$ 1,234.50" under an English culture.
        /// </summary>
        public string TotalFormatado => $"R$ {Total:N2}";
        /// <summary>
        /// The match is case-sensitive. Anything other than the two exact codes, including null,
        /// lowercase text or "CONCLUIDO", falls through to "Concluído".
        /// </summary>
        public string StatusLabel => Status switch
        {
            "RASCUNHO" => "Rascunho",
            "CANCELADO" => "Cancelado",
            _ => "Concluído"
        };
    }

    /// <summary>
    /// One order line as returned by the server. Subtotal is taken from the JSON, not computed here
    /// as Quantidade × PrecoUnitario.
    /// </summary>
    public class PedidoRevistaItemDto
    {
        [JsonProperty("id")]              public string Id { get; set; } = "";
        [JsonProperty("pedido_id")]       public string PedidoId { get; set; } = "";
        [JsonProperty("tipo")]            public string Tipo { get; set; } = "ALUNO";
        [JsonProperty("titulo")]          public string Titulo { get; set; } = "";
        [JsonProperty("descricao")]       public string? Descricao { get; set; }
        /// <summary>
        /// The default of 1 applies only when "quantidade" is missing. An explicit 0 in the JSON is
        /// kept as 0.
        /// </summary>
        [JsonProperty("quantidade")]      public int Quantidade { get; set; } = 1;
        [JsonProperty("preco_unitario")]  public decimal PrecoUnitario { get; set; }
        [JsonProperty("subtotal")]        public decimal Subtotal { get; set; }
    }

    /// <summary>
    /// The payload the client builds to create an order. It holds no id, names or totals, since
    /// those come back in PedidoRevistaDto.
    /// </summary>
    public class PedidoRevistaRequest
    {
        [JsonProperty("classe_id")]    public string ClasseId { get; set; } = "";
        [JsonProperty("ano")]          public int Ano { get; set; }
        [JsonProperty("trimestre")]    public int Trimestre { get; set; }
        /// <summary>
        /// DateTime.Today is read once, when the object is constructed, and uses local time. An
        /// instance kept across midnight therefore still carries the earlier day.
        /// </summary>
        [JsonProperty("data_pedido")]  public string DataPedido { get; set; } = DateTime.Today.ToString("yyyy-MM-dd");
        [JsonProperty("status")]       public string Status { get; set; } = "CONCLUIDO";
        [JsonProperty("responsavel_id")] public string? ResponsavelId { get; set; }
        [JsonProperty("categoria")]    public string Categoria { get; set; } = "Revistas da EBD";
        [JsonProperty("forma_pagamento")] public string FormaPagamento { get; set; } = "Dinheiro";
        [JsonProperty("observacoes")]  public string? Observacoes { get; set; }
        /// <summary>
        /// Only the percentage discount is sent. DescontoValor, Subtotal and Total exist only on
        /// the returned DTO.
        /// </summary>
        [JsonProperty("desconto_percentual")] public decimal DescontoPercentual { get; set; }
        // Finanças
        [JsonProperty("conta_id")] public string? ContaId { get; set; }
        /// <summary>
        /// These payment fields are optional strings. When ContaId is null, the JSON carries
        /// "conta_id": null, because Newtonsoft writes null values by default.
        /// </summary>
        [JsonProperty("data_pagamento")] public string? DataPagamento { get; set; }
        [JsonProperty("observacoes_financeiras")] public string? ObservacoesFinanceiras { get; set; }
        [JsonProperty("itens")]        public List<PedidoRevistaItemRequest> Itens { get; set; } = new();
    }

    /// <summary>
    /// An order line as sent. It has no Id, PedidoId or Subtotal, which appear only on
    /// PedidoRevistaItemDto.
    /// </summary>
    public class PedidoRevistaItemRequest
    {
        [JsonProperty("tipo")]           public string Tipo { get; set; } = "ALUNO";
        [JsonProperty("titulo")]         public string Titulo { get; set; } = "";
        [JsonProperty("descricao")]      public string? Descricao { get; set; }
        [JsonProperty("quantidade")]     public int Quantidade { get; set; } = 1;
        [JsonProperty("preco_unitario")] public decimal PrecoUnitario { get; set; }
    }

    public class PedidosRevistaListResponse : ApiResponse
    {
        /// <summary>
        /// The orders list is read from the "itens" key and stays an empty list when that key is
        /// absent.
        /// </summary>
        [JsonProperty("itens")]          public List<PedidoRevistaDto> Itens { get; set; } = new();
    }

    public class PedidoRevistaResponse : ApiResponse
    {
        /// <summary>
        /// Dados stays null when "dados" is missing or null, so callers must check it before use.
        /// </summary>
        [JsonProperty("dados")] public PedidoRevistaDto Dados { get; set; }
    }
    // ============================================================
    // DASHBOARD & ANALYTICS
    // ============================================================

    public class AnalyticsResumoDto
    {
        /// <summary>
        /// The headline numbers for the dashboard's current quarter, identified by TrimestreAtual
        /// and AnoAtual.
        /// </summary>
        [JsonProperty("total_alunos")]
        public int TotalAlunos { get; set; }
        [JsonProperty("total_classes")]
        public int TotalClasses { get; set; }
        [JsonProperty("total_professores")]
        public int TotalProfessores { get; set; }
        [JsonProperty("total_licoes_trimestre")]
        public int TotalLicoesTrimestre { get; set; }
        [JsonProperty("media_frequencia")]
        public double MediaFrequencia { get; set; }
        [JsonProperty("total_ofertas")]
        public decimal TotalOfertas { get; set; }
        /// <summary>
        /// This field is nullable, so a missing growth figure stays distinguishable from a real 0.
        /// </summary>
        [JsonProperty("crescimento_vs_trim_anterior")]
        public double? CrescimentoVsTrimAnterior { get; set; }
        [JsonProperty("classes_acima_media")]
        public int ClassesAcimaMedia { get; set; }
        [JsonProperty("classes_abaixo_media")]
        public int ClassesAbaixoMedia { get; set; }
        [JsonProperty("trimestre_atual")]
        public int TrimestreAtual { get; set; }
        [JsonProperty("ano_atual")]
        public int AnoAtual { get; set; }
    }

    public class AnalyticsFrequenciaDto
    {
        /// <summary>
        /// The *Api properties hold the raw, possibly null, server values. The computed properties
        /// below fall back to sums over Licoes or to 0 when a raw value is null.
        /// </summary>
        [JsonProperty("media_geral")] public double? MediaGeralApi { get; set; }
        [JsonProperty("total_presencas")] public int? TotalPresencasApi { get; set; }
        [JsonProperty("total_ausencias")] public int? TotalAusenciasApi { get; set; }
        [JsonProperty("total_matriculados")] public int? TotalMatriculadosApi { get; set; }
        [JsonProperty("total_visitantes")] public int? TotalVisitantesApi { get; set; }
        [JsonProperty("total_ofertas")] public decimal? TotalOfertasApi { get; set; }
        [JsonProperty("crescimento_percentual")] public double? CrescimentoPercentualApi { get; set; }

        [JsonProperty("licoes")]
        public List<FrequenciaLicaoDto> Licoes { get; set; } = new();

        [JsonProperty("por_classe")]
        public List<FrequenciaPorClasseDto> PorClasse { get; set; } = new();

        public int TotalVisitantes => TotalVisitantesApi ?? 0;
        /// <summary>
        /// When the API omits the enrolled count, it becomes presences plus absences, and those may
        /// in turn come from lesson sums. For example, with lessons (8 present, 2 absent) and (6,
        /// 4), the result is 14 + 6 = 20.
        /// </summary>
        public int TotalMatriculados => TotalMatriculadosApi ?? (TotalPresencas + TotalAusencias);
        public decimal TotalOferta => TotalOfertasApi ?? 0;
        /// <summary>
        /// Without an API value, this averages Percentual only over lessons with at least one
        /// recorded person, so 0/0 lessons don't drag the mean down. For percentuals 80, 60 and a
        /// 0/0 lesson, the result is (80 + 60) / 2 = 70. Each lesson weighs the same whatever its
        /// head count, and with no qualifying lessons the result is 0.
        /// </summary>
        public double MediaGeral => MediaGeralApi ?? (Licoes.Where(l => (l.Presentes + l.Ausentes) > 0).Count() > 0
            ? Licoes.Where(l => (l.Presentes + l.Ausentes) > 0).Average(l => l.Percentual)
            : 0);
        /// <summary>
        /// These are plain sums over Licoes, so an empty list gives 0.
        /// </summary>
        public int TotalPresencas => TotalPresencasApi ?? Licoes.Sum(l => l.Presentes);
        public int TotalAusencias => TotalAusenciasApi ?? Licoes.Sum(l => l.Ausentes);
        /// <summary>
        /// Falling back to 0 means a missing growth value cannot be told apart from zero growth.
        /// </summary>
        public double CrescimentoPercentual => CrescimentoPercentualApi ?? 0;
    }

    public class FrequenciaLicaoDto
    {
        [JsonProperty("numero_aula")]
        public int NumeroAula { get; set; }
        [JsonProperty("titulo")]
        public string Titulo { get; set; } = "";
        [JsonProperty("data_aula")]
        public string DataAula { get; set; } = "";
        [JsonProperty("percentual")]
        public double Percentual { get; set; }
        [JsonProperty("presentes")]
        public int Presentes { get; set; }
        [JsonProperty("ausentes")]
        public int Ausentes { get; set; }

        /// <summary>
        /// Exposes the same value as Percentual under another name.
        /// </summary>
        public double Frequencia => Percentual; // alias
    }

    public class FrequenciaPorClasseDto
    {
        /// <summary>
        /// Frequency per class. MediaPercentual is taken as sent and is not recomputed from
        /// TotalPresentes and TotalRegistros.
        /// </summary>
        [JsonProperty("classe_nome")]
        public string ClasseNome { get; set; } = "";
        [JsonProperty("media_percentual")]
        public double MediaPercentual { get; set; }
        [JsonProperty("total_presentes")]
        public int TotalPresentes { get; set; }
        [JsonProperty("total_registros")]
        public int TotalRegistros { get; set; }
    }

    public class AnalyticsClasseStatsDto
    {
        [JsonProperty("classe_id")]
        public string ClasseId { get; set; } = "";
        [JsonProperty("classe_nome")]
        public string ClasseNome { get; set; } = "";
        [JsonProperty("faixa_etaria")]
        public string FaixaEtaria { get; set; } = "";
        [JsonProperty("total_alunos")]
        public int TotalAlunos { get; set; }
        /// <summary>
        /// The JSON key "media_frequencia" fills FrequenciaMedia, whose name differs from the key.
        /// Null means no average is available.
        /// </summary>
        [JsonProperty("media_frequencia")]
        public double? FrequenciaMedia { get; set; }
        [JsonProperty("tendencia")]
        public string Tendencia { get; set; } = "";
        /// <summary>
        /// Without a JsonProperty, Newtonsoft matches this only to a key named like the property,
        /// ignoring case. A snake_case key leaves it null after reading.
        /// </summary>
        public string? ProfessorNome { get; set; }

        /// <summary>
        /// For example, 87.456 shows as "87.5%", and null shows as "—".
        /// </summary>
        public string FrequenciaDisplay => FrequenciaMedia != null
            ? $"{FrequenciaMedia:F1}%"
            : "—";
    }

    /// <summary>
    /// One class's attendance for a single lesson. Percentual is nullable, and TemChamada tells
    /// whether a roll call exists at all.
    /// </summary>
    public class ClasseFreqLicaoDto
    {
        [JsonProperty("classe_id")]
        public string ClasseId { get; set; } = "";
        [JsonProperty("classe_nome")]
        public string ClasseNome { get; set; } = "";
        [JsonProperty("presentes")]
        public int Presentes { get; set; }
        [JsonProperty("matriculados")]
        public int Matriculados { get; set; }
        [JsonProperty("percentual")]
        public double? Percentual { get; set; }
        [JsonProperty("tem_chamada")]
        public bool TemChamada { get; set; }
    }

    public class AnalyticsProfessorDto
    {
        [JsonProperty("nome")]
        public string Nome { get; set; } = "";
        /// <summary>
        /// For example, ["A", "B"] joins to "A, B", and an empty list shows "—".
        /// </summary>
        [JsonProperty("nome_classes")]
        public List<string> NomeClassesList { get; set; } = new();
        [JsonProperty("total_alunos_sob_gestao")]
        public int TotalAlunosSobGestao { get; set; }
        [JsonProperty("media_frequencia")]
        public double? MediaFrequencia { get; set; }
        [JsonProperty("chamadas_enviadas")]
        public int ChamadasEnviadas { get; set; }
        [JsonProperty("total_esperado")]
        public int TotalEsperado { get; set; }

        public string NomeClasses => NomeClassesList.Count > 0 ? string.Join(", ", NomeClassesList) : "—";
        /// <summary>
        /// Formatted the same way as FrequenciaDisplay: one decimal place plus "%", or "—" when
        /// null.
        /// </summary>
        public string FreqDisplay => MediaFrequencia != null
            ? $"{MediaFrequencia:F1}%"
            : "—";
    }

    public class AnalyticsAlunosFaltososDto
    {
        /// <summary>
        /// Groups the students with absences under their class.
        /// </summary>
        [JsonProperty("classe_id")]
        public string ClasseId { get; set; } = "";
        [JsonProperty("classe_nome")]
        public string ClasseNome { get; set; } = "";
        [JsonProperty("alunos")]
        public List<AlunoFaltosoDto> Alunos { get; set; } = new();
    }

    public class AlunoFaltosoDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";
        [JsonProperty("nome")]
        public string Nome { get; set; } = "";
        [JsonProperty("total_chamadas")]
        public int TotalChamadas { get; set; }
        [JsonProperty("total_presencas")]
        public int TotalPresencas { get; set; }
        [JsonProperty("total_faltas")]
        public int TotalFaltas { get; set; }
        /// <summary>
        /// PctFaltas is taken as sent and is not derived from TotalFaltas and TotalChamadas.
        /// </summary>
        [JsonProperty("pct_faltas")]
        public double PctFaltas { get; set; }
    }

    public class AnalyticsRiscoEvasaoDto
    {
        /// <summary>
        /// Students listed per class with a consecutive-absence count and a risk level.
        /// </summary>
        [JsonProperty("classe_id")]
        public string ClasseId { get; set; } = "";
        [JsonProperty("classe_nome")]
        public string ClasseNome { get; set; } = "";
        [JsonProperty("alunos")]
        public List<AlunoRiscoDto> Alunos { get; set; } = new();
    }

    public class AlunoRiscoDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";
        [JsonProperty("nome")]
        public string Nome { get; set; } = "";
        [JsonProperty("classe_id")]
        public string ClasseId { get; set; } = "";
        [JsonProperty("classe_nome")]
        public string ClasseNome { get; set; } = "";
        [JsonProperty("telefone")]
        public string? Telefone { get; set; }
        [JsonProperty("faltas_consecutivas")]
        public int FaltasConsecutivas { get; set; }
        [JsonProperty("pct_frequencia")]
        public double PctFrequencia { get; set; }
        /// <summary>
        /// When "nivel_risco" is absent, the risk level defaults to "BAIXO".
        /// </summary>
        [JsonProperty("nivel_risco")]
        public string NivelRisco { get; set; } = "BAIXO";
    }

    public class AnalyticsEngagementDto
    {
        /// <summary>
        /// Engagement scores for each student, grouped by class.
        /// </summary>
        [JsonProperty("classe_id")]
        public string ClasseId { get; set; } = "";
        [JsonProperty("classe_nome")]
        public string ClasseNome { get; set; } = "";
        [JsonProperty("alunos")]
        public List<AlunoEngagementDto> Alunos { get; set; } = new();
    }

    public class AlunoEngagementDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";
        [JsonProperty("nome")]
        public string Nome { get; set; } = "";
        [JsonProperty("score")]
        public double Score { get; set; }
        [JsonProperty("frequencia")]
        public double Frequencia { get; set; }
        [JsonProperty("constancia")]
        public double Constancia { get; set; }
    }

    public class AnalyticsSaudeDto
    {
        /// <summary>
        /// The overall health summary for one quarter and year.
        /// </summary>
        [JsonProperty("score")]
        public double Score { get; set; }
        [JsonProperty("nivel")]
        public string Nivel { get; set; } = "";
        [JsonProperty("freq_geral")]
        public double FreqGeral { get; set; }
        [JsonProperty("retencao")]
        public double Retencao { get; set; }
        [JsonProperty("crescimento_score")]
        public double CrescimentoScore { get; set; }
        [JsonProperty("total_ofertas")]
        public decimal TotalOfertas { get; set; }
        /// <summary>
        /// This is nullable, so a missing offering goal stays distinct from a goal of 0.
        /// </summary>
        [JsonProperty("meta_ofertas")]
        public decimal? MetaOfertas { get; set; }
        [JsonProperty("acoes_sugeridas")]
        public List<string> AcoesSugeridas { get; set; } = new();
        [JsonProperty("trimestre")]
        public int Trimestre { get; set; }
        [JsonProperty("ano")]
        public int Ano { get; set; }

        /// <summary>
        /// These aliases return the same values under other names.
        /// </summary>
        public string Classificacao => Nivel;
        public double FrequenciaGeral => FreqGeral;
        public double Crescimento => CrescimentoScore;
        /// <summary>
        /// Math.Round defaults to rounding half to even before the int cast. So 72.5 becomes 72,
        /// 73.5 becomes 74, and 72.6 becomes 73.
        /// </summary>
        public int ScoreGeral => (int)Math.Round(Score);
    }

    // ============================================================
    // HISTÓRICO E AÇÕES
    // ============================================================

    public class HistoricoDto
    {
        /// <summary>
        /// One activity-history entry, with the action, the entity, the acting user's name and
        /// profile, and optional IP and device.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; } = "";
        [JsonProperty("acao")]
        public string Acao { get; set; } = "";
        [JsonProperty("entidade")]
        public string Entidade { get; set; } = "";
        [JsonProperty("descricao")]
        public string Descricao { get; set; } = "";
        [JsonProperty("descricao_detalhada")]
        public string? DescricaoDetalhada { get; set; }
        [JsonProperty("usuario_nome")]
        public string UsuarioNome { get; set; } = "";
        [JsonProperty("usuario_perfil")]
        public string UsuarioPerfil { get; set; } = "";
        [JsonProperty("ip")]
        public string? Ip { get; set; }
        [JsonProperty("dispositivo")]
        public string? Dispositivo { get; set; }
        [JsonProperty("criado_em")]
        public string CriadoEm { get; set; } = "";

        /// <summary>
        /// Unlike DataPedidoFormatada, this includes hours and minutes. When CriadoEm carries a UTC
        /// marker or offset, TryParse first converts it to local time. When parsing fails, the raw
        /// string is returned.
        /// </summary>
        public string CriadoEmFormatado => DateTime.TryParse(CriadoEm, out var d) ? d.ToString("dd/MM/yyyy HH:mm") : CriadoEm;
    }

    public class HistoricoResponse
    {
        /// <summary>
        /// This response class does not derive from ApiResponse, and Dados stays null when "dados"
        /// is absent.
        /// </summary>
        [JsonProperty("dados")]
        public HistoricoDadosDto? Dados { get; set; }
    }

    public class HistoricoDadosDto
    {
        /// <summary>
        /// The paging values come from the server as sent. Nothing here checks that TotalPaginas
        /// agrees with Total and PorPagina.
        /// </summary>
        [JsonProperty("historico")]
        public List<HistoricoDto> Historico { get; set; } = new();
        [JsonProperty("pagina")]
        public int Pagina { get; set; }
        [JsonProperty("por_pagina")]
        public int PorPagina { get; set; }
        [JsonProperty("total")]
        public int Total { get; set; }
        [JsonProperty("total_paginas")]
        public int TotalPaginas { get; set; }
    }
}
