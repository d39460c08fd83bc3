/*
 * Holds one report record read back from JSON, mapping each snake_case field to a property through
 * Newtonsoft.Json attributes. Any field absent from the JSON keeps its initializer: an empty
 * string, "ABERTO", zero or null.
 */
using Newtonsoft.Json;

namespace EBD_Ixvito.Models
{
    /// <summary>
    /// DTO de leitura do relatório EBD — usado para desserializar total_oferta,
    /// status e demais campos retornados pelo Supabase.
    /// Exclusivo para respostas GET/retrieve.
    /// </summary>
    public class RelatorioGeralDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("licao_id")]
        public string LicaoId { get; set; } = "";

        [JsonProperty("licao_titulo")]
        public string LicaoTitulo { get; set; } = "";

        /// <summary>
        /// Defaults to "ABERTO" only when the field is absent from the JSON.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; } = "ABERTO";

        // ========================================================
        // CONTADORES — Resumo Consolidado
        // ========================================================

        [JsonProperty("total_presentes")]
        public int TotalPresentes { get; set; }

        [JsonProperty("total_ausentes")]
        public int TotalAusentes { get; set; }

        [JsonProperty("total_matriculados")]
        public int TotalMatriculados { get; set; }

        [JsonProperty("total_visitantes")]
        public int TotalVisitantes { get; set; }

        [JsonProperty("total_biblias")]
        public int TotalBiblias { get; set; }

        [JsonProperty("total_revistas")]
        public int TotalRevistas { get; set; }

        /// <summary>
        /// Decimal keeps the offering amount in exact base-ten digits, with no binary rounding.
        /// </summary>
        [JsonProperty("total_oferta")]
        public decimal TotalOferta { get; set; }

        /// <summary>
        /// Kept as raw text without date parsing, and left null when the field is missing.
        /// </summary>
        [JsonProperty("criado_em")]
        public string? CriadoEm { get; set; }
    }
}
