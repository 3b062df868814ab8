/*
 * Exports Markdown with a heading, bold text, a bullet list and a table to a Word document, then
 * checks the result with the Open XML SDK. It follows the ID chain from a list paragraph to its
 * abstract numbering definition to confirm the list uses bullets. It also checks bold runs inside
 * table cells.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MarkupDesk.Services;

namespace MarkupDesk.Tests;

public class WordExportServiceTests
{
    [Fact]
    public void ExportWritesHeadingStyleBoldRunBulletedListAndTableOverAnExistingFile()
    {
        var path = Path.Combine(TestProfile.Folder, "export.docx");
        // The target already holds text that is not a Word document, so the export must replace
        // the file rather than open it.
        File.WriteAllText(path, "old content");

        WordExportService.Export("# Titel\n\nEin **fetter** Satz.\n\n- eins\n- zwei\n\n| A | B |\n|---|---|\n| 1 | **2** |", path, null);

        using var document = WordprocessingDocument.Open(path, false);
        var main = document.MainDocumentPart!;
        var body = main.Document!.Body!;
        var paragraphs = body.Elements<Paragraph>().ToList();
        Assert.Equal("Heading1", paragraphs[0].ParagraphProperties!.ParagraphStyleId!.Val!.Value);
        // Heading1 must also define outline level 0, the top level, in the styles part.
        Assert.Equal(0, main.StyleDefinitionsPart!.Styles!.Elements<Style>().Single(s => s.StyleId == "Heading1").StyleParagraphProperties!.OutlineLevel!.Val!.Value);
        Assert.Equal("Titel", paragraphs[0].InnerText);

        var runs = paragraphs[1].Elements<Run>().ToList();
        Assert.Equal(["Ein ", "fetter", " Satz."], runs.Select(r => r.InnerText));
        // Only the middle run, taken from the text inside double asterisks, carries bold.
        Assert.Equal([false, true, false], runs.Select(r => r.RunProperties?.Bold != null));

        var items = paragraphs.Where(p => p.ParagraphProperties?.NumberingProperties != null).ToList();
        Assert.Equal(["eins", "zwei"], items.Select(p => p.InnerText));
        var numbering = main.NumberingDefinitionsPart!.Numbering!;
        // A paragraph's numbering ID selects a numbering instance. That instance points to an
        // abstract definition, whose first level gives the bullet format.
        var instance = numbering.Elements<NumberingInstance>().Single(n => n.NumberID!.Value == items[0].ParagraphProperties!.NumberingProperties!.NumberingId!.Val!.Value);
        var list = numbering.Elements<AbstractNum>().Single(a => a.AbstractNumberId!.Value == instance.AbstractNumId!.Val!.Value);
        Assert.Equal(NumberFormatValues.Bullet, list.GetFirstChild<Level>()!.NumberingFormat!.Val!.Value);

        var rows = body.Elements<Table>().Single().Elements<TableRow>().ToList();
        Assert.Equal([["A", "B"], ["1", "2"]], rows.Select(r => r.Elements<TableCell>().Select(c => c.InnerText).ToArray()));
        // Every run in the header row is bold.
        Assert.All(rows[0].Descendants<Run>(), r => Assert.NotNull(r.RunProperties!.Bold));
        // The first run of the body row, the cell "1", is not bold.
        Assert.Null(rows[1].Descendants<Run>().First().RunProperties!.Bold);
    }
}
