/*
 * Turns Markdown text into a flat list of MarkdownBlock values in one forward pass over its lines.
 * Each pass of the loop tries the block kinds in a fixed order, fence, table, heading, rule, list,
 * quote and then paragraph. The first kind that matches consumes its lines and adds one block;
 * blank lines between blocks are skipped. Every test uses MarkdownRenderer's regexes and helpers,
 * so a line is classified here exactly as the preview classifies it.
 */
namespace MarkupDesk.Services;

/// <summary>
/// The members are listed in the same order in which Parse tries the kinds.
/// </summary>
internal enum MarkdownBlockKind { Code, Table, Heading, Rule, List, Quote, Paragraph }

/// <summary>
/// Text is the heading, quote or paragraph text, or a fence's language. Items are a list's items
/// or a fence's lines; Rows are a table's cells, the header row first.
/// </summary>
internal sealed record MarkdownBlock(MarkdownBlockKind Kind, string Text = "", int Level = 0, bool Ordered = false,
    List<string>? Items = null, List<string[]>? Rows = null);

/// <summary>
/// Reads Markdown into blocks in the order and with the rules of MarkdownRenderer.Render, without
/// WPF, for the DokuWiki and Word outputs.
/// </summary>
internal static class MarkdownBlocks
{
    public static List<MarkdownBlock> Parse(string markdown)
    {
        var blocks = new List<MarkdownBlock>();
        // Turning "\r\n" and lone "\r" into "\n" gives exactly one array entry per line. A
        // trailing newline leaves an empty last entry, which the blank-line check skips.
        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var index = 0;

        while (index < lines.Length)
        {
            var line = lines[index];
            if (string.IsNullOrWhiteSpace(line)) { index++; continue; }

            var fence = MarkdownRenderer.FenceRegex().Match(line);
            if (fence.Success)
            {
                var code = new List<string>();
                index++;
                while (index < lines.Length && !MarkdownRenderer.FenceRegex().IsMatch(lines[index])) code.Add(lines[index++]);
                // An unclosed fence takes every remaining line as code. The closing fence line is
                // consumed only when it exists.
                if (index < lines.Length) index++;
                blocks.Add(new(MarkdownBlockKind.Code, fence.Groups[1].Value.Trim(), Items: code));
                continue;
            }

            // A table starts only when a row is followed by a separator line. The index + 1 check
            // keeps a row on the last line from reading past the array. The separator itself is
            // not stored.
            if (index + 1 < lines.Length && MarkdownRenderer.IsTableRow(line) && MarkdownRenderer.TableSeparatorRegex().IsMatch(lines[index + 1]))
            {
                var rows = new List<string[]> { MarkdownRenderer.ParseCells(line) };
                index += 2;
                while (index < lines.Length && MarkdownRenderer.IsTableRow(lines[index])) rows.Add(MarkdownRenderer.ParseCells(lines[index++]));
                blocks.Add(new(MarkdownBlockKind.Table, Rows: rows));
                continue;
            }

            var heading = MarkdownRenderer.HeadingRegex().Match(line);
            if (heading.Success)
            {
                // Level is the length of the first capture group.
                blocks.Add(new(MarkdownBlockKind.Heading, heading.Groups[2].Value, heading.Groups[1].Value.Length));
                index++;
                continue;
            }

            // Rules are tested before lists, so a line that both a rule pattern and a list pattern
            // match becomes a rule.
            if (MarkdownRenderer.HorizontalRuleRegex().IsMatch(line))
            {
                blocks.Add(new(MarkdownBlockKind.Rule));
                index++;
                continue;
            }

            // The first line fixes the list kind, and a line of the other kind ends the list.
            var ordered = MarkdownRenderer.OrderedListRegex().IsMatch(line);
            if (ordered || MarkdownRenderer.UnorderedListRegex().IsMatch(line))
            {
                var items = new List<string>();
                while (index < lines.Length)
                {
                    // Only the kind fixed by the first line is matched, so an ordered line after
                    // bullet items starts a new list block.
                    var item = (ordered ? MarkdownRenderer.OrderedListRegex() : MarkdownRenderer.UnorderedListRegex()).Match(lines[index]);
                    if (!item.Success) break;
                    items.Add(item.Groups[2].Value);
                    index++;
                }
                blocks.Add(new(MarkdownBlockKind.List, Ordered: ordered, Items: items));
                continue;
            }

            if (line.StartsWith('>'))
            {
                // Every leading '>' and space is removed, so ">> text" gives "text". Each quote
                // line becomes its own block.
                blocks.Add(new(MarkdownBlockKind.Quote, line.TrimStart('>', ' ')));
                index++;
                continue;
            }

            var paragraphLines = new List<string> { line.Trim() };
            index++;
            while (index < lines.Length && !string.IsNullOrWhiteSpace(lines[index]) && !MarkdownRenderer.IsBlockStart(lines, index)) paragraphLines.Add(lines[index++].Trim());
            blocks.Add(new(MarkdownBlockKind.Paragraph, string.Join(" ", paragraphLines)));
        }

        return blocks;
    }
}
