// Stand-in for the AutoUpdater.NET package (namespace AutoUpdaterDotNET), which no registry here
// serves: only the members src/Services/UpdateService.cs uses. Start downloads the XML feed at the
// URL (<item><version/><url/><changelog/></item>), compares its version with the running
// program's and raises CheckForUpdateEvent before it returns (the program checks synchronously
// and handles the event itself); ShowUpdateForm offers the download. The reminder, skip,
// elevation, error-report and Synchronous settings are kept as set, but this form only asks
// "download now or later" and stores no reminder.
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Xml.Linq;

namespace AutoUpdaterDotNET;

public enum RemindLaterFormat { Minutes, Hours, Days }

public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

public class UpdateInfoEventArgs : EventArgs
{
    /// <summary>Why the feed could not be read; null when it was.</summary>
    public Exception? Error { get; set; }
    public bool IsUpdateAvailable { get; set; }
    /// <summary>The version the feed offers.</summary>
    public string? CurrentVersion { get; set; }
    public Version? InstalledVersion { get; set; }
    public string? DownloadURL { get; set; }
    public string? ChangelogURL { get; set; }
}

public static class AutoUpdater
{
    public static bool LetUserSelectRemindLater { get; set; }
    public static RemindLaterFormat RemindLaterTimeSpan { get; set; } = RemindLaterFormat.Days;
    public static int RemindLaterAt { get; set; } = 2;
    public static bool ShowSkipButton { get; set; } = true;
    public static bool ShowRemindLaterButton { get; set; } = true;
    public static bool RunUpdateAsAdmin { get; set; } = true;
    public static bool ReportErrors { get; set; }
    public static string AppTitle { get; set; } = Assembly.GetEntryAssembly()?.GetName().Name ?? "";
    public static bool Synchronous { get; set; }

    public static event CheckForUpdateEventHandler? CheckForUpdateEvent;

    public static void Start(string appCast)
    {
        // The download runs on the thread pool, so the wait on the UI thread cannot deadlock on
        // its own continuation.
        var args = Task.Run(() => Verificar(appCast)).GetAwaiter().GetResult();
        CheckForUpdateEvent?.Invoke(args);
    }

    private static async Task<UpdateInfoEventArgs> Verificar(string appCast)
    {
        var args = new UpdateInfoEventArgs
        {
            InstalledVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0)
        };
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var item = XDocument.Parse(await http.GetStringAsync(appCast)).Root
                       ?? throw new InvalidDataException("Feed de atualização vazio.");
            args.CurrentVersion = ((string?)item.Element("version"))?.Trim();
            args.DownloadURL = ((string?)item.Element("url"))?.Trim();
            args.ChangelogURL = ((string?)item.Element("changelog"))?.Trim();
            args.IsUpdateAvailable = Version.Parse(args.CurrentVersion ?? "") > args.InstalledVersion;
        }
        catch (Exception ex)
        {
            args.Error = ex;
        }
        return args;
    }

    /// <summary>Shows the offered and installed versions and, on "Sim", opens the download.</summary>
    public static void ShowUpdateForm(UpdateInfoEventArgs args)
    {
        var texto = $"Uma nova versão de {AppTitle} está disponível: {args.CurrentVersion} " +
                    $"(instalada: {args.InstalledVersion}).\n\n" +
                    (string.IsNullOrWhiteSpace(args.ChangelogURL) ? "" : $"Novidades: {args.ChangelogURL}\n\n") +
                    "Deseja baixar a atualização agora?";
        if (System.Windows.MessageBox.Show(texto, AppTitle, System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information) == System.Windows.MessageBoxResult.Yes &&
            !string.IsNullOrWhiteSpace(args.DownloadURL))
            Process.Start(new ProcessStartInfo(args.DownloadURL) { UseShellExecute = true });
    }
}
