using System.Text.RegularExpressions;

namespace MarkupDesk.Services;

/// <summary>
/// Writes the Markdown that the preview reads as DokuWiki syntax. Blocks are separated by one
/// blank line; list items and table rows stand on consecutive lines.
/// </summary>
internal static class DokuWikiConverter
{
    public static string Convert(string markdown)
    {
        var newLine = Environment.NewLine;
        return string.Join(newLine + newLine, MarkdownBlocks.Parse(markdown).Select(block => block.Kind switch
        {
            // A fence's content is copied as it is, never converted.
            MarkdownBlockKind.Code => string.Join(newLine, [block.Text.Length == 0 ? "<code>" : $"<code {block.Text}>", .. block.Items!, "</code>"]),
            // The header row uses "^" separators, body rows "|".
            MarkdownBlockKind.Table => string.Join(newLine, block.Rows!.Select((cells, row) =>
            {
                var separator = row == 0 ? "^" : "|";
                return separator + " " + string.Join($" {separator} ", cells.Select(ConvertInlines)) + " " + separator;
            })),
            MarkdownBlockKind.Heading => Heading(block.Level, ConvertInlines(block.Text)),
            MarkdownBlockKind.Rule => "----",
            MarkdownBlockKind.List => string.Join(newLine, block.Items!.Select(item => (block.Ordered ? "  - " : "  * ") + ConvertInlines(item))),
            MarkdownBlockKind.Quote => "> " + ConvertInlines(block.Text),
            _ => ConvertInlines(block.Text)
        }));
    }

    /// <summary>
    /// DokuWiki has five heading sizes, "======" being the largest, so levels 5 and 6 share "==".
    /// </summary>
    private static string Heading(int level, string text)
    {
        var marks = new string('=', Math.Max(2, 7 - level));
        return $"{marks} {text} {marks}";
    }

    /// <summary>
    /// Uses the preview's inline pattern, so the precedence is the same and styles do not nest.
    /// </summary>
    private static string ConvertInlines(string text) => MarkdownRenderer.InlineRegex().Replace(text, match =>
        match.Groups["image"].Success ? $"{{{{{match.Groups["imageUrl"].Value}|{match.Groups["imageAlt"].Value}}}}}" :
        match.Groups["link"].Success ? $"[[{match.Groups["linkUrl"].Value}|{match.Groups["linkText"].Value}]]" :
        match.Groups["bold"].Success ? $"**{match.Groups["boldText"].Value}**" :
        match.Groups["code"].Success ? $"''{match.Groups["codeText"].Value}''" :
        $"//{match.Groups["italicText"].Value}//");
}
