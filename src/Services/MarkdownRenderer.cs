/*
 * Turns Markdown text into a styled WPF FlowDocument. Render normalizes line endings, splits the
 * text into lines and walks them with one shared index. Each pass tries the block kinds in a fixed
 * order: fenced code, table, heading, rule, list, quote, and finally a paragraph. A paragraph
 * gathers lines until a blank line or a line that IsBlockStart recognizes. Text inside blocks goes
 * through AddInlines, which splits it with one combined pattern into images, links, bold, code and
 * italic runs. Links with an absolute URI get OpenLink, which hands http, https and mailto targets
 * to the shell.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Navigation;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;
using System.Linq;
using System.Text.RegularExpressions;
namespace MarkupDesk.Services;

internal static partial class MarkdownRenderer
{
    /// <summary>
    /// Static brushes are shared by every document this class renders, so they are built once
    /// instead of on each call.
    /// </summary>
    private static readonly WpfBrush TextBrush = new SolidColorBrush(WpfColor.FromRgb(36, 55, 60));
    private static readonly WpfBrush MutedBrush = new SolidColorBrush(WpfColor.FromRgb(94, 116, 122));
    private static readonly WpfBrush AccentBrush = new SolidColorBrush(WpfColor.FromRgb(22, 125, 141));
    private static readonly WpfBrush CodeBrush = new SolidColorBrush(WpfColor.FromRgb(238, 243, 244));

    public static FlowDocument Render(string markdown)
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(24),
            FontFamily = new WpfFontFamily("Segoe UI"),
            FontSize = 15,
            Foreground = TextBrush,
            LineHeight = 23
        };
        // CRLF is replaced before lone CR. In the other order, "a\r\nb" would become "a\n\nb" and
        // gain a blank line.
        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var index = 0;

        // Every branch below must advance index before it continues, or this loop never ends.
        while (index < lines.Length)
        {
            var line = lines[index];
            if (string.IsNullOrWhiteSpace(line)) { index++; continue; }

            // Group 1 holds any text after the backticks, which is shown as the language label.
            var fence = FenceRegex().Match(line);
            if (fence.Success)
            {
                var code = new List<string>();
                index++;
                while (index < lines.Length && !FenceRegex().IsMatch(lines[index])) code.Add(lines[index++]);
                // The closing fence is skipped only if it was found, so an unclosed fence takes
                // the rest of the text as code.
                if (index < lines.Length) index++;
                document.Blocks.Add(CreateCodeBlock(string.Join(Environment.NewLine, code), fence.Groups[1].Value.Trim()));
                continue;
            }

            // A table needs a row with at least two pipes followed directly by a separator line.
            // Both lines are consumed together below.
            if (index + 1 < lines.Length && IsTableRow(line) && TableSeparatorRegex().IsMatch(lines[index + 1]))
            {
                var table = CreateTable(ParseCells(line));
                index += 2;
                while (index < lines.Length && IsTableRow(lines[index])) AddTableRow(table, ParseCells(lines[index++]), false);
                document.Blocks.Add(table);
                continue;
            }

            var heading = HeadingRegex().Match(line);
            if (heading.Success)
            {
                // The level is the count of '#'. For "### Title" it is 3, giving size 20,
                // TextBrush and top margin 14. Seven hashes fail the pattern, so that line becomes
                // a paragraph.
                var level = heading.Groups[1].Value.Length;
                var paragraph = new Paragraph
                {
                    Margin = new Thickness(0, level == 1 ? 6 : 14, 0, 6),
                    FontWeight = FontWeights.SemiBold,
                    Foreground = level <= 2 ? AccentBrush : TextBrush,
                    FontSize = level switch { 1 => 30, 2 => 24, 3 => 20, 4 => 17, _ => 15 }
                };
                AddInlines(paragraph.Inlines, heading.Groups[2].Value);
                document.Blocks.Add(paragraph);
                index++;
                continue;
            }

            // This check runs after headings and before lists. "***" and "---" cannot match the
            // list pattern, because that pattern needs whitespace after the first marker.
            if (HorizontalRuleRegex().IsMatch(line))
            {
                document.Blocks.Add(new BlockUIContainer(new Border { Height = 1, Background = new SolidColorBrush(WpfColor.FromRgb(216, 224, 227)), Margin = new Thickness(0, 12, 0, 12) }));
                index++;
                continue;
            }

            var unordered = UnorderedListRegex().Match(line);
            var ordered = OrderedListRegex().Match(line);
            // The first line fixes the list type. Items are taken only while lines match that same
            // type, so switching from bullets to numbers starts a new list. Indentation is
            // ignored, so nested items come out flat.
            if (unordered.Success || ordered.Success)
            {
                var isOrdered = ordered.Success;
                // Decimal markers count from the list's own start rather than from the numbers in
                // the source, so "5. x" still displays as 1.
                var list = new List { MarkerStyle = isOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(20, 3, 0, 8) };
                while (index < lines.Length)
                {
                    var item = isOrdered ? OrderedListRegex().Match(lines[index]) : UnorderedListRegex().Match(lines[index]);
                    if (!item.Success) break;
                    var paragraph = new Paragraph { Margin = new Thickness(0, 1, 0, 1) };
                    AddInlines(paragraph.Inlines, item.Groups[2].Value);
                    list.ListItems.Add(new ListItem(paragraph));
                    index++;
                }
                document.Blocks.Add(list);
                continue;
            }

            // Each '>' line becomes its own quote paragraph. TrimStart removes every leading '>'
            // and space, so ">> text" renders as a single level.
            if (line.StartsWith('>'))
            {
                var quote = new Paragraph { Margin = new Thickness(12, 5, 0, 10), Padding = new Thickness(12, 7, 8, 7), Background = CodeBrush, Foreground = MutedBrush, FontStyle = FontStyles.Italic };
                AddInlines(quote.Inlines, line.TrimStart('>', ' '));
                document.Blocks.Add(quote);
                index++;
                continue;
            }

            // Lines are trimmed and joined with spaces, so soft line breaks inside a paragraph
            // become spaces.
            var paragraphLines = new List<string> { line.Trim() };
            index++;
            while (index < lines.Length && !string.IsNullOrWhiteSpace(lines[index]) && !IsBlockStart(lines, index)) paragraphLines.Add(lines[index++].Trim());
            var textParagraph = new Paragraph { Margin = new Thickness(0, 3, 0, 10) };
            AddInlines(textParagraph.Inlines, string.Join(" ", paragraphLines));
            document.Blocks.Add(textParagraph);
        }

        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(new Paragraph(new Run(LocalizationService.T("PreviewEmpty"))) { Foreground = MutedBrush, FontStyle = FontStyles.Italic });
        }

        return document;
    }

    /// <summary>
    /// These checks mirror Render's block tests. If they drift apart, a paragraph could swallow a
    /// heading or list line that follows it. The caller must pass an index within lines.
    /// </summary>
    internal static bool IsBlockStart(string[] lines, int index)
    {
        var line = lines[index];
        return FenceRegex().IsMatch(line) || HeadingRegex().IsMatch(line) || HorizontalRuleRegex().IsMatch(line) ||
               UnorderedListRegex().IsMatch(line) || OrderedListRegex().IsMatch(line) || line.StartsWith('>') ||
               (index + 1 < lines.Length && IsTableRow(line) && TableSeparatorRegex().IsMatch(lines[index + 1]));
    }

    private static Paragraph CreateCodeBlock(string code, string language)
    {
        var paragraph = new Paragraph { FontFamily = new WpfFontFamily("Cascadia Mono, Consolas"), FontSize = 13, Background = CodeBrush, Padding = new Thickness(12), Margin = new Thickness(0, 6, 0, 12), LineHeight = 20 };
        // The language label, when present, is a small muted first line inside the same code
        // paragraph.
        if (!string.IsNullOrEmpty(language)) paragraph.Inlines.Add(new Run(language + Environment.NewLine) { Foreground = MutedBrush, FontSize = 11 });
        paragraph.Inlines.Add(new Run(code));
        return paragraph;
    }

    private static Table CreateTable(string[] headers)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 14) };
        // The column count comes from the header cells alone.
        foreach (var _ in headers) table.Columns.Add(new TableColumn());
        table.RowGroups.Add(new TableRowGroup());
        AddTableRow(table, headers, true);
        return table;
    }

    private static void AddTableRow(Table table, string[] cells, bool header)
    {
        var row = new TableRow { Background = header ? new SolidColorBrush(WpfColor.FromRgb(230, 240, 242)) : Brushes.White };
        foreach (var cell in cells)
        {
            var paragraph = new Paragraph { Margin = new Thickness(5, 3, 5, 3), FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal };
            AddInlines(paragraph.Inlines, cell);
            row.Cells.Add(new TableCell(paragraph) { BorderBrush = new SolidColorBrush(WpfColor.FromRgb(205, 216, 219)), BorderThickness = new Thickness(0.5), Padding = new Thickness(4) });
        }
        // Header and body rows all go into the single row group created in CreateTable.
        table.RowGroups[0].Rows.Add(row);
    }

    /// <summary>
    /// "| a | b |" trims to " a | b " and splits to ["a", "b"]. Trim('|') strips every leading and
    /// trailing pipe, not just one.
    /// </summary>
    internal static string[] ParseCells(string line) => line.Trim().Trim('|').Split('|').Select(x => x.Trim()).ToArray();
    /// <summary>
    /// Any line with two pipes counts, so "a|b|c" qualifies even without outer pipes.
    /// </summary>
    internal static bool IsTableRow(string line) => line.Count(c => c == '|') >= 2;

    /// <summary>
    /// Plain text between matches becomes ordinary Runs. A match's inner text is not parsed again,
    /// so "**a `b`**" shows the backticks literally.
    /// </summary>
    private static void AddInlines(InlineCollection inlines, string text)
    {
        var position = 0;
        foreach (Match match in InlineRegex().Matches(text))
        {
            if (match.Index > position) inlines.Add(new Run(text[position..match.Index]));
            if (match.Groups["image"].Success)
            {
                // Images are not loaded; only the alt text appears, in a muted placeholder.
                inlines.Add(new Run("[Bild: " + match.Groups["imageAlt"].Value + "]") { Foreground = MutedBrush, FontStyle = FontStyles.Italic });
            }
            else if (match.Groups["link"].Success)
            {
                var link = new Hyperlink(new Run(match.Groups["linkText"].Value)) { Foreground = AccentBrush };
                // A relative or malformed URL leaves a styled hyperlink with no target and no
                // handler.
                if (Uri.TryCreate(match.Groups["linkUrl"].Value, UriKind.Absolute, out var target))
                {
                    link.NavigateUri = target;
                    link.RequestNavigate += OpenLink;
                }
                inlines.Add(link);
            }
            else if (match.Groups["bold"].Success) inlines.Add(new Bold(new Run(match.Groups["boldText"].Value)));
            else if (match.Groups["code"].Success) inlines.Add(new Run(match.Groups["codeText"].Value) { FontFamily = new WpfFontFamily("Cascadia Mono, Consolas"), Background = CodeBrush });
            else if (match.Groups["italic"].Success) inlines.Add(new Italic(new Run(match.Groups["italicText"].Value)));
            // Position moves past the match so the next gap starts after it.
            position = match.Index + match.Length;
        }
        // Trailing text after the last match, or the whole text when nothing matched, is added as
        // one Run.
        if (position < text.Length) inlines.Add(new Run(text[position..]));
    }

    /// <summary>
    /// Schemes other than http, https and mailto, such as file, are ignored. Handled is set in
    /// every case so the event goes no further.
    /// </summary>
    private static void OpenLink(object sender, RequestNavigateEventArgs e)
    {
        var scheme = e.Uri.Scheme;
        // Use UseShellExecute to open in default browser
        if (scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps || scheme == Uri.UriSchemeMailto)
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    /// <summary>
    /// Leading whitespace is allowed, and the label cannot contain a backtick.
    /// </summary>
    [GeneratedRegex(@"^\s*```\s*([^`]*)$")] internal static partial Regex FenceRegex();
    [GeneratedRegex(@"^(#{1,6})\s+(.+)$")] internal static partial Regex HeadingRegex();
    /// <summary>
    /// Group 1 captures indentation, but Render reads only group 2.
    /// </summary>
    [GeneratedRegex(@"^(\s*)[-+*]\s+(.+)$")] internal static partial Regex UnorderedListRegex();
    [GeneratedRegex(@"^(\s*)\d+[.)]\s+(.+)$")] internal static partial Regex OrderedListRegex();
    [GeneratedRegex(@"^\s*((-{3,})|(\*{3,})|(_{3,}))\s*$")] internal static partial Regex HorizontalRuleRegex();
    /// <summary>
    /// At least two dash columns are required. "|---|---|" matches, while "|---|" does not, so
    /// single-column tables stay text.
    /// </summary>
    [GeneratedRegex(@"^\s*\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)+\|?\s*$")] internal static partial Regex TableSeparatorRegex();
    /// <summary>
    /// Image precedes link, so "![x](y)" is not read as a link after a '!'. Bold precedes italic,
    /// so "**" is not read as two italics. Both spellings of bold and italic fill the same named
    /// text group.
    /// </summary>
    [GeneratedRegex(@"(?<image>!\[(?<imageAlt>[^\]]*)\]\((?<imageUrl>[^)]+)\))|(?<link>\[(?<linkText>[^\]]+)\]\((?<linkUrl>[^)]+)\))|(?<bold>\*\*(?<boldText>.+?)\*\*|__(?<boldText>.+?)__)|(?<code>`(?<codeText>[^`]+)`)|(?<italic>\*(?<italicText>[^*]+)\*|_(?<italicText>[^_]+)_)")]
    internal static partial Regex InlineRegex();
}
