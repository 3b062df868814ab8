/*
 * Builds a .docx from Markdown in one pass. Export creates the package, adds the style and
 * numbering parts, then hands every parsed block to a Writer, which turns it into Open XML
 * elements. Writer keeps the main part and changes it while the body is being built: lists append
 * numbering instances, images add image parts, and links add hyperlink relationships. So the
 * numbering part has to exist before the body is built, and the section properties are appended
 * after every block.
 */
using System.IO;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
namespace MarkupDesk.Services;

/// <summary>
/// Writes Markdown as a .docx, read with the preview's block and inline rules (MarkdownBlocks,
/// MarkdownRenderer.InlineRegex). The page is A4 with 2.5 cm margins; images wider than its text
/// width are scaled down to it.
/// </summary>
internal static class WordExportService
{
    /// <summary>
    /// Colors are six-digit hex RGB values without '#', the form Word's color and fill attributes
    /// take; Mono is the font for inline code and code blocks.
    /// </summary>
    private const string Accent = "167D8D", Muted = "5E747A", CodeShade = "EEF3F4", Mono = "Consolas";
    /// <summary>
    /// Both values are in twentieths of a point (twips), as Word's page size and margins expect;
    /// 11906 is the A4 page width.
    /// </summary>
    private const int PageWidth = 11906, Margin = 1440;
    /// <summary>
    /// The text width is the page width minus both margins, converted at 635 EMU per twip: (11906 −
    /// 2880) × 635 = 5,731,510 EMU. 9525 EMU per pixel assumes 96 dpi, and the long suffix keeps
    /// later products from overflowing int.
    /// </summary>
    private const long TextWidthEmu = (PageWidth - 2 * Margin) * 635L, EmuPerPixel = 9525;

    /// <summary>
    /// An existing target file is replaced. Errors propagate, so the caller can report them.
    /// </summary>
    public static void Export(string markdown, string targetPath, string? sourcePath)
    {
        // The using disposes the package when Export returns, which is when the parts assigned
        // below are saved into the file.
        using var document = WordprocessingDocument.Create(targetPath, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        main.AddNewPart<StyleDefinitionsPart>().Styles = CreateStyles();
        // Abstract numbering 1 is the bullet list and 2 the decimal list; Writer.List picks one by
        // block.Ordered and appends instances to this part while the body is built.
        main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
            AbstractList(1, NumberFormatValues.Bullet, "•"), AbstractList(2, NumberFormatValues.Decimal, "%1."));
        // With no source path, relative image paths have no folder to resolve against, so only
        // rooted image paths can be embedded.
        var writer = new Writer(main, sourcePath == null ? null : Path.GetDirectoryName(Path.GetFullPath(sourcePath)));
        // The Body constructor enumerates the lazy SelectMany, so every Writer.Block call runs
        // here, before the section properties are added.
        var body = new Body(MarkdownBlocks.Parse(markdown).SelectMany(writer.Block));
        // Section properties must be the body's last child, so they come after the block content;
        // 16838 twips is the A4 height, and the header and footer sit 720 twips from the edge.
        body.Append(new SectionProperties(new PageSize { Width = PageWidth, Height = 16838 },
            new PageMargin { Top = Margin, Right = Margin, Bottom = Margin, Left = Margin, Header = 720, Footer = 720, Gutter = 0 }));
        main.Document = new Document(body);
    }

    private static Styles CreateStyles()
    {
        // Font sizes are in half-points, so 22 makes 11 pt Calibri the default; paragraphs get 120
        // twips (6 pt) of space after.
        var styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle(new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri" }, new FontSize { Val = "22" })),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(new SpacingBetweenLines { After = "120" }))),
            new Style(new StyleName { Val = "Normal" }, new PrimaryStyle()) { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true });
        // Word only treats a paragraph as a heading through a style with an outline level.
        for (var level = 1; level <= 6; level++)
        {
            // The StyleId "Heading1" to "Heading6" is what Writer.Block references. OutlineLevel
            // is zero-based, so level 1 gets 0. Sizes in half-points run 22, 18, 15 and 13 pt,
            // with levels 5 and 6 at body size. Only level 1 gets the smaller space before.
            styles.Append(new Style(
                new StyleName { Val = "heading " + level }, new BasedOn { Val = "Normal" }, new NextParagraphStyle { Val = "Normal" }, new PrimaryStyle(),
                new StyleParagraphProperties(new KeepNext(), new SpacingBetweenLines { Before = level == 1 ? "120" : "280", After = "120" }, new OutlineLevel { Val = level - 1 }),
                new StyleRunProperties(new Bold(), new Color { Val = level <= 2 ? Accent : "24373C" }, new FontSize { Val = level switch { 1 => "44", 2 => "36", 3 => "30", 4 => "26", _ => "22" } }))
            { Type = StyleValues.Paragraph, StyleId = "Heading" + level });
        }
        return styles;
    }

