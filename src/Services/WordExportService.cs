namespace MarkupDesk.Services;

internal static class WordExportService
{
    public static void Export(string markdown, string targetPath, string? sourcePath) => throw new NotImplementedException();
}
