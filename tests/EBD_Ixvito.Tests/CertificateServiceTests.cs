/*
 * Exercises the template store. The default "Modelo de conclusao" is already listed, with the
 * student-name placeholder and a thumbnail. A modified clone saved under a new path is listed and
 * reloads with the same id, rotation and texts. Deleting it removes it from the listing along with
 * its thumbnail, while the default remains.
 */
using EBD_Ixvito.Data;
using EBD_Ixvito.Models;
using Xunit;

namespace EBD_Ixvito.Tests;

public class CertificateServiceTests
{
    [Fact]
    public void Modelos_sao_salvos_listados_lidos_e_excluidos_e_o_padrao_ja_vem_na_pasta()
    {
        var padrao = Assert.Single(CertificateService.ListTemplates(), t => t.Name == "Modelo de conclusao");
        Assert.Contains(padrao.Elements, e => e.Text == "{{nome_aluno}}");
        Assert.True(File.Exists(CertificateService.ThumbnailPath(padrao.FilePath!)));

        // As CertificadosPage.BtnDuplicarModelo_Click saves a copy.
        var copia = padrao.Clone();
        // A fresh Id keeps the copy distinct from the default it was cloned from.
        copia.Id = Guid.NewGuid().ToString("N");
        copia.Name = "Batismo - copia";
        copia.Elements[0].Rotation = 12;
        var path = Path.Combine(CertificateService.ModelsDir, "Batismo - copia.ebdcert.json");
        // Saving also writes the thumbnail checked below.
        CertificateService.SaveTemplate(copia, path);

        var listado = Assert.Single(CertificateService.ListTemplates(), t => t.FilePath == path);
        Assert.Equal("Batismo - copia", listado.Name);
        Assert.True(File.Exists(CertificateService.ThumbnailPath(path)));
        var lido = CertificateService.LoadTemplate(path);
        Assert.Equal(copia.Id, lido.Id);
        Assert.Equal(12, lido.Elements[0].Rotation);
        Assert.Equal(copia.Elements.Select(e => e.Text), lido.Elements.Select(e => e.Text));

        CertificateService.DeleteTemplate(path);
        Assert.DoesNotContain(CertificateService.ListTemplates(), t => t.FilePath == path);
        Assert.False(File.Exists(CertificateService.ThumbnailPath(path)));
        Assert.Contains(CertificateService.ListTemplates(), t => t.Name == "Modelo de conclusao");
    }
}
