/*
 * Imports a compiled help file into Markdown, either as one file or as an index plus one file per
 * topic. Both success cases read the same sample file, and the order of its table of contents sets
 * the order of the output. The third case shows that a file with no help content throws. The stub
 * tools are found by walking up from the test output folder, and they are put first on PATH before
 * any test in the class runs.
 */
using MarkupDesk.Services;

namespace MarkupDesk.Tests;

/// <summary>
/// Data/help.chm holds two topics in its table of contents, Introduction (intro.htm, which shows
/// art/logo.gif and links to usage.htm) and Using it (usage.htm). stubs/hh stands in for
/// hh.exe; PATH is process-wide, so it is set once, here, for both imports.
/// </summary>
public class WindowsHelpImportServiceTests
{
    private static readonly string Root = FindRoot();
    private static readonly string Chm = Path.Combine(Root, "tests", "MarkupDesk.Tests", "Data", "help.chm");

    /// <summary>
    /// Puts stubs ahead of the existing PATH, so the stub is found before any real tool with the
    /// same name.
    /// </summary>
    static WindowsHelpImportServiceTests() =>
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

    [Fact]
    public async Task SingleFileImportKeepsTableOfContentsOrderAndCopiesImages()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var destination = Path.Combine(folder, "help.md");

        // Third argument false and fourth true: the assertions below show a single Markdown file,
        // with images copied into an images folder next to it.
        var result = await WindowsHelpImportService.ImportAsync(new HelpImportOptions(Chm, destination, false, true));

        Assert.Equal(2, result.TopicCount);
        Assert.Equal(destination, result.PrimaryOutputPath);
        var text = File.ReadAllText(destination);
        // Passes the whole text as the message, so a failure shows the output.
        Assert.True(text.IndexOf("# Introduction") < text.IndexOf("# Using it"), text);
        Assert.Contains("(images/logo.gif)", text);
        Assert.True(File.Exists(Path.Combine(folder, "images", "logo.gif")));
    }

    [Fact]
    public async Task SplitImportWritesIndexAndTopicFilesLinkedToEachOther()
    {
        var folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "help");

        // Third argument true and fourth false: the destination is a folder holding index.md and
        // one file per topic.
        var result = await WindowsHelpImportService.ImportAsync(new HelpImportOptions(Chm, folder, true, false));

        Assert.Equal(Path.Combine(folder, "index.md"), result.PrimaryOutputPath);
        // The index holds only the topic links, in table-of-contents order, with each .htm name
        // changed to .md.
        Assert.Equal(["- [Introduction](intro.md)", "- [Using it](usage.md)"], File.ReadAllLines(result.PrimaryOutputPath));
        Assert.Contains("[Usage](usage.md)", File.ReadAllText(Path.Combine(folder, "intro.md")));
        // Images are not copied here, so the original relative path stays in the text.
        Assert.Contains("(art/logo.gif)", File.ReadAllText(Path.Combine(folder, "intro.md")));
        Assert.Contains("[Back](intro.md)", File.ReadAllText(Path.Combine(folder, "usage.md")));
    }

    [Fact]
    public async Task FileWithoutTopicsFails()
    {
        // Plain text with a .chm name has no topics to find.
        var file = Path.Combine(TestProfile.Folder, "not-help.chm");
        File.WriteAllText(file, "no help in here");

        await Assert.ThrowsAsync<InvalidOperationException>(() => WindowsHelpImportService.ImportAsync(new HelpImportOptions(file, file + ".md", false, true)));
    }

    private static string FindRoot()
    {
        // Walks up one parent at a time until it finds the folder that contains stubs.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