    /// <summary>
    /// One level per list. "%1." prints the level's counter followed by a period, and the 360-twip
    /// hanging indent puts the marker inside the 720-twip left indent.
    /// </summary>
    private static AbstractNum AbstractList(int id, NumberFormatValues format, string text) => new(
        new Level(new StartNumberingValue { Val = 1 }, new NumberingFormat { Val = format }, new LevelText { Val = text },
            new LevelJustification { Val = LevelJustificationValues.Left }, new PreviousParagraphProperties(new Indentation { Left = "720", Hanging = "360" }))
        { LevelIndex = 0 })
    { AbstractNumberId = id };

    /// <summary>
    /// Size is in eighths of a point, so 4 draws a half-point line, with 1 pt of space. The generic
    /// type lets one helper build top, bottom, side and inside borders.
    /// </summary>
    private static T Line<T>(string color) where T : BorderType, new() => new() { Val = BorderValues.Single, Size = 4, Space = 1, Color = color };

    /// <summary>
    /// Preserve keeps leading and trailing spaces. Inlines often passes text slices that have them,
    /// such as "Some " before a bold match, and without it Word would drop those spaces.
    /// </summary>
    private static Run TextRun(string text, bool bold = false, bool italic = false, bool mono = false, string? color = null, string? size = null, bool underline = false)
    {
        // Word requires the run properties in its schema order.
        var properties = new RunProperties();
        if (mono) properties.Append(new RunFonts { Ascii = Mono, HighAnsi = Mono });
        if (bold) properties.Append(new Bold());
        if (italic) properties.Append(new Italic());
        if (color != null) properties.Append(new Color { Val = color });
        if (size != null) properties.Append(new FontSize { Val = size });
        if (underline) properties.Append(new Underline { Val = UnderlineValues.Single });
        // Shading belongs to mono text, but it is appended after Underline because it comes later
        // in the schema order.
        if (mono) properties.Append(new Shading { Val = ShadingPatternValues.Clear, Fill = CodeShade });
        return new Run(properties, new Text(text) { Space = SpaceProcessingModeValues.Preserve });
    }

