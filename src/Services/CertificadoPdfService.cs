using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EBD_Ixvito.Data;
using EBD_Ixvito.Models;
using SkiaSharp;

namespace EBD_Ixvito.Services;

/// <summary>
/// Desenha os modelos de certificado com SkiaSharp, como o editor os mostra: o PDF dos
/// certificados (uma página por destinatário) e a miniatura PNG da lista de modelos.
/// Coordenadas e tamanhos são as unidades do modelo; cores no formato do WPF (#RRGGBB,
/// #AARRGGBB) e gradientes "linear(c1,c2)" / "radial(c1,c2)".
/// </summary>
public static class CertificadoPdfService
{
    /// <summary>O coração (CertificateShapeKind.Heart) numa caixa de 0 a 1; ShapePoints só tem polígonos.</summary>
    public const string Coracao = "M0.5,1 C0.15,0.72 0,0.5 0,0.3 C0,0.12 0.13,0 0.28,0 C0.38,0 0.46,0.05 0.5,0.15 " +
                                  "C0.54,0.05 0.62,0 0.72,0 C0.87,0 1,0.12 1,0.3 C1,0.5 0.85,0.72 0.5,1 Z";

    /// <summary>A página tem a largura do A4 deitado (842 pt) e a proporção do modelo.</summary>
    private const float LarguraPagina = 842f;

    /// <summary>
    /// Uma página por destinatário: as variáveis comuns (período, assinaturas, igreja, campos do
    /// modelo) mais as do destinatário, {{nome_aluno}}, {{classe}} e {{professor}}.
    /// </summary>
    public static void Gerar(string caminho, CertificateTemplate modelo, IEnumerable<CertificateRecipient> destinatarios,
        IReadOnlyDictionary<string, string> variaveis)
    {
        var escala = LarguraPagina / (float)modelo.Width;
        using var stream = new SKFileWStream(caminho);
        using var pdf = SKDocument.CreatePdf(stream);
        foreach (var d in destinatarios)
        {
            var valores = new Dictionary<string, string>(variaveis, StringComparer.OrdinalIgnoreCase)
            {
                ["{{nome_aluno}}"] = d.Nome,
                ["{{classe}}"] = d.Classe,
                ["{{professor}}"] = d.Professor
            };
            var canvas = pdf.BeginPage(LarguraPagina, (float)modelo.Height * escala);
            canvas.Scale(escala);
            Desenhar(canvas, CertificateService.Fill(modelo, valores));
            pdf.EndPage();
        }
        pdf.Close();
    }

