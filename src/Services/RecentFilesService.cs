using System.IO;

namespace MarkupDesk.Services;

/// <summary>
/// The recently opened files, newest first, kept one path a line in the user's application data
/// folder so the menu survives a restart.
/// </summary>
internal static class RecentFilesService
{
    private const int MaxFiles = 10;

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MarkupDesk", "recent-files.txt");

    /// <summary>
    /// A missing or unreadable file counts as an empty list.
    /// </summary>
    public static List<string> GetFiles()
    {
        try { return File.ReadAllLines(FilePath).Where(line => line.Length > 0).ToList(); }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// Paths compare case-insensitively, as on Windows, so reopening a file moves its entry to the
    /// top instead of adding it twice.
    /// </summary>
    public static void Add(string path)
    {
        var files = GetFiles();
        files.RemoveAll(file => string.Equals(file, path, StringComparison.OrdinalIgnoreCase));
        files.Insert(0, path);
        Save(files.Take(MaxFiles));
    }

    public static void Remove(string path)
    {
        var files = GetFiles();
        files.RemoveAll(file => string.Equals(file, path, StringComparison.OrdinalIgnoreCase));
        Save(files);
    }

    private static void Save(IEnumerable<string> files)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllLines(FilePath, files);
    }
}
