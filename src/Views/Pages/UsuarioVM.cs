/*
 * Extends a user DTO with read-only values computed for display: initials, a current-user badge,
 * role and status chip brushes, search text and a last-access label. Last-access text is parsed to
 * local time by ParseDate, then shown by FormatDate as a relative or plain date. ResolvePhotoUrl
 * and LoadAvatarImage turn a stored photo path into a frozen bitmap, while AvatarImage reads
 * through AvatarCache.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EBD_Ixvito.Models;
using EBD_Ixvito.Services;

namespace EBD_Ixvito.Views.Pages;

/// <summary>
/// item de usuario com campos derivados para binding:
/// iniciais do nome e visibilidade do badge "voce" quando eh o usuario logado.
/// </summary>
public class UsuarioVM : UsuarioDto
{
    /// <summary>
    /// Shared by every instance; the 15-second timeout caps how long a synchronous avatar download
    /// can block its caller.
    /// </summary>
    private static readonly HttpClient _avatarHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    public bool IsCurrentUser { get; set; }
    public Visibility CurrentBadgeVisibility =>
        IsCurrentUser ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Takes the first letter of up to two space-separated words, upper-cased: "ana lima souza"
    /// gives "AL"; an empty name gives "".
    /// </summary>
    public string Iniciais => string.Join("", Nome
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2).Select(p => p[..1].ToUpper()));

    public ImageSource? AvatarImage => AvatarCache.Get(FotoPerfilUrl ?? FotoPerfil);

    public string StatusLabel => Ativo ? "Ativo" : "Inativo";

    public DateTime? UltimoAcessoDate => ParseDate(UltimoAcesso);
    public string UltimoAcessoLabel => FormatDate(UltimoAcessoDate);

    public string SearchBlob => $"{Nome} {Email} {PerfilLabel} {ClasseNome}".ToLowerInvariant();

    public Brush PerfilChipBackground => Perfil switch
    {
        "ADMIN"      => BrushFrom("#F3E8FF"),
        "SECRETARIO" => BrushFrom("#FFEDD5"),
        "PROFESSOR"  => BrushFrom("#E8EEFF"),
        "TESOUREIRO" => BrushFrom("#DCFCE7"),
        _            => BrushFrom("#E5EAF0"),
    };

    public Brush PerfilChipForeground => Perfil switch
    {
        "ADMIN"      => BrushFrom("#7E22CE"),
        "SECRETARIO" => BrushFrom("#C2410C"),
        "PROFESSOR"  => BrushFrom("#1D4ED8"),
        "TESOUREIRO" => BrushFrom("#15803D"),
        _            => BrushFrom("#334155"),
    };

    public Brush StatusChipBackground => Ativo ? BrushFrom("#DCFCE7") : BrushFrom("#FEE2E2");

    public Brush StatusChipForeground => Ativo ? BrushFrom("#15803D") : BrushFrom("#B91C1C");

    public Brush StatusDotBrush => Ativo ? BrushFrom("#16A34A") : BrushFrom("#EF4444");

    public static string? ResolvePhotoUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim();
        // Absolute URIs pass unchanged; a leading slash is joined to the API's scheme, host and
        // port, so "/fotos/a.png" drops the base address's path.
        if (Uri.TryCreate(raw, UriKind.Absolute, out _))
            return raw;
        if (raw.StartsWith("/"))
            return ApiService.Instance.BaseAddress.GetLeftPart(UriPartial.Authority) + raw;
        return raw;
    }

    public static ImageSource? LoadAvatarImage(string? raw)
    {
        var source = ResolvePhotoUrl(raw);
        if (string.IsNullOrWhiteSpace(source)) return null;

        try
        {
            // An existing file is read from disk; anything else is downloaded on the thread pool
            // and waited on, which blocks the calling thread until done or timed out.
            var bytes = File.Exists(source)
                ? File.ReadAllBytes(Path.GetFullPath(source))
                : Task.Run(() => _avatarHttp.GetByteArrayAsync(source)).GetAwaiter().GetResult();

            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole stream inside EndInit, and Freeze lets the bitmap be used
            // from threads other than the one that built it.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch
        {
            return null;
        }
    }

    private static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Text carrying an offset is honoured; text without one is read as UTC, then converted to
        // local time.
        if (DateTimeOffset.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var offset))
            return offset.ToLocalTime().DateTime;
        if (DateTime.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var utcLike))
            return utcLike.ToLocalTime();
        // Fallback parses with the current culture and still treats the result as UTC.
        if (DateTime.TryParse(value, out var parsed))
        {
            var utc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            return utc.ToLocalTime();
        }

        return null;
    }

    private static string FormatDate(DateTime? value)
    {
        if (value == null) return "Sem registro";
        var d = value.Value;
        // Today and yesterday show a word plus the time; older values show the date alone.
        if (d.Date == DateTime.Today) return $"Hoje, {d:HH:mm}";
        if (d.Date == DateTime.Today.AddDays(-1)) return $"Ontem, {d:HH:mm}";
        return d.ToString("dd/MM/yyyy");
    }

    private static Brush BrushFrom(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
