/*
 * Holds the JSON shapes for report details with attendance lists, offering totals and a treasury
 * area of accounts, movements, quarterly closings and transfers, mapped by Newtonsoft.Json through
 * JsonProperty key names. Response types wrap a payload under keys such as "dados", "licao" or
 * "resumo_geral" beside "status" or "erro" strings. Request types carry defaults, so a newly built
 * object already has a type, payment method and today's date before the caller fills the rest.
 * Read-only properties turn stored fields into display text (currency, dates, labels, initials)
 * without changing them. No type shares state; each is filled by deserialization or by the caller
 * before serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace EBD_Ixvito.Models
{
    public class RelatorioDetalheDto
    {
        [JsonProperty("id")]           public string RelatorioId     { get; set; } = "";
        /// <summary>
        /// Both lists start empty, so a payload that omits "chamada" or "professores" leaves empty
        /// lists rather than null; Anotacoes has no initializer and stays null when absent.
        /// </summary>
        [JsonProperty("chamada")]      public List<ChamadaPresencaDto>          Chamada       { get; set; } = new();
        [JsonProperty("professores")]  public List<ChamadaPresencaProfessorDto> Professores    { get; set; } = new();
        [JsonProperty("qtd_biblias")]  public int    QtdBiblias      { get; set; }
        [JsonProperty("qtd_revistas")] public int    QtdRevistas     { get; set; }
        [JsonProperty("qtd_visitantes")] public int    QtdVisitantes   { get; set; }
        [JsonProperty("valor_oferta")] public decimal ValorOferta    { get; set; }
        [JsonProperty("anotacoes")]    public string  Anotacoes      { get; set; }
    }

    public class ChamadaPresencaProfessorDto
    {
        [JsonProperty("usuario_id")] public string UsuarioId { get; set; } = "";
        [JsonProperty("presente")]   public bool   Presente  { get; set; }
    }

    public class ChamadaPresencaDto
    {
        [JsonProperty("aluno_id")]   public string AlunoId   { get; set; } = "";
        [JsonProperty("aluno_nome")] public string AlunoNome { get; set; } = "";
        [JsonProperty("presente")]   public bool   Presente  { get; set; }
    }

    public class RelatorioDetalheResponse
    {
        /// <summary>
        /// The payload sits under the "dados" key, while "erro" carries a message string beside it;
        /// either may be null depending on what the server returned.
        /// </summary>
        [JsonProperty("dados")] public RelatorioDetalheDto Item { get; set; }
        [JsonProperty("erro")]  public string Erro  { get; set; }
    }

    public class RelatorioCreateResponse
    {
        [JsonProperty("status")]      public string Status      { get; set; }
        [JsonProperty("relatorio_id")]public string RelatorioId { get; set; }
        [JsonProperty("licao_id")]    public string LicaoId     { get; set; }
        [JsonProperty("mensagem")]    public string Mensagem    { get; set; }
        [JsonProperty("erro")]        public string Erro        { get; set; }
    }

    public class TesourariaResponse
    {
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("licao")] public TesourariaLicaoDto Licao { get; set; }
        [JsonProperty("resumo_geral")] public TesourariaResumoDto ResumoGeral { get; set; }
        [JsonProperty("detalhamento_por_classe")] public List<TesourariaClasseDto> DetalhamentoPorClasse { get; set; } = new();

        /// <summary>
        /// These two totals carry no JsonProperty, so Newtonsoft matches them by the property names
        /// themselves rather than by a snake_case key.
        /// </summary>
        public int TotalPresentes { get; set; }
        public int TotalAusentes { get; set; }
        /// <summary>
        /// Falls back to 0 when "resumo_geral" was absent or null, so callers can sum or display it
        /// without a null check.
        /// </summary>
        public decimal TotalOferta => ResumoGeral?.TotalOfertasReais ?? 0;
        /// <summary>
        /// Returns the same list instance as DetalhamentoPorClasse, so changes made through either
        /// property are seen by both.
        /// </summary>
        public List<TesourariaClasseDto> Classes => DetalhamentoPorClasse;
    }

    public class TesourariaLicaoDto
    {
        [JsonProperty("titulo")] public string Titulo { get; set; } = "";
        [JsonProperty("data_aula")] public string DataAula { get; set; } = "";
    }

    public class TesourariaResumoDto
    {
        [JsonProperty("total_ofertas_reais")] public decimal TotalOfertasReais { get; set; }
        [JsonProperty("total_visitantes")] public int TotalVisitantes { get; set; }
        [JsonProperty("total_biblias")] public int TotalBiblias { get; set; }
        [JsonProperty("total_revistas")] public int TotalRevistas { get; set; }
    }

    public class TesourariaClasseDto
    {
        [JsonProperty("classe_id")] public string ClasseId { get; set; } = "";
        [JsonProperty("classe_nome")] public string ClasseNome { get; set; } = "";
        [JsonProperty("relatorio_id")] public string RelatorioId { get; set; }
        [JsonProperty("professor_nome")] public string ProfessorNome { get; set; }
        [JsonProperty("qtd_visitantes")] public int QtdVisitantes { get; set; }
        [JsonProperty("qtd_biblias")] public int QtdBiblias { get; set; }
        [JsonProperty("qtd_revistas")] public int QtdRevistas { get; set; }
        [JsonProperty("valor_oferta")] public decimal ValorOferta { get; set; }
    }

    public class TesourariaDashboardResponse
    {
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("dados")] public TesourariaDashboardDto Dados { get; set; }
    }

    public class TesourariaDashboardDto
    {
        /// <summary>
        /// Every nested object and list is initialized, so a response whose "dados" omits any of
        /// these keys still gives non-null members to bind to.
        /// </summary>
        [JsonProperty("periodo")] public TesourariaPeriodoDto Periodo { get; set; } = new();
        [JsonProperty("resumo")] public TesourariaResumoFinanceiroDto Resumo { get; set; } = new();
        [JsonProperty("contas")] public List<FinanceiroContaDto> Contas { get; set; } = new();
        [JsonProperty("movimentacoes")] public List<FinanceiroMovimentoDto> Movimentacoes { get; set; } = new();
        [JsonProperty("despesas_por_categoria")] public List<FinanceiroCategoriaDto> DespesasPorCategoria { get; set; } = new();
        [JsonProperty("mensal")] public List<FinanceiroMensalDto> Mensal { get; set; } = new();
        [JsonProperty("fechamentos")] public List<FinanceiroFechamentoDto> Fechamentos { get; set; } = new();
    }

    public class TesourariaPeriodoDto
    {
        [JsonProperty("ano")] public int Ano { get; set; }
        [JsonProperty("trimestre")] public int Trimestre { get; set; }
        [JsonProperty("inicio")] public string Inicio { get; set; } = "";
        [JsonProperty("fim")] public string Fim { get; set; } = "";
        /// <summary>
        /// Builds text from the two numbers; for example Trimestre 3 gives "3º Trimestre de "
        /// followed by the value of Ano.
        /// </summary>
        public string Label => $"{Trimestre}º Trimestre de {Ano}";
    }

    public class TesourariaResumoFinanceiroDto
    {
        [JsonProperty("saldo_anterior")] public decimal SaldoAnterior { get; set; }
        [JsonProperty("saldo_atual")] public decimal SaldoAtual { get; set; }
        [JsonProperty("total_entradas")] public decimal TotalEntradas { get; set; }
        [JsonProperty("total_saidas")] public decimal TotalSaidas { get; set; }
        [JsonProperty("resultado_periodo")] public decimal ResultadoPeriodo { get; set; }
        [JsonProperty("previsao_fechamento")] public decimal PrevisaoFechamento { get; set; }
        [JsonProperty("entradas_count")] public int EntradasCount { get; set; }
        [JsonProperty("saidas_count")] public int SaidasCount { get; set; }
    }

    public class FinanceiroContaDto
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("nome")] public string Nome { get; set; } = "";
        [JsonProperty("tipo")] public string Tipo { get; set; } = "CAIXA";
        [JsonProperty("banco")] public string Banco { get; set; }
        [JsonProperty("agencia")] public string Agencia { get; set; }
        [JsonProperty("conta")] public string Conta { get; set; }
        [JsonProperty("saldo_inicial")] public decimal SaldoInicial { get; set; }
        /// <summary>
        /// Nullable so that a missing or null "saldo_atual" can be told apart from a real zero
        /// balance.
        /// </summary>
        [JsonProperty("saldo_atual")] public decimal? SaldoAtual { get; set; }
        [JsonProperty("ativa")] public bool Ativa { get; set; }
        [JsonProperty("descricao")] public string Descricao { get; set; }
        [JsonProperty("padrao")] public bool Padrao { get; set; }
        /// <summary>
        /// Uses SaldoAtual whenever it has a value, including 0, and SaldoInicial only when it is
        /// null; SaldoInicial 100 with SaldoAtual null shows 100, with SaldoAtual 0 shows 0.
        /// </summary>
        public decimal SaldoExibicao => SaldoAtual ?? SaldoInicial;
    }

    public class FinanceiroMovimentoDto
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("conta_id")] public string ContaId { get; set; } = "";
        [JsonProperty("conta_nome")] public string ContaNome { get; set; }
        [JsonProperty("tipo")] public string Tipo { get; set; } = "";
        [JsonProperty("data_movimento")] public string DataMovimento { get; set; } = "";
        [JsonProperty("descricao")] public string Descricao { get; set; } = "";
        [JsonProperty("categoria")] public string Categoria { get; set; } = "";
        [JsonProperty("origem_tipo")] public string OrigemTipo { get; set; }
        [JsonProperty("origem_id")] public string OrigemId { get; set; }
        [JsonProperty("classe_id")] public string ClasseId { get; set; }
        [JsonProperty("classe_nome")] public string ClasseNome { get; set; }
        [JsonProperty("valor")] public decimal Valor { get; set; }
        [JsonProperty("forma_pagamento")] public string FormaPagamento { get; set; } = "";
        [JsonProperty("responsavel_nome")] public string ResponsavelNome { get; set; }
        [JsonProperty("comprovante_path")]      public string ComprovantePath      { get; set; }
        [JsonProperty("comprovante_url")]       public string ComprovanteUrl       { get; set; }
        [JsonProperty("comprovante_nome")]      public string ComprovanteNome      { get; set; }
        [JsonProperty("comprovante_mime")]      public string ComprovanteMime      { get; set; }
        /// <summary>
        /// Nullable, so a movement without an attached file can omit the size instead of reporting
        /// 0.
        /// </summary>
        [JsonProperty("comprovante_tamanho")]   public int?   ComprovanteTamanho   { get; set; }
        [JsonProperty("comprovante_enviado_em")]public string ComprovanteEnviadoEm { get; set; }
        [JsonProperty("observacoes")] public string Observacoes { get; set; }
        /// <summary>
        /// Only the exact, case-sensitive string "SAIDA" maps to "Despesa"; every other Tipo,
        /// including "" and lowercase variants, shows as "Entrada".
        /// </summary>
        public string TipoLabel => Tipo == "SAIDA" ? "Despesa" : "Entrada";
        /// <summary>
        /// The N2 format always shows two decimals with group separators from the current culture,
        /// so the same value renders differently on machines with different regional settings.
        /// </summary>
        public string ValorFormatado => $"R$ {Valor:N2}";
        /// <summary>
        /// Prefixes "- " only for "SAIDA"; Valor itself is stored positive-or-whatever the server
        /// sent, so a negative Valor on a SAIDA would show two minus signs.
        /// </summary>
        public string ValorComSinal => Tipo == "SAIDA" ? $"- R$ {Valor:N2}" : $"R$ {Valor:N2}";
        /// <summary>
        /// Parses with the current culture; text that fails to parse is returned unchanged rather
        /// than throwing or showing an empty cell.
        /// </summary>
        public string DataFormatada =>
            System.DateTime.TryParse(DataMovimento, out var d) ? d.ToString("dd/MM/yyyy") : DataMovimento;
        /// <summary>
        /// When the parsed time is exactly midnight the time is dropped, so a date-only value such
        /// as "yyyy-MM-dd" shows just the day, while any nonzero time adds "HH:mm".
        /// </summary>
        public string DataHoraFormatada =>
            System.DateTime.TryParse(DataMovimento, out var d)
                ? (d.TimeOfDay.TotalSeconds == 0 ? d.ToString("dd/MM/yyyy") : d.ToString("dd/MM/yyyy HH:mm"))
                : DataMovimento;
        /// <summary>
        /// Whitespace-only observations count as empty, so the category is shown instead.
        /// </summary>
        public string Subtitulo => !string.IsNullOrWhiteSpace(Observacoes) ? Observacoes : Categoria;
        /// <summary>
        /// Movements with no class name are grouped under the label "Geral".
        /// </summary>
        public string ClasseOrigem => string.IsNullOrWhiteSpace(ClasseNome) ? "Geral" : ClasseNome;
        public string ResponsavelLabel => string.IsNullOrWhiteSpace(ResponsavelNome) ? "-" : ResponsavelNome;
        /// <summary>
        /// Takes the first letter of at most the first two words, uppercased; "ab  cd ef" splits
        /// into "ab", "cd", "ef" (the double space gives no empty entry) and yields "AC", while a
        /// single word yields one letter.
        /// </summary>
        public string ResponsavelIniciais
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ResponsavelNome)) return "--";
                var partes = ResponsavelNome.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return string.Join("", partes.Take(2).Select(p => p[0].ToString().ToUpper()));
            }
        }
        /// <summary>
        /// ComprovanteUrl is checked whenever it is non-null, even if blank; ComprovantePath is
        /// consulted only when ComprovanteUrl is null.
        /// </summary>
        public bool TemComprovante => !string.IsNullOrWhiteSpace(ComprovanteUrl ?? ComprovantePath);
        /// <summary>
        /// True when the origin is exactly "RELATORIO" or the Id starts with "oferta_" in any
        /// letter case, so either marker alone is enough.
        /// </summary>
        public bool EhOfertaRelatorio => OrigemTipo == "RELATORIO" || Id.StartsWith("oferta_", System.StringComparison.OrdinalIgnoreCase);
    }

    public class FinanceiroCategoriaDto
    {
        [JsonProperty("categoria")] public string Categoria { get; set; } = "";
        [JsonProperty("total")] public decimal Total { get; set; }
    }

    public class FinanceiroMensalDto
    {
        [JsonProperty("mes")] public string Mes { get; set; } = "";
        [JsonProperty("entradas")] public decimal Entradas { get; set; }
        [JsonProperty("saidas")] public decimal Saidas { get; set; }
        /// <summary>
        /// Mes is expected as a year-month string; appending "-01" lets it parse as the first day
        /// of that month, which then prints as the pt-BR abbreviated month and two-digit year, and
        /// any unparseable Mes is shown as it came.
        /// </summary>
        public string Label =>
            System.DateTime.TryParse(Mes + "-01", out var d)
                ? d.ToString("MMM/yy", new System.Globalization.CultureInfo("pt-BR"))
                : Mes;
    }

    public class FinanceiroFechamentoDto
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("ano")] public int Ano { get; set; }
        [JsonProperty("trimestre")] public int Trimestre { get; set; }
        [JsonProperty("data_inicio")] public string DataInicio { get; set; } = "";
        [JsonProperty("data_fim")] public string DataFim { get; set; } = "";
        [JsonProperty("saldo_inicial")] public decimal SaldoInicial { get; set; }
        [JsonProperty("total_entradas")] public decimal TotalEntradas { get; set; }
        [JsonProperty("total_saidas")] public decimal TotalSaidas { get; set; }
        /// <summary>
        /// Transfers between accounts are kept apart from ordinary entries and exits, so a closing
        /// reports them in their own totals.
        /// </summary>
        [JsonProperty("total_transferencias_entrada")] public decimal TotalTransferenciasEntrada { get; set; }
        [JsonProperty("total_transferencias_saida")] public decimal TotalTransferenciasSaida { get; set; }
        [JsonProperty("saldo_final")] public decimal SaldoFinal { get; set; }
        [JsonProperty("usuario_nome")] public string UsuarioNome { get; set; }
        [JsonProperty("fechado_em")] public string FechadoEm { get; set; }
        [JsonProperty("observacoes")] public string Observacoes { get; set; }
        /// <summary>
        /// Per-account breakdown of the same closing; starts empty so a payload without "contas"
        /// still binds.
        /// </summary>
        [JsonProperty("contas")] public List<FinanceiroFechamentoContaDto> Contas { get; set; } = new();
        /// <summary>
        /// Same text pattern as TesourariaPeriodoDto.Label, built from Trimestre and Ano.
        /// </summary>
        public string PeriodoLabel => $"{Trimestre}º Trimestre de {Ano}";
    }

    public class FinanceiroFechamentoContaDto
    {
        [JsonProperty("conta_id")] public string ContaId { get; set; } = "";
        [JsonProperty("conta_nome")] public string ContaNome { get; set; } = "";
        [JsonProperty("tipo")] public string Tipo { get; set; }
        [JsonProperty("saldo_inicial")] public decimal SaldoInicial { get; set; }
        [JsonProperty("total_entradas")] public decimal TotalEntradas { get; set; }
        [JsonProperty("total_saidas")] public decimal TotalSaidas { get; set; }
        [JsonProperty("transferencias_entrada")] public decimal TransferenciasEntrada { get; set; }
        [JsonProperty("transferencias_saida")] public decimal TransferenciasSaida { get; set; }
        [JsonProperty("saldo_final")] public decimal SaldoFinal { get; set; }
    }

    public class FinanceiroMovimentoRequest
    {
        [JsonProperty("conta_id")] public string ContaId { get; set; }
        /// <summary>
        /// A new request defaults to an entry; the caller must set "SAIDA" explicitly to record an
        /// expense.
        /// </summary>
        [JsonProperty("tipo")] public string Tipo { get; set; } = "ENTRADA";
        /// <summary>
        /// Evaluated once when the object is built, from the local machine's date in "yyyy-MM-dd"
        /// form, so a request kept across midnight still carries the earlier day.
        /// </summary>
        [JsonProperty("data_movimento")] public string DataMovimento { get; set; } = System.DateTime.Today.ToString("yyyy-MM-dd");
        [JsonProperty("descricao")] public string Descricao { get; set; } = "";
        [JsonProperty("categoria")] public string Categoria { get; set; } = "";
        [JsonProperty("valor")] public decimal Valor { get; set; }
        /// <summary>
        /// Default payment method sent when the caller does not pick one.
        /// </summary>
        [JsonProperty("forma_pagamento")] public string FormaPagamento { get; set; } = "Dinheiro";
        /// <summary>
        /// Left null when the movement belongs to no class.
        /// </summary>
        [JsonProperty("classe_id")] public string ClasseId { get; set; }
        [JsonProperty("observacoes")] public string Observacoes { get; set; }
    }

    public class ComprovanteUploadResponse : ApiResponse
    {
        [JsonProperty("url")]         public string Url         { get; set; }
        [JsonProperty("comprovante")] public string Comprovante { get; set; }
        [JsonProperty("nome")]        public string Nome        { get; set; }
        [JsonProperty("mime")]        public string Mime        { get; set; }
    }

    public class FinanceiroOfertaCorrecaoRequest
    {
        [JsonProperty("valor_oferta")] public decimal ValorOferta { get; set; }
        [JsonProperty("observacoes")] public string Observacoes { get; set; }
        [JsonProperty("admin_senha")]  public string AdminSenha  { get; set; } = "";
    }

    public class FinanceiroContaRequest
    {
        [JsonProperty("nome")] public string Nome { get; set; } = "";
        [JsonProperty("tipo")] public string Tipo { get; set; } = "CAIXA";
        [JsonProperty("banco")] public string Banco { get; set; }
        [JsonProperty("agencia")] public string Agencia { get; set; }
        [JsonProperty("conta")] public string Conta { get; set; }
        [JsonProperty("saldo_inicial")] public decimal SaldoInicial { get; set; }
        [JsonProperty("descricao")] public string Descricao { get; set; }
        [JsonProperty("padrao")] public bool Padrao { get; set; }
        /// <summary>
        /// Unlike FinanceiroContaDto, whose Ativa is false unless the JSON sets it, a new account
        /// request starts active.
        /// </summary>
        [JsonProperty("ativa")] public bool Ativa { get; set; } = true;
    }

    public class FinanceiroFechamentoRequest
    {
        [JsonProperty("ano")] public int Ano { get; set; }
        [JsonProperty("trimestre")] public int Trimestre { get; set; }
        /// <summary>
        /// Only year, quarter and notes are sent; the closing totals come back in
        /// FinanceiroFechamentoDto.
        /// </summary>
        [JsonProperty("observacoes")] public string Observacoes { get; set; }
    }

    public class FinanceiroTransferenciaRequest
    {
        /// <summary>
        /// Both account ids start empty and must be set by the caller before sending.
        /// </summary>
        [JsonProperty("conta_origem_id")] public string ContaOrigemId { get; set; } = "";
        [JsonProperty("conta_destino_id")] public string ContaDestinoId { get; set; } = "";
        [JsonProperty("valor")] public decimal Valor { get; set; }
        /// <summary>
        /// Same construction-time default as in FinanceiroMovimentoRequest: the local date when the
        /// object was created.
        /// </summary>
        [JsonProperty("data_movimento")] public string DataMovimento { get; set; } = System.DateTime.Today.ToString("yyyy-MM-dd");
        [JsonProperty("observacoes")] public string Observacoes { get; set; }
    }
}
