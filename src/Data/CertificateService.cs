using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;
using Newtonsoft.Json;

namespace EBD_Ixvito.Data
{
    /// <summary>
    /// Modelos de certificado: um arquivo *.ebdcert.json por modelo, com a miniatura PNG ao lado
    /// (mesmo nome, .png), em %LocalAppData%\EBD Ixvito\Certificados, junto das outras preferências.
    /// </summary>
    public static class CertificateService
    {
        private static readonly string Folder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EBD Ixvito", "Certificados");

        /// <summary>
        /// As variáveis que o programa preenche sozinho: as do destinatário, as dos campos da
        /// página e as da igreja. Qualquer outra {{variável}} de um modelo pede um campo próprio.
        /// </summary>
        public static readonly IReadOnlyList<CertificateVariable> Variables = new[]
        {
            new CertificateVariable("{{nome_aluno}}", "Nome do aluno"),
            new CertificateVariable("{{classe}}", "Classe"),
            new CertificateVariable("{{professor}}", "Professor"),
            new CertificateVariable("{{periodo}}", "Período"),
            new CertificateVariable("{{assinatura_1}}", "Assinatura 1"),
            new CertificateVariable("{{assinatura_2}}", "Assinatura 2"),
            new CertificateVariable("{{igreja_nome}}", "Nome da igreja"),
            new CertificateVariable("{{igreja_endereco}}", "Endereço da igreja"),
            new CertificateVariable("{{igreja_telefone}}", "Telefone da igreja"),
            new CertificateVariable("{{igreja_email}}", "E-mail da igreja")
        };

        /// <summary>Uma {{variável}}; o grupo 1 é o nome, com os espaços que tiver em volta.</summary>
        public static readonly Regex VariableRegex = new(@"\{\{([^{}]+)\}\}", RegexOptions.Compiled);

        /// <summary>
        /// Na primeira vez a pasta é criada já com o modelo padrão do programa.
        /// </summary>
        public static string ModelsDir
        {
            get
            {
                if (!Directory.Exists(Folder))
                {
                    Directory.CreateDirectory(Folder);
                    SaveTemplate(DefaultTemplate(), Path.Combine(Folder, "Modelo de conclusao.ebdcert.json"));
                }
                return Folder;
            }
        }

        /// <summary>Os modelos da pasta, por nome, cada um com o seu FilePath.</summary>
        public static List<CertificateTemplate> ListTemplates() =>
            Directory.GetFiles(ModelsDir, "*.ebdcert.json")
                .Select(LoadTemplate)
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

        public static CertificateTemplate LoadTemplate(string path)
        {
            var template = JsonConvert.DeserializeObject<CertificateTemplate>(File.ReadAllText(path)) ?? new CertificateTemplate();
            template.FilePath = path;
            return template;
        }

        /// <summary>Grava o modelo e a sua miniatura; o modelo passa a apontar para o arquivo.</summary>
        public static void SaveTemplate(CertificateTemplate template, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonConvert.SerializeObject(template, Formatting.Indented));
            template.FilePath = path;
            CertificadoPdfService.Miniatura(template, ThumbnailPath(path));
        }

        public static void DeleteTemplate(string path)
        {
            File.Delete(path);
            File.Delete(ThumbnailPath(path));
        }

        public static string ThumbnailPath(string path) => Path.ChangeExtension(path, ".png");

        /// <summary>
        /// Cópia do modelo com cada {{variável}} dos textos trocada pelo seu valor, procurado como
        /// "{{nome}}" sem os espaços de dentro; uma variável sem valor fica como está.
        /// </summary>
        public static CertificateTemplate Fill(CertificateTemplate template, IReadOnlyDictionary<string, string> values)
        {
            var copy = template.Clone();
            foreach (var element in copy.Elements)
                element.Text = VariableRegex.Replace(element.Text ?? "",
                    m => values.TryGetValue("{{" + m.Groups[1].Value.Trim() + "}}", out var value) ? value : m.Value);
            return copy;
        }

        /// <summary>O modelo que vem com o programa: moldura, título, aluno, classe e período, duas assinaturas.</summary>
        private static CertificateTemplate DefaultTemplate() => new()
        {
            Elements =
            {
                new() { Type = "SHAPE", X = 40, Y = 40, Width = 1520, Height = 1051, BorderColor = "#B98222", BorderThickness = 6, CornerRadius = 16 },
                new() { Text = "{{igreja_nome}}", X = 300, Y = 110, Width = 1000, Height = 50, FontSize = 28, FontWeight = "Bold", FontFamily = "Georgia" },
                new() { Text = "CERTIFICADO", X = 300, Y = 210, Width = 1000, Height = 120, FontSize = 84, FontWeight = "Bold", FontFamily = "Georgia", Foreground = "#1E3A8A" },
                new() { Text = "Certificamos que", X = 400, Y = 380, Width = 800, Height = 50, FontSize = 30 },
                new() { Text = "{{nome_aluno}}", X = 200, Y = 450, Width = 1200, Height = 100, FontSize = 64, FontWeight = "Bold", FontFamily = "Georgia", Foreground = "#B98222" },
                new() { Text = "concluiu a Escola Bíblica Dominical na classe {{classe}}, no período {{periodo}}.", X = 250, Y = 590, Width = 1100, Height = 110, FontSize = 32 },
                new() { Type = "SIGNATURE", Text = "{{assinatura_1}}", X = 250, Y = 880, Width = 450, Height = 60, FontSize = 26 },
                new() { Type = "SIGNATURE", Text = "{{assinatura_2}}", X = 900, Y = 880, Width = 450, Height = 60, FontSize = 26 }
            }
        };
    }
}
