/*
 * Describes a certificate layout as JSON data. A template holds the canvas size, the background
 * and a list of elements, and each element carries its own box, text or variable, image source,
 * font, colours, shape and image-placement settings. JsonProperty maps every serialized property
 * to a snake_case key. Newtonsoft keeps the initializer value of any key missing from the file, so
 * a partial file still loads with the defaults below. ShapePoints turns an element's ShapeKind
 * string into a polygon in 0..1 coordinates, and CertificateRecipient is a separate container for
 * per-recipient values.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EBD_Ixvito.Models
{
    public class CertificateTemplate
    {
        /// <summary>
        /// Each new instance gets a fresh 32-character hex GUID (format N, no hyphens). When the
        /// object is loaded from JSON, the stored id replaces it, so Clone keeps the same Id.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [JsonProperty("name")]
        public string Name { get; set; } = "Modelo de conclusao";

        [JsonProperty("description")]
        public string Description { get; set; } = "Certificado premium da EBD.";

        [JsonProperty("width")]
        public double Width { get; set; } = 1600;

        [JsonProperty("height")]
        public double Height { get; set; } = 1131;

        [JsonProperty("background_color")]
        public string BackgroundColor { get; set; } = "#FFFDF6";

        [JsonProperty("background_image")]
        public string? BackgroundImage { get; set; }

        /// <summary>
        /// The list starts empty and non-null. By default Newtonsoft adds JSON items into this
        /// existing list, so a loaded template holds only the file's elements. A file without the
        /// key gives an empty list.
        /// </summary>
        [JsonProperty("elements")]
        public List<CertificateElement> Elements { get; set; } = new List<CertificateElement>();

        /// <summary>
        /// This value is excluded from JSON, so a serialize and deserialize round trip drops it,
        /// and Clone copies it back by hand.
        /// </summary>
        [JsonIgnore]
        public string? FilePath { get; set; }

        public CertificateTemplate Clone()
        {
            // Makes a deep copy by a JSON round trip: the clone gets a new Elements list and new
            // element objects, so editing it leaves the source untouched. Ids and every serialized
            // value come across unchanged.
            var clone = JsonConvert.DeserializeObject<CertificateTemplate>(JsonConvert.SerializeObject(this))
                        ?? new CertificateTemplate();
            clone.FilePath = FilePath;
            return clone;
        }
    }

    /// <summary>
    /// Type, ShapeKind, ImageFit, FontWeight, FontStyle and HorizontalAlignment are plain strings,
    /// and nothing in this class checks them against a fixed set of values.
    /// </summary>
    public class CertificateElement
    {
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [JsonProperty("type")]
        public string Type { get; set; } = "TEXT";

        [JsonProperty("variable")]
        public string? Variable { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; } = "";

        [JsonProperty("image_path")]
        public string? ImagePath { get; set; }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("width")]
        public double Width { get; set; } = 420;

        [JsonProperty("height")]
        public double Height { get; set; } = 80;

        [JsonProperty("font_family")]
        public string FontFamily { get; set; } = "Roboto";

        [JsonProperty("font_size")]
        public double FontSize { get; set; } = 34;

        [JsonProperty("font_weight")]
        public string FontWeight { get; set; } = "Normal";

        [JsonProperty("font_style")]
        public string FontStyle { get; set; } = "Normal";

        [JsonProperty("foreground")]
        public string Foreground { get; set; } = "#0B1B31";

        [JsonProperty("background")]
        public string Background { get; set; } = "#00FFFFFF";

        [JsonProperty("border_color")]
        public string BorderColor { get; set; } = "#00FFFFFF";

        [JsonProperty("border_thickness")]
        public double BorderThickness { get; set; }

        [JsonProperty("corner_radius")]
        public double CornerRadius { get; set; }

        /// <summary>
        /// ShapePoints.For has no case for RECTANGLE, so it returns null for this default, as it
        /// does for any kind it does not list.
        /// </summary>
        [JsonProperty("shape_kind")]
        public string ShapeKind { get; set; } = "RECTANGLE";

        [JsonProperty("opacity")]
        public double Opacity { get; set; } = 1;

        [JsonProperty("rotation")]
        public double Rotation { get; set; }

        [JsonProperty("image_fit")]
        public string ImageFit { get; set; } = "CONTAIN";

        [JsonProperty("image_scale")]
        public double ImageScale { get; set; } = 1;

        [JsonProperty("image_offset_x")]
        public double ImageOffsetX { get; set; }

        [JsonProperty("image_offset_y")]
        public double ImageOffsetY { get; set; }

        [JsonProperty("flip_x")]
        public bool FlipX { get; set; }

        [JsonProperty("flip_y")]
        public bool FlipY { get; set; }

        [JsonProperty("horizontal_alignment")]
        public string HorizontalAlignment { get; set; } = "Center";
    }

    /// <summary>
    /// Pontos normalizados (0.0 a 1.0) das formas de polígono do canvas de
    /// certificado.
    /// </summary>
    public static class ShapePoints
    {
        // -- triângulo
        public static readonly (double X, double Y)[] Triangle = { (0.50, 0.00), (1.00, 1.00), (0.00, 1.00) };
        // -- losango
        public static readonly (double X, double Y)[] Diamond = { (0.50, 0.00), (1.00, 0.50), (0.50, 1.00), (0.00, 0.50) };
        // -- pentágono
        public static readonly (double X, double Y)[] Pentagon = { (0.50, 0.00), (1.00, 0.38), (0.82, 1.00), (0.18, 1.00), (0.00, 0.38) };
        // -- hexágono
        public static readonly (double X, double Y)[] Hexagon = { (0.25, 0.00), (0.75, 0.00), (1.00, 0.50), (0.75, 1.00), (0.25, 1.00), (0.00, 0.50) };
        // -- paralelogramo
        public static readonly (double X, double Y)[] Parallelogram = { (0.25, 0.00), (1.00, 0.00), (0.75, 1.00), (0.00, 1.00) };
        // -- seta (arrow)
        public static readonly (double X, double Y)[] Arrow = {
            (0.00, 0.30), (0.60, 0.30), (0.60, 0.00), (1.00, 0.50), (0.60, 1.00), (0.60, 0.70), (0.00, 0.70)
        };
        // -- cruz
        public static readonly (double X, double Y)[] Cross = {
            (0.35, 0.00), (0.65, 0.00), (0.65, 0.35), (1.00, 0.35), (1.00, 0.65), (0.65, 0.65), (0.65, 1.00),
            (0.35, 1.00), (0.35, 0.65), (0.00, 0.65), (0.00, 0.35), (0.35, 0.35)
        };

        /// <summary>Estrela de N pontas (padrão 5) como polígono de (X, Y).</summary>
        public static (double X, double Y)[] Star(int points = 5, double innerRatio = 0.45)
        {
            // Two vertices per point, alternating between the outer and inner radius; points of 0
            // gives an empty array.
            var result = new (double, double)[points * 2];
            for (int i = 0; i < points * 2; i++)
            {
                // Even indices lie on the outer radius 1.0 and odd indices lie on innerRatio,
                // which produces the star's notches.
                double radius = i % 2 == 0 ? 1.0 : innerRatio;
                // The first vertex starts at -π/2, and each step adds π/points, so with 5 points
                // the step is 36° and the vertices sit at -90°, -54°, -18° and so on.
                double angle = -Math.PI / 2 + i * Math.PI / points;
                // Maps the unit circle into the 0..1 box around the centre 0.5 with half-size 0.5.
                // For example, i=0 gives (0.5, 0.0), the top-centre point where Triangle also
                // starts. With innerRatio 0.45, i=1 at -54° gives (0.5+0.225·0.588,
                // 0.5−0.225·0.809) ≈ (0.632, 0.318).
                result[i] = (0.5 + radius * Math.Cos(angle) * 0.5, 0.5 + radius * Math.Sin(angle) * 0.5);
            }
            return result;
        }

        /// <summary>
        /// Retorna o polígono (X, Y) de uma forma de certificado, ou null para
        /// as formas sem polígono (ex.: retângulo).
        /// </summary>
        public static (double X, double Y)[]? For(string shapeKind) => shapeKind switch
        {
            "TRIANGLE" => Triangle,
            "DIAMOND" => Diamond,
            "PENTAGON" => Pentagon,
            "HEXAGON" => Hexagon,
            "PARALLELOGRAM" => Parallelogram,
            "ARROW" => Arrow,
            "CROSS" => Cross,
            "STAR" => Star(5),
            _ => null,
        };
    }

    /// <summary>
    /// Unlike the template types, this class has no JSON attributes. Its strings default to empty
    /// instead of null, and Aluno may be null.
    /// </summary>
    public class CertificateRecipient
    {
        public string Nome { get; set; } = "";
        public string Classe { get; set; } = "";
        public string Professor { get; set; } = "";
        public AlunoDto? Aluno { get; set; }
    }
}