    /// <summary>
    /// Writer is built once per export and shares the main part across calls. Because of that,
    /// numbering ids, image ids and relationship ids depend on how many lists, images and links
    /// came earlier in the document.
    /// </summary>
    private sealed class Writer(MainDocumentPart main, string? folder)
    {
        /// <summary>
        /// Any kind not listed, which here means the table kind, goes to Table with Rows
        /// dereferenced. A rule becomes an empty paragraph whose bottom border draws the line.
        /// </summary>
        public IEnumerable<OpenXmlElement> Block(MarkdownBlock block) => block.Kind switch
        {
            MarkdownBlockKind.Heading => [Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading" + block.Level }), Inlines(block.Text))],
            MarkdownBlockKind.Paragraph => [Paragraph(null, Inlines(block.Text))],
            MarkdownBlockKind.Quote => [Paragraph(new ParagraphProperties(new Indentation { Left = "720" }), Inlines(block.Text, italic: true))],
            MarkdownBlockKind.Rule => [Paragraph(new ParagraphProperties(new ParagraphBorders(Line<BottomBorder>("D8E0E3"))), [])],
            MarkdownBlockKind.List => List(block),
            MarkdownBlockKind.Code => [Code(block)],
            _ => [Table(block.Rows!)]
        };

        /// <summary>
        /// ParagraphProperties must be the paragraph's first child, so they are prepended, with an
        /// empty set when none is given.
        /// </summary>
        private static Paragraph Paragraph(ParagraphProperties? properties, IEnumerable<OpenXmlElement> content) =>
            new(content.Prepend(properties ?? new ParagraphProperties()));

        /// <summary>
        /// Each list gets its own numbering instance that restarts at 1.
        /// </summary>
        private IEnumerable<OpenXmlElement> List(MarkdownBlock block)
        {
            // Export adds the numbering part before the body is built, which is what the
            // null-forgiving operators rely on.
            var numbering = main.NumberingDefinitionsPart!.Numbering!;
            // Ids follow the count of instances already added: the first list gets 1 and the
            // second gets 2, so they never collide.
            var id = numbering.Elements<NumberingInstance>().Count() + 1;
            // The start override makes every instance restart at 1. Without it, a later list
            // sharing the same abstract numbering would continue counting from the previous one.
            numbering.Append(new NumberingInstance(new AbstractNumId { Val = block.Ordered ? 2 : 1 },
                new LevelOverride(new StartOverrideNumberingValue { Val = 1 }) { LevelIndex = 0 }) { NumberID = id });
            // Each item is its own numbered paragraph, with 40 twips after instead of the default
            // 120 to keep items close together.
            return block.Items!.Select(item => Paragraph(new ParagraphProperties(
                new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = id }),
                new SpacingBetweenLines { After = "40" }), Inlines(item))).ToList();
        }

        /// <summary>
        /// One shaded paragraph per fence with line breaks; the language label comes first, small
        /// and muted as in the preview.
        /// </summary>
        private static Paragraph Code(MarkdownBlock block)
        {
            var runs = new List<OpenXmlElement>();
            // block.Text holds the fence's language label, 9 pt, followed by a break; an empty
            // label adds nothing.
            if (block.Text.Length > 0) runs.AddRange([TextRun(block.Text, color: Muted, size: "18"), new Run(new Break())]);
            for (var i = 0; i < block.Items!.Count; i++)
            {
                // Breaks go only between lines, so the paragraph does not end in an empty line.
                // Two code lines give line, break, line.
                if (i > 0) runs.Add(new Run(new Break()));
                runs.Add(TextRun(block.Items[i], mono: true, size: "20"));
            }
            return Paragraph(new ParagraphProperties(new Shading { Val = ShadingPatternValues.Clear, Fill = CodeShade }), runs);
        }

