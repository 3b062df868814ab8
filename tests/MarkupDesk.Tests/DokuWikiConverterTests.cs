/*
 * Checks DokuWikiConverter.Convert by comparing whole strings: one input holds every block and
 * inline kind, and a fence holds text that looks like markup. ReplaceLineEndings normalizes the
 * output so the expected text can use "\n" on any platform.
 */
using MarkupDesk.Services;

namespace MarkupDesk.Tests;

public class DokuWikiConverterTests
{
    [Fact]
    public void ConvertsEveryBlockAndInlineKind()
    {
        var markdown = string.Join("\n",
            "# Title", "##### Small", "",
            "Some **bold** and __strong__, *it* and _em_,",
            "`code`, [site](https://example.org) and ![logo](img/logo.png).", "",
            "| Name | Value |", "| --- | --- |", "| a | **b** |", "",
            "- one", "- two", "1. first", "2. second", "",
            "> quoted *text*", "", "---", "",
            "```csharp", "var x = 1;", "```");

        // Heading level 1 gets six '=' and level 5 gets two. Both bold forms become ** and both
        // italic forms become //. The table's delimiter row disappears and header cells use '^'. A
        // blank line separates the bullet list from the numbered list.
        var expected = string.Join("\n",
            "====== Title ======", "", "== Small ==", "",
            "Some **bold** and **strong**, //it// and //em//, ''code'', [[https://example.org|site]] and {{img/logo.png|logo}}.", "",
            "^ Name ^ Value ^", "| a | **b** |", "",
            "  * one", "  * two", "", "  - first", "  - second", "",
            "> quoted //text//", "", "----", "",
            "<code csharp>", "var x = 1;", "</code>");
        Assert.Equal(expected, DokuWikiConverter.Convert(markdown).ReplaceLineEndings("\n"));
        // Empty input gives empty output, with no stray line break.
        Assert.Equal(string.Empty, DokuWikiConverter.Convert(""));
    }

    [Fact]
    public void LeavesFenceContentUnconverted()
    {
        var wiki = DokuWikiConverter.Convert("```\n# not a heading\n**not bold** | a | b |\n```");

        // Inside a fence, heading, bold and table syntax all pass through unchanged.
        Assert.Equal("<code>\n# not a heading\n**not bold** | a | b |\n</code>", wiki.ReplaceLineEndings("\n"));
    }
}
