/*
 * Sent by Newtonsoft as a JSON object with the keys email and senha, both empty by default.
 */
using Newtonsoft.Json;

namespace EBD_Ixvito.Models
{
    public class LoginRequest
    {
        [JsonProperty("email")]
        public string Email { get; set; } = "";

        [JsonProperty("senha")]
        public string Senha { get; set; } = "";
    }
}
