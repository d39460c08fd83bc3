/*
 * Resolves avatar references to a loadable source and keeps one ImageSource per resolved string in
 * a shared concurrent dictionary. Get returns the cached image, or builds a BitmapImage and stores
 * it; Invalidate resolves the same way, so callers pass the same raw value they gave Get.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EBD_Ixvito.Services;

/// <summary>
/// Cache em memória de avatares. Aceita URL http(s) absoluta, URL relativa
/// do backend (ex.: <c>/uploads/avatars/x.webp</c>) ou caminho local.
/// Sem cache em disco.
/// </summary>
public static class AvatarCache
{
    private static string ApiBase => ApiService.Instance.BaseAddress.GetLeftPart(UriPartial.Authority);
    private static readonly ConcurrentDictionary<string, ImageSource> _mem = new();

    public static string ResolveUrl(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();

        if (File.Exists(raw)) return raw;
        if (Uri.TryCreate(raw, UriKind.Absolute, out _)) return raw;
        // Checked after the file and absolute-URI tests, so "/uploads/a.webp" becomes ApiBase plus
        // that path.
        if (raw.StartsWith("/")) return ApiBase + raw;
        return raw;
    }

    public static ImageSource Get(string raw)
    {
        var src = ResolveUrl(raw);
        if (string.IsNullOrWhiteSpace(src)) return null;
        if (_mem.TryGetValue(src, out var cached)) return cached;

        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();

            if (File.Exists(src))
            {
                // OnLoad decodes the whole file during EndInit, and Freeze lets other threads use
                // it.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.UriSource = new Uri(Path.GetFullPath(src), UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();
            }
            else
            {
                bmp.UriSource = new Uri(src, UriKind.Absolute);
                bmp.EndInit();
                // Not frozen while downloading; a failed download evicts the entry so a later Get
                // retries.
                bmp.DownloadFailed += (_, _) => _mem.TryRemove(src, out _);
            }

            _mem[src] = bmp;
            return bmp;
        }
        catch
        {
            // Failures are not cached, so the next call tries again.
            return null;
        }
    }

    public static void Invalidate(string raw)
    {
        var src = ResolveUrl(raw);
        if (!string.IsNullOrWhiteSpace(src)) _mem.TryRemove(src, out _);
    }
}
