using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace MarkupDesk.Services;

internal sealed class UpdateSettings
{
    public bool CheckOnStartup { get; set; } = true;
    public string FeedUrl { get; set; } = string.Empty;
}

internal sealed record UpdateInfo(string Version, string ReleaseNotes, Uri DownloadUrl);

/// <summary>
/// Thrown by CheckAsync while no feed address is set; the caller tells the user where to set one.
/// </summary>
internal sealed class UpdateNotConfiguredException : Exception
{
}

/// <summary>
/// Checks an update feed, a JSON manifest {"version", "releaseNotes", "downloadUrl"}, against the
/// running version, downloads the newer installer and starts it. The settings are kept as JSON in
/// the user's application data folder.
/// </summary>
internal static class UpdateService
{
    private sealed record Manifest(string Version, string ReleaseNotes, string DownloadUrl);

    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MarkupDesk", "update-settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static UpdateSettings GetSettings()
    {
        try { return JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(FilePath), Json) ?? new(); }
        catch (Exception) { return new(); }
    }

    public static void SaveSettings(UpdateSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Json));
    }

    /// <summary>
    /// Returns null unless the feed names a version newer than the running assembly's. A relative
    /// downloadUrl is resolved against the feed's address. A failed request throws.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var feed = GetSettings().FeedUrl.Trim();
        if (feed.Length == 0) throw new UpdateNotConfiguredException();
        var feedUri = new Uri(feed);
        var manifest = await Http.GetFromJsonAsync<Manifest>(feedUri, Json) ?? throw new InvalidDataException();
        // A manifest "1.0.0" parses with no revision and so sorts below the assembly's 1.0.0.0:
        // the same version never counts as newer.
        if (Version.Parse(manifest.Version) <= typeof(UpdateService).Assembly.GetName().Version) return null;
        return new UpdateInfo(manifest.Version, manifest.ReleaseNotes, new Uri(feedUri, manifest.DownloadUrl));
    }

    /// <summary>
    /// Saves the download under its own file name in a new temporary folder and returns the path.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo update)
    {
        using var response = await Http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var path = Path.Combine(Directory.CreateTempSubdirectory("MarkupDesk-").FullName, Path.GetFileName(update.DownloadUrl.LocalPath));
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file);
        return path;
    }

    public static void StartUpdate(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
