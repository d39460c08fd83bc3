// Part of the stand-in for the EBD Ixvito REST server: the update feed, the XML that
// stubs/AutoUpdater.NET reads (`?request=update`, public).
using System.Xml.Linq;

namespace ApiServer;

public static class RotasAtualizacao
{
    /// <summary>The version on offer: the one the program in this repository builds as, so the
    /// client finds itself up to date.</summary>
    const string VersaoPublicada = "1.0.0.0";

    [Rota("GET", "update", Publica = true)]
    static Resposta Feed(Pedido p) => new(200, new XElement("item",
        new XElement("version", VersaoPublicada),
        new XElement("url", p.Url($"/uploads/EBD_Ixvito-{VersaoPublicada}.zip")),
        new XElement("changelog", $"Versão {VersaoPublicada} do EBD Ixvito.")));
}