        private Table Table(List<string[]> rows)
        {
            var borders = new TableBorders(Line<TopBorder>("CDD8DB"), Line<LeftBorder>("CDD8DB"), Line<BottomBorder>("CDD8DB"),
                Line<RightBorder>("CDD8DB"), Line<InsideHorizontalBorder>("CDD8DB"), Line<InsideVerticalBorder>("CDD8DB"));
            // The text width is split evenly with integer division: two columns get (11906 − 2880)
            // / 2 = 4513 twips each. The header row decides the column count.
            var width = (PageWidth - 2 * Margin) / rows[0].Length;
            // A Pct width of 5000 is in fiftieths of a percent, meaning the full text width.
            var table = new Table(new TableProperties(new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct }, borders),
                new TableGrid(rows[0].Select(_ => new GridColumn { Width = width.ToString() })));
            // The header row is the first one and is bold.
            table.Append(rows.Select((cells, index) => new TableRow(cells.Select(cell =>
                new TableCell(Paragraph(new ParagraphProperties(new SpacingBetweenLines { After = "0" }), Inlines(cell, bold: index == 0)))))));
            return table;
        }

        /// <summary>
        /// Text between regex matches becomes plain runs that carry the caller's bold and italic.
        /// Each match becomes one run of its kind, and markup inside a match's text is not parsed
        /// again. For example, "a **b** c" gives "a ", bold "b", " c".
        /// </summary>
        private List<OpenXmlElement> Inlines(string text, bool bold = false, bool italic = false)
        {
            var runs = new List<OpenXmlElement>();
            var position = 0;
            foreach (Match match in MarkdownRenderer.InlineRegex().Matches(text))
            {
                if (match.Index > position) runs.Add(TextRun(text[position..match.Index], bold, italic));
                if (match.Groups["image"].Success) runs.Add(Image(match.Groups["imageAlt"].Value, match.Groups["imageUrl"].Value));
                else if (match.Groups["link"].Success)
                {
                    var run = TextRun(match.Groups["linkText"].Value, bold, italic, color: Accent, underline: true);
                    // As in the preview, only absolute URIs become links; others only look like one.
                    runs.Add(Uri.TryCreate(match.Groups["linkUrl"].Value, UriKind.Absolute, out var target)
                        ? new Hyperlink(run) { Id = main.AddHyperlinkRelationship(target, true).Id, History = true }
                        : run);
                }
                else if (match.Groups["bold"].Success) runs.Add(TextRun(match.Groups["boldText"].Value, true, italic));
                else if (match.Groups["code"].Success) runs.Add(TextRun(match.Groups["codeText"].Value, bold, italic, mono: true));
                else runs.Add(TextRun(match.Groups["italicText"].Value, bold, true));
                // Matches do not overlap and come in order, so position moves to the end of each
                // match.
                position = match.Index + match.Length;
            }
            // Text after the last match, or the whole string when nothing matched, becomes a plain
            // run.
            if (position < text.Length) runs.Add(TextRun(text[position..], bold, italic));
            return runs;
        }

        /// <summary>
        /// An absolute path, or one relative to the source file's folder, naming an existing PNG or
        /// JPEG file is embedded; anything else becomes the preview's "[Bild: alt]" text.
        /// </summary>
        private Run Image(string alt, string url)
        {
            // A rooted URL is used as it is; a relative one needs the source folder, and without
            // one the path stays null and gives the placeholder.
            var path = Path.IsPathRooted(url) ? url : folder == null ? null : Path.Combine(folder, url);
            // The format comes from the URL's extension, so any other image type also gets the
            // placeholder text.
            PartTypeInfo? type = Path.GetExtension(url).ToLowerInvariant() switch
            {
                ".png" => ImagePartType.Png,
                ".jpg" or ".jpeg" => ImagePartType.Jpeg,
                _ => null
            };
            if (path == null || type == null || !File.Exists(path)) return TextRun("[Bild: " + alt + "]", italic: true, color: Muted);

            var (pixelWidth, pixelHeight) = PixelSize(path);
            long cx = pixelWidth * EmuPerPixel, cy = pixelHeight * EmuPerPixel;
            // The aspect ratio is kept by multiplying before dividing. For example, 1200 × 600 px
            // gives 11,430,000 × 5,715,000 EMU, which is wider than 5,731,510, so it becomes
            // 5,731,510 × 2,865,755.
            if (cx > TextWidthEmu) (cx, cy) = (TextWidthEmu, cy * TextWidthEmu / cx);
            var part = main.AddImagePart(type.Value);
            using (var stream = File.OpenRead(path)) part.FeedData(stream);
            // The part was just added, so the count gives 1 for the first image and a new id for
            // each later picture.
            var id = (uint)main.ImageParts.Count();
            var picture = new PIC.Picture(
                new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0U, Name = Path.GetFileName(path) }, new PIC.NonVisualPictureDrawingProperties()),
                new PIC.BlipFill(new A.Blip { Embed = main.GetIdOfPart(part) }, new A.Stretch(new A.FillRectangle())),
                new PIC.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = cx, Cy = cy }), new A.PresetGeometry { Preset = A.ShapeTypeValues.Rectangle }));
            return new Run(new Drawing(new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.DocProperties { Id = id, Name = "Bild " + id, Description = alt },
                new A.Graphic(new A.GraphicData(picture) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))));
        }

        /// <summary>
        /// Uses WPF, so it lives in its own method that the tests (without WPF) never reach.
        /// </summary>
        private static (int Width, int Height) PixelSize(string path)
        {
            using var stream = File.OpenRead(path);
            // DelayCreation reads the frame's size without decoding the whole image, while the
            // stream is still open inside the using.
            var frame = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                System.Windows.Media.Imaging.BitmapCacheOption.None);
            return (frame.PixelWidth, frame.PixelHeight);
        }
    }
}