    /// <summary>A miniatura da lista: o modelo com as variáveis à vista, 320 px de largura.</summary>
    public static void Miniatura(CertificateTemplate modelo, string caminho)
    {
        var escala = 320f / (float)modelo.Width;
        using var surface = SKSurface.Create(new SKImageInfo(320, Math.Max(1, (int)Math.Round(modelo.Height * escala))));
        surface.Canvas.Clear(SKColors.White);
        surface.Canvas.Scale(escala);
        Desenhar(surface.Canvas, modelo);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 90);
        using var file = File.Create(caminho);
        data.SaveTo(file);
    }

    private static void Desenhar(SKCanvas canvas, CertificateTemplate modelo)
    {
        var area = SKRect.Create((float)modelo.Width, (float)modelo.Height);
        canvas.Save();
        canvas.ClipRect(area);
        using (var fundo = Tinta(modelo.BackgroundColor, area))
            canvas.DrawRect(area, fundo);
        if (!string.IsNullOrWhiteSpace(modelo.BackgroundImage) && File.Exists(modelo.BackgroundImage))
            Imagem(canvas, modelo.BackgroundImage, area, "COVER");
        // A lista vai da camada de baixo para a de cima.
        foreach (var el in modelo.Elements)
        {
            var r = SKRect.Create((float)el.X, (float)el.Y, (float)el.Width, (float)el.Height);
            var salvo = canvas.Save();
            canvas.RotateDegrees((float)el.Rotation, r.MidX, r.MidY);
            if (el.Opacity < 1)
            {
                using var camada = new SKPaint { Color = SKColors.Black.WithAlpha((byte)(Math.Clamp(el.Opacity, 0, 1) * 255)) };
                canvas.SaveLayer(camada);
            }
            switch (el.Type)
            {
                case "SHAPE": Forma(canvas, el, r); break;
                case "IMAGE":
                    if (!string.IsNullOrWhiteSpace(el.ImagePath) && File.Exists(el.ImagePath)) Imagem(canvas, el.ImagePath, r, el.ImageFit);
                    break;
                default: Texto(canvas, el, r); break;
            }
            canvas.RestoreToCount(salvo);
        }
        canvas.Restore();
    }

    private static void Forma(SKCanvas canvas, CertificateElement el, SKRect r)
    {
        using var path = new SKPath();
        switch (el.ShapeKind)
        {
            case "ELLIPSE": path.AddOval(r); break;
            case "LINE": path.MoveTo(r.Left, r.MidY); path.LineTo(r.Right, r.MidY); break;
            case "HEART":
                path.AddPath(SKPath.ParseSvgPathData(Coracao), SKMatrix.CreateScaleTranslation(r.Width, r.Height, r.Left, r.Top));
                break;
            default:
                if (ShapePoints.For(el.ShapeKind) is { } pontos)
                    path.AddPoly(pontos.Select(p => new SKPoint(r.Left + (float)p.X * r.Width, r.Top + (float)p.Y * r.Height)).ToArray());
                else
                    path.AddRoundRect(r, (float)el.CornerRadius, (float)el.CornerRadius);
                break;
        }
        if (el.ShapeKind != "LINE")
            using (var fill = Tinta(el.Background, r)) canvas.DrawPath(path, fill);
        if (el.BorderThickness > 0)
            using (var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)el.BorderThickness, Color = Cor(el.BorderColor) })
                canvas.DrawPath(path, stroke);
    }

    /// <summary>
    /// TEXT e SIGNATURE: fundo e borda da caixa, texto quebrado na largura e centrado na altura.
    /// A assinatura leva a linha no alto da caixa, na cor do texto.
    /// </summary>
    private static void Texto(SKCanvas canvas, CertificateElement el, SKRect r)
    {
        using (var fundo = Tinta(el.Background, r))
            canvas.DrawRoundRect(r, (float)el.CornerRadius, (float)el.CornerRadius, fundo);
        using var tinta = new SKPaint { IsAntialias = true, Color = Cor(el.Foreground), StrokeWidth = 2 };
        if (el.Type == "SIGNATURE")
            canvas.DrawLine(r.Left, r.Top + 1, r.Right, r.Top + 1, tinta);
        else if (el.BorderThickness > 0)
            using (var borda = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)el.BorderThickness, Color = Cor(el.BorderColor) })
                canvas.DrawRoundRect(r, (float)el.CornerRadius, (float)el.CornerRadius, borda);

        var estilo = new SKFontStyle(el.FontWeight.Contains("Bold", StringComparison.OrdinalIgnoreCase) ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal, el.FontStyle == "Italic" ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        using var face = SKTypeface.FromFamilyName(el.FontFamily, estilo) ?? SKTypeface.Default;
        using var font = new SKFont(face, (float)el.FontSize);
        var linhas = Quebrar(el.Text ?? "", r.Width, font);
        font.GetFontMetrics(out var m);
        var y = r.MidY - linhas.Count * font.Spacing / 2 - m.Ascent;
        foreach (var linha in linhas)
        {
            var largura = font.MeasureText(linha);
            var x = el.HorizontalAlignment switch { "Left" => r.Left, "Right" => r.Right - largura, _ => r.MidX - largura / 2 };
            canvas.DrawText(linha, x, y, SKTextAlign.Left, font, tinta);
            if (el.FontStyle == "Underline")
                canvas.DrawLine(x, y + font.Size * 0.12f, x + largura, y + font.Size * 0.12f, tinta);
            y += font.Spacing;
        }
    }

    /// <summary>Quebra por palavras na largura; uma palavra maior que a largura fica sozinha na linha.</summary>
    private static List<string> Quebrar(string texto, float largura, SKFont font)
    {
        var linhas = new List<string>();
        foreach (var paragrafo in texto.Replace("\r", "").Split('\n'))
        {
            var atual = "";
            foreach (var palavra in paragrafo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var teste = atual.Length == 0 ? palavra : atual + " " + palavra;
                if (atual.Length > 0 && font.MeasureText(teste) > largura) { linhas.Add(atual); atual = palavra; }
                else atual = teste;
            }
            linhas.Add(atual);
        }
        return linhas;
    }

    /// <summary>CONTAIN cabe inteira, COVER cobre e corta, STRETCH distorce para a caixa.</summary>
    private static void Imagem(SKCanvas canvas, string caminho, SKRect r, string ajuste)
    {
        using var bitmap = SKBitmap.Decode(caminho);
        if (bitmap == null) return;
        var destino = r;
        if (ajuste != "STRETCH")
        {
            var s = ajuste == "COVER" ? Math.Max(r.Width / bitmap.Width, r.Height / bitmap.Height) : Math.Min(r.Width / bitmap.Width, r.Height / bitmap.Height);
            destino = SKRect.Create(r.MidX - bitmap.Width * s / 2, r.MidY - bitmap.Height * s / 2, bitmap.Width * s, bitmap.Height * s);
        }
        using var image = SKImage.FromBitmap(bitmap);
        canvas.Save();
        canvas.ClipRect(r);
        canvas.DrawImage(image, destino, new SKSamplingOptions(SKFilterMode.Linear));
        canvas.Restore();
    }

    private static SKPaint Tinta(string? spec, SKRect area)
    {
        var paint = new SKPaint { IsAntialias = true };
        var g = Regex.Match(spec ?? "", @"^\s*(linear|radial)\(\s*([^,]+?)\s*,\s*([^,)]+?)\s*[,)]", RegexOptions.IgnoreCase);
        if (!g.Success)
        {
            paint.Color = Cor(spec);
            return paint;
        }
        var cores = new[] { Cor(g.Groups[2].Value), Cor(g.Groups[3].Value) };
        paint.Shader = g.Groups[1].Value.Equals("radial", StringComparison.OrdinalIgnoreCase)
            ? SKShader.CreateRadialGradient(new SKPoint(area.MidX, area.MidY), area.Width / 2, cores, null, SKShaderTileMode.Clamp,
                SKMatrix.CreateScale(1, area.Height / area.Width, area.MidX, area.MidY))
            : SKShader.CreateLinearGradient(new SKPoint(area.Left, area.MidY), new SKPoint(area.Right, area.MidY), cores, SKShaderTileMode.Clamp);
        return paint;
    }

    /// <summary>Cor que não se lê fica transparente, como no editor.</summary>
    private static SKColor Cor(string? hex) => SKColor.TryParse(hex?.Trim(), out var c) ? c : SKColors.Transparent;
}
