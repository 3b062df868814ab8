namespace MarkupDesk.Services;

internal sealed record HelpImportOptions(string SourcePath, string DestinationPath, bool SplitFiles, bool CopyImages);

internal sealed record HelpImportResult(int TopicCount, string PrimaryOutputPath);

internal static class WindowsHelpImportService
{
    public static Task<HelpImportResult> ImportAsync(HelpImportOptions options) => throw new NotImplementedException();
}
