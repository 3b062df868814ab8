using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MarkupDesk.Services;

internal sealed record HelpImportOptions(string SourcePath, string DestinationPath, bool SplitFiles, bool CopyImages);

internal sealed record HelpImportResult(int TopicCount, string PrimaryOutputPath);

/// <summary>
/// Turns a compiled HTML Help file (.chm) into Markdown: Windows' hh.exe unpacks it into a
/// temporary folder, the table of contents (.hhc) gives the topics and their order, and
/// ReverseMarkdown converts each topic's HTML.
/// </summary>
internal static partial class WindowsHelpImportService
{
    private sealed record Topic(string Name, string Path);

    public static async Task<HelpImportResult> ImportAsync(HelpImportOptions options)
    {
        var temp = Path.Combine(Path.GetTempPath(), "MarkupDesk-help-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            // hh.exe's exit code says nothing useful; what it left in the folder is what counts.
            using (var hh = Process.Start(new ProcessStartInfo("hh") { ArgumentList = { "-decompile", temp, options.SourcePath } })!)
                await hh.WaitForExitAsync();
            var topics = ReadTopics(temp);
            if (topics.Count == 0) throw new InvalidOperationException(LocalizationService.T("HelpNoTopics"));
            return options.SplitFiles ? WriteSplit(topics, options) : WriteSingle(topics, options);
        }
        finally
        {
            Directory.Delete(temp, true);
        }
    }

    /// <summary>
    /// The .hhc's entries in document order, each file once; headings without a page are skipped.
    /// Without a .hhc, every .htm/.html file by path, named after the file.
    /// </summary>
    private static List<Topic> ReadTopics(string folder)
    {
        var hhc = Directory.EnumerateFiles(folder, "*.hhc", SearchOption.AllDirectories).FirstOrDefault();
        var topics = hhc == null
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Where(file => Path.GetExtension(file).ToLowerInvariant() is ".htm" or ".html")
                .Order(StringComparer.OrdinalIgnoreCase).Select(file => new Topic(Path.GetFileNameWithoutExtension(file), file))
            : SitemapObject().Matches(ReadText(hhc)).Select(entry =>
            {
                // An entry may carry a parameter twice; the first one counts.
                string Get(string name) => WebUtility.HtmlDecode(Param().Matches(entry.Value).FirstOrDefault(param => param.Groups[1].Value.Equals(name, StringComparison.OrdinalIgnoreCase))?.Groups[2].Value ?? "");
                return new Topic(Get("Name"), Resolve(folder, Get("Local")) ?? "");
            });
        return topics.Where(topic => File.Exists(topic.Path)).DistinctBy(topic => topic.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static HelpImportResult WriteSingle(List<Topic> topics, HelpImportOptions options)
    {
        var outputFolder = Path.GetDirectoryName(Path.GetFullPath(options.DestinationPath))!;
        var text = string.Join("\n\n", topics.Select(topic => $"# {topic.Name}\n\n{Convert(topic, null, outputFolder, options.CopyImages)}"));
        File.WriteAllText(options.DestinationPath, text + "\n");
        return new HelpImportResult(topics.Count, options.DestinationPath);
    }

    /// <summary>
    /// Each topic's file is named after its page; a second page of the same name, or one named
    /// index, gets a number so nothing overwrites another file or the index.
    /// </summary>
    private static HelpImportResult WriteSplit(List<Topic> topics, HelpImportOptions options)
    {
        Directory.CreateDirectory(options.DestinationPath);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "index" };
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var topic in topics)
        {
            var stem = Path.GetFileNameWithoutExtension(topic.Path);
            var name = stem;
            for (var i = 2; !used.Add(name); i++) name = $"{stem}-{i}";
            files[topic.Path] = name + ".md";
        }
        foreach (var topic in topics)
            File.WriteAllText(Path.Combine(options.DestinationPath, files[topic.Path]), $"# {topic.Name}\n\n{Convert(topic, files, options.DestinationPath, options.CopyImages)}\n");
        var index = Path.Combine(options.DestinationPath, "index.md");
        File.WriteAllLines(index, topics.Select(topic => $"- [{topic.Name}]({Uri.EscapeDataString(files[topic.Path])})"));
        return new HelpImportResult(topics.Count, index);
    }

    /// <summary>
    /// Links to other topics point at their .md files when there are some; with CopyImages, each
    /// image the page shows is copied to the images folder beside the output and its link points
    /// there. All other links stay as written.
    /// </summary>
    private static string Convert(Topic topic, Dictionary<string, string>? files, string outputFolder, bool copyImages)
    {
        var folder = Path.GetDirectoryName(topic.Path)!;
        var html = Link().Replace(ReadText(topic.Path), match =>
        {
            var target = Resolve(folder, match.Groups[3].Value);
            if (target == null) return match.Value;
            var isImage = match.Groups[1].Value.Equals("src", StringComparison.OrdinalIgnoreCase);
            string? link = null;
            if (!isImage && files != null && files.TryGetValue(target, out var file)) link = file;
            if (isImage && copyImages && File.Exists(target))
            {
                Directory.CreateDirectory(Path.Combine(outputFolder, "images"));
                File.Copy(target, Path.Combine(outputFolder, "images", Path.GetFileName(target)), true);
                link = "images/" + Path.GetFileName(target);
            }
            return link == null ? match.Value : $"{match.Groups[1].Value}=\"{Uri.EscapeDataString(link).Replace("%2F", "/")}\"";
        });
        return new ReverseMarkdown.Converter().Convert(html).Trim();
    }

    /// <summary>
    /// A page-relative link as a full path; null for anchors in the page and links with a scheme
    /// (http:, mailto:, ms-its: …).
    /// </summary>
    private static string? Resolve(string folder, string link)
    {
        var path = Uri.UnescapeDataString(link.Split('#')[0]);
        return path.Length == 0 || link.Contains(':') ? null : Path.GetFullPath(Path.Combine(folder, path));
    }

    /// <summary>
    /// Help files are often in the Windows ANSI code page rather than UTF-8; what isn't valid UTF-8
    /// is read as Latin-1, which keeps umlauts.
    /// </summary>
    private static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
    }

    [GeneratedRegex(@"<object\b.*?</object>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex SitemapObject();

    [GeneratedRegex(@"<param\s+name\s*=\s*""([^""]*)""\s+value\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase)]
    private static partial Regex Param();

    [GeneratedRegex(@"\b(href|src)\s*=\s*([""'])(.*?)\2", RegexOptions.IgnoreCase)]
    private static partial Regex Link();
}
