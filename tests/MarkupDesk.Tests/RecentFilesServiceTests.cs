/*
 * Checks that the recent-files list puts the newest first, keeps at most ten entries, matches
 * paths without regard to case, and drops removed entries.
 */
using MarkupDesk.Services;

namespace MarkupDesk.Tests;

public class RecentFilesServiceTests
{
    [Fact]
    public void AddKeepsNewestFirstWithoutDuplicatesUpToTenAndRemoveDrops()
    {
        for (var i = 1; i <= 12; i++) RecentFilesService.Add($"/docs/file{i}.md");
        // Twelve adds keep file12 down to file3. This path differs from file5 only in case, so it
        // replaces file5 at the front, and the list stays at ten.
        RecentFilesService.Add("/DOCS/FILE5.md");

        var files = RecentFilesService.GetFiles();
        Assert.Equal(10, files.Count);
        Assert.Equal(["/DOCS/FILE5.md", "/docs/file12.md", "/docs/file11.md"], files.Take(3));
        Assert.DoesNotContain("/docs/file5.md", files);
        Assert.DoesNotContain("/docs/file2.md", files);

        RecentFilesService.Remove("/docs/file12.md");
        Assert.Equal(["/DOCS/FILE5.md", "/docs/file11.md"], RecentFilesService.GetFiles().Take(2));
    }
}
