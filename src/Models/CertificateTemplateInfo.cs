/*
 * Describes one saved template for a list view: name, description, file path, last write time and
 * thumbnail path. Each read of Thumbnail decodes the PNG from disk again, with no caching. A blank
 * path, a missing, empty or unreadable file, or any decode error gives null instead of an
 * exception.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace EBD_Ixvito.Models
{
    public sealed record CertificateTemplateInfo(
        string Name,
        string Description,
        string Path,
        DateTime LastWrite,
        string ThumbnailPath)
    {
        // lê o PNG sob demanda, um por vez ao mostrar, em vez de todos na
        // criação da lista
        [Newtonsoft.Json.JsonIgnore]
        public BitmapImage? Thumbnail
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ThumbnailPath)) return null;
                try
                {
                    if (!File.Exists(ThumbnailPath)) return null;
                    // ReadAllBytes closes the file before decoding, so the file is not held open.
                    var imgBytes = File.ReadAllBytes(ThumbnailPath);
                    if (imgBytes.Length == 0) return null;

                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes everything at EndInit, so the MemoryStream is not needed
                    // afterwards.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    image.StreamSource = new MemoryStream(imgBytes);
                    image.EndInit();
                    // A frozen image can be used from any thread.
                    image.Freeze();
                    return image;
                }
                catch { return null; }
            }
        }
    }
}
