// Part of the stand-in for the EBD Ixvito REST server: reading the fields of bodies and stored
// records (numbers may arrive as JSON numbers of any kind), and copying the fields a request sends.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ApiServer;

public static class Campos
{
    public static int Int(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
    public static decimal Dec(JsonNode? n) => n is JsonValue v && v.TryGetValue<decimal>(out var d) ? d : 0m;
    public static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    public static string? Txt(JsonNode? n) => n is JsonValue v ? v.ToString() : null;

    /// <summary>Copies the named fields of the body onto the record (absent ones become null:
    /// the client always sends the whole object).</summary>
    public static void Copiar(JsonObject destino, JsonObject corpo, params string[] campos)
    {
        foreach (var c in campos) destino[c] = corpo[c]?.DeepClone();
    }

    public static DateTime? Data(JsonNode? n) =>
        DateTime.TryParse(Txt(n), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Calendar quarter (1-4) of a date.</summary>
    public static int Trimestre(DateTime d) => (d.Month - 1) / 3 + 1;

    /// <summary>part·100/total, 0 when there is no total.</summary>
    public static double Pct(int parte, int total) => total > 0 ? parte * 100.0 / total : 0;
}
