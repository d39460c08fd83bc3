using Newtonsoft.Json;

namespace EBD_Ixvito.Models
{
    /// <summary>
    /// Payload de POST para criação de relatório EBD.
    /// </summary>
    public class RelatorioGeralRequest
    {
        [JsonProperty("licao_id")]
        public string LicaoId { get; set; } = "";

        /// <summary>
        /// Without an explicit value, a new report is sent as "ABERTO".
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; } = "ABERTO";
    }
}
