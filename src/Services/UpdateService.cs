namespace MarkupDesk.Services;

internal sealed class UpdateSettings
{
    public bool CheckOnStartup { get; set; } = true;
    public string FeedUrl { get; set; } = string.Empty;
}

internal sealed record UpdateInfo(string Version, string ReleaseNotes, Uri DownloadUrl);

internal sealed class UpdateNotConfiguredException : Exception
{
}

internal static class UpdateService
{
    public static UpdateSettings GetSettings() => throw new NotImplementedException();
    public static void SaveSettings(UpdateSettings settings) => throw new NotImplementedException();
    public static Task<UpdateInfo?> CheckAsync() => throw new NotImplementedException();
    public static Task<string> DownloadAsync(UpdateInfo update) => throw new NotImplementedException();
    public static void StartUpdate(string path) => throw new NotImplementedException();
}
