/*
 * Looks up display texts by key in a table of German and English strings and keeps the chosen
 * language across starts in a one-line file under the user's application data folder. The static
 * initializers run in declaration order: Languages first, then CurrentLanguage, which LoadLanguage
 * computes from the saved file or the system UI culture, and Texts last. Callers only ever see the
 * finished state, because the runtime completes all static initialization before any member is
 * used from outside. T reads CurrentLanguage on every call, so after SetLanguage only texts
 * fetched from then on change.
 */
using System.Globalization;
using System.IO;

namespace MarkupDesk.Services;

/// <summary>
/// Code is the two-letter code stored in the settings file, compared with the culture's two-letter
/// language name and used as the key into Texts. DisplayName is the language's name written in that
/// language.
/// </summary>
internal sealed record LanguageOption(string Code, string DisplayName);

/// <summary>
/// The UI texts in German and English. German is the fallback for a key the current language
/// lacks, then the key itself. Menu captions carry WPF access keys ("_Datei"); the windows strip
/// them where a caption is reused.
/// </summary>
internal static class LocalizationService
{
    /// <summary>
    /// Every Code here must also be a key of Texts. IsKnown admits exactly these codes, so
    /// CurrentLanguage never holds any other value, and T indexes Texts with it without checking.
    /// Adding a language here without its text table would make T throw KeyNotFoundException.
    /// </summary>
    public static IReadOnlyList<LanguageOption> Languages { get; } = [new("de", "Deutsch"), new("en", "English")];

    /// <summary>
    /// Recomputed on every access rather than cached. The file holds nothing but the language code.
    /// </summary>
    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MarkupDesk", "language.txt");

    /// <summary>
    /// The saved choice wins; the first start takes the system's UI language where it is one of
    /// ours, else English.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = LoadLanguage();

    /// <summary>
    /// args are positional values for the {0}, {1} placeholders in the text. With no args the text
    /// is returned untouched, so braces in it need no escaping. For example, T("AboutVersion",
    /// "1.4.0") gives "Version 1.4.0" in either language.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        // Worked case: with CurrentLanguage "en" and a key found only in the German table, the
        // German text is returned. A key in neither table comes back as the key itself, e.g.
        // T("Missing") gives "Missing". Texts["de"] is indexed directly, so the German table must
        // stay present even when English is current.
        if (!Texts[CurrentLanguage].TryGetValue(key, out var text) && !Texts["de"].TryGetValue(key, out text)) text = key;
        // Values are formatted with the thread's current culture, not with the chosen UI language.
        // When args are passed and the key has no text, the key itself is used as the format
        // string, and a brace in it would make string.Format throw FormatException.
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }

    /// <summary>
    /// The choice is kept for the next start; an unknown code is ignored.
    /// </summary>
    public static void SetLanguage(string code)
    {
        // A code outside Languages changes neither the current language nor the saved file.
        if (!IsKnown(code)) return;
        // The switch happens before the write. If the write below throws, the exception reaches
        // the caller, the new language stays in effect for this session, and the next start reads
        // the old file.
        CurrentLanguage = code;
        // CreateDirectory does nothing when the folder already exists. It is needed on the first
        // save, when the MarkupDesk folder may not be there yet.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Overwrites the whole file with just the code, with no line break, which is what
        // LoadLanguage expects to read back.
        File.WriteAllText(SettingsPath, code);
    }

    /// <summary>
    /// Runs once, from the initializer of CurrentLanguage. It must not touch Texts, which is still
    /// null at that point.
    /// </summary>
    private static string LoadLanguage()
    {
        // Any failure to read the file counts as "nothing saved": a missing file on the first
        // start, a missing folder, or a denied access. None of these stops the program from
        // starting.
        try
        {
            // Trim tolerates a trailing line break or spaces left by hand editing, so a file
            // reading "en" plus a newline still gives "en".
            var saved = File.ReadAllText(SettingsPath).Trim();
            // A saved value that is not a known code, such as "fr" or an empty file, falls through
            // to the system culture.
            if (IsKnown(saved)) return saved;
        }
        catch (Exception) { }
        // The two-letter name drops the region, so a UI culture of de-AT or de-CH gives "de" and
        // en-GB gives "en".
        var system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Worked case: a French system gives "fr", which is not in Languages, so the result is
        // "en".
        return IsKnown(system) ? system : "en";
    }

    // Languages, not Texts, is asked here: it is initialized before CurrentLanguage reads it.
    private static bool IsKnown(string code) => Languages.Any(language => language.Code == code);

    /// <summary>
    /// Keys are compared case-sensitively by the default dictionary comparer, so callers must spell
    /// them exactly. Entries containing {0} or {1} are format strings and expect that many
    /// arguments from T. Multi-line entries use "\n" breaks. "Welcome" is a complete Markdown
    /// sample document, not a single line.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["de"] = new()
        {
            ["About"] = "_Über MarkupDesk…",
            ["AboutVersion"] = "Version {0}",
            ["Association"] = "Dateizuordnung",
            ["AssociationFailed"] = "Die Dateizuordnung konnte nicht eingerichtet werden",
            ["AssociationQuestion"] = "MarkupDesk ist jetzt für .md-Dateien eingetragen. Windows lässt Sie die Standard-App selbst bestätigen. Die Einstellungen für Standard-Apps öffnen?",
            ["AssociationRemoved"] = "Die Zuordnung der .md-Dateien zu MarkupDesk wurde entfernt.",
            ["Browse"] = "Durchsuchen…",
            ["Cancel"] = "Abbrechen",
            ["CheckOnStartup"] = "Beim Start nach Updates suchen",
            ["CheckUpdates"] = "Nach _Updates suchen…",
            ["CopyHelpImages"] = "Bilder mit kopieren",
            ["CopyWiki"] = "In die Zwischenablage _kopieren",
            ["DestinationFile"] = "Zieldatei",
            ["DestinationFolder"] = "Zielordner",
            ["DokuWiki"] = "_DokuWiki",
            ["DownloadingUpdate"] = "Update wird heruntergeladen…",
            ["Exit"] = "_Beenden",
            ["Export"] = "E_xport",
            ["ExportWiki"] = "Als Textdatei _exportieren…",
            ["ExportWikiTitle"] = "DokuWiki-Text exportieren",
            ["ExportWord"] = "Als _Word-Dokument…",
            ["ExportWordTitle"] = "Als Word-Dokument exportieren",
            ["FeedbackBug"] = "Fehlerbericht",
            ["FeedbackDescription"] = "Beschreibung",
            ["FeedbackDescriptionRequired"] = "Bitte geben Sie eine Beschreibung ein.",
            ["FeedbackFeature"] = "Funktionswunsch",
            ["FeedbackGeneral"] = "Allgemeines Feedback",
            ["FeedbackIntro"] = "Melden Sie einen Fehler, wünschen Sie sich eine Funktion oder sagen Sie uns Ihre Meinung.",
            ["FeedbackMenu"] = "_Feedback senden…",
            ["FeedbackNoAddress"] = "Es ist keine Feedback-Adresse eingestellt (Umgebungsvariable MARKUPDESK_FEEDBACK_URL).",
            ["FeedbackPayloadSize"] = "Größe: {0} von {1} Bytes",
            ["FeedbackPrivacy"] = "Gesendet werden nur Art, Betreff, Beschreibung und, wenn gewählt, Programmversion, Betriebssystem, .NET-Version und Sprache.",
            ["FeedbackSend"] = "Senden",
            ["FeedbackSendError"] = "Das Feedback konnte nicht gesendet werden: {0}",
            ["FeedbackSending"] = "Wird gesendet…",
            ["FeedbackSent"] = "Vielen Dank, Ihr Feedback wurde gesendet.",
            ["FeedbackServerAnswer"] = "Der Feedback-Server antwortete: {0}",
            ["FeedbackSubject"] = "Betreff",
            ["FeedbackSubjectRequired"] = "Bitte geben Sie einen Betreff ein.",
            ["FeedbackTechnicalInfo"] = "Technische Angaben mitsenden",
            ["FeedbackTitle"] = "Feedback senden",
            ["FeedbackTooLarge"] = "Das Feedback ist mit {0} Bytes zu groß (höchstens {1} Bytes).",
            ["FeedbackType"] = "Art",
            ["FeedbackUnreachable"] = "Der Feedback-Server ist nicht erreichbar: {0}",
            ["File"] = "_Datei",
            ["Help"] = "_Hilfe",
            ["HelpFileFilter"] = "Kompilierte HTML-Hilfe (*.chm)|*.chm",
            ["HelpFormatsHint"] = "Gelesen werden kompilierte HTML-Hilfedateien (.chm).",
            ["HelpNoTopics"] = "Die Datei enthält keine Hilfethemen.",
            ["HelpSingleFile"] = "Eine Markdown-Datei",
            ["HelpSplitFiles"] = "Eine Markdown-Datei je Thema, mit index.md",
            ["Import"] = "Importieren",
            ["ImportHelp"] = "Hilfe _importieren…",
            ["ImportHelpDescription"] = "Wandelt eine Windows-Hilfedatei in Markdown um, in der Reihenfolge ihres Inhaltsverzeichnisses.",
            ["ImportHelpDone"] = "Import abgeschlossen",
            ["ImportHelpDoneText"] = "{0} Themen wurden nach {1} importiert. Jetzt öffnen?",
            ["ImportHelpFailed"] = "Der Import ist fehlgeschlagen",
            ["ImportingHelp"] = "Hilfe wird importiert…",
            ["Language"] = "_Sprache",
            ["Markdown"] = "Markdown",
            ["MarkdownFilter"] = "Markdown (*.md;*.markdown)|*.md;*.markdown",
            ["New"] = "_Neu",
            ["No"] = "Nein",
            ["NoUpdates"] = "Keine Updates verfügbar.",
            ["Open"] = "Ö_ffnen…",
            ["OpenFailed"] = "Die Datei konnte nicht geöffnet werden",
            ["OpenMarkdown"] = "Markdown-Datei öffnen",
            ["Opened"] = "Geöffnet: {0}",
            ["Output"] = "Ausgabe",
            ["Preview"] = "Vorschau",
            ["PreviewEmpty"] = "Hier erscheint die Vorschau, sobald Sie Markdown schreiben.",
            ["Ready"] = "Bereit",
            ["RecentFileMissing"] = "Die Datei {0} gibt es nicht mehr. Sie wurde aus der Liste entfernt.",
            ["RecentFiles"] = "_Zuletzt geöffnet",
            ["RegisterMd"] = ".md-Dateien _zuordnen",
            ["Save"] = "_Speichern",
            ["SaveAs"] = "Speichern _unter…",
            ["SaveChangesQuestion"] = "Das Dokument hat ungespeicherte Änderungen. Jetzt speichern?",
            ["SaveFailed"] = "Die Datei konnte nicht gespeichert werden",
            ["SaveMarkdown"] = "Markdown-Datei speichern",
            ["SaveMarkdownFilter"] = "Markdown (*.md)|*.md",
            ["Saved"] = "Gespeichert: {0}",
            ["SearchingUpdates"] = "Suche nach Updates…",
            ["SelectHelpDestination"] = "Bitte geben Sie ein Ziel für den Import an.",
            ["SelectHelpFolder"] = "Zielordner wählen",
            ["SelectHelpOutput"] = "Zieldatei wählen",
            ["SelectHelpSource"] = "Hilfedatei wählen",
            ["SelectValidHelpSource"] = "Bitte wählen Sie eine vorhandene Hilfedatei (.chm).",
            ["SourceFile"] = "Hilfedatei",
            ["Subtitle"] = "Markdown schreiben, ansehen und als DokuWiki oder Word weitergeben",
            ["Tools"] = "E_xtras",
            ["UnregisterFailed"] = "Die Zuordnung konnte nicht entfernt werden",
            ["UnregisterMd"] = "Zuordnung _entfernen",
            ["Unsaved"] = "Ungespeicherte Änderungen",
            ["Untitled"] = "Unbenannt",
            ["UpToDate"] = "Auf dem neuesten Stand",
            ["UpToDateText"] = "Sie verwenden die neueste Version von MarkupDesk.",
            ["UpdateAvailable"] = "Update verfügbar",
            ["UpdateFailed"] = "Das Update ist fehlgeschlagen",
            ["UpdateFeedAddress"] = "Adresse des Update-Feeds",
            ["UpdateNotConfigured"] = "Keine Update-Adresse eingerichtet",
            ["UpdateNotConfiguredStatus"] = "Update-Suche nicht eingerichtet.",
            ["UpdateNotConfiguredText"] = "Tragen Sie unter Extras → Update-Einstellungen die Adresse des Update-Feeds ein.",
            ["UpdateQuestion"] = "Version {0} ist verfügbar.\n\n{1}\n\nJetzt herunterladen und installieren?",
            ["UpdateSettings"] = "_Update-Einstellungen…",
            ["Welcome"] = "# Willkommen bei MarkupDesk\n\nSchreiben Sie links **Markdown**, rechts erscheint die *Vorschau*.\n\n## Was geht\n\n- Überschriften, Listen und Zitate\n- `Code` im Text und als Block\n- [Links](https://www.markdownguide.org)\n\n| Format | Menü |\n| --- | --- |\n| DokuWiki | DokuWiki |\n| Word | Export |\n\n```csharp\nConsole.WriteLine(\"Hallo\");\n```\n\n> Tipp: Unter Datei öffnen Sie vorhandene .md-Dateien.\n",
            ["WikiCopied"] = "DokuWiki-Text in die Zwischenablage kopiert.",
            ["WikiExportFailed"] = "Der DokuWiki-Export ist fehlgeschlagen",
            ["WikiExported"] = "DokuWiki-Text exportiert: {0}",
            ["WikiFilter"] = "DokuWiki-Text (*.txt)|*.txt",
            ["WikiSource"] = "DokuWiki-Quelltext",
            ["WordExportDone"] = "Word-Export abgeschlossen",
            ["WordExportDoneText"] = "Das Word-Dokument wurde erstellt.",
            ["WordExportFailed"] = "Der Word-Export ist fehlgeschlagen",
            ["WordExported"] = "Word-Dokument exportiert: {0}",
            ["WordFilter"] = "Word-Dokument (*.docx)|*.docx",
            ["WordsChars"] = "{0} Wörter, {1} Zeichen",
            ["Yes"] = "Ja"
        },
        ["en"] = new()
        {
            ["About"] = "_About MarkupDesk…",
            ["AboutVersion"] = "Version {0}",
            ["Association"] = "File association",
            ["AssociationFailed"] = "The file association could not be set up",
            ["AssociationQuestion"] = "MarkupDesk is now registered for .md files. Windows asks you to confirm the default app yourself. Open the default apps settings?",
            ["AssociationRemoved"] = "The association of .md files with MarkupDesk was removed.",
            ["Browse"] = "Browse…",
            ["Cancel"] = "Cancel",
            ["CheckOnStartup"] = "Check for updates on startup",
            ["CheckUpdates"] = "Check for _updates…",
            ["CopyHelpImages"] = "Copy images too",
            ["CopyWiki"] = "_Copy to clipboard",
            ["DestinationFile"] = "Destination file",
            ["DestinationFolder"] = "Destination folder",
            ["DokuWiki"] = "_DokuWiki",
            ["DownloadingUpdate"] = "Downloading update…",
            ["Exit"] = "E_xit",
            ["Export"] = "E_xport",
            ["ExportWiki"] = "_Export as text file…",
            ["ExportWikiTitle"] = "Export DokuWiki text",
            ["ExportWord"] = "As _Word document…",
            ["ExportWordTitle"] = "Export as Word document",
            ["FeedbackBug"] = "Bug report",
            ["FeedbackDescription"] = "Description",
            ["FeedbackDescriptionRequired"] = "Please enter a description.",
            ["FeedbackFeature"] = "Feature request",
            ["FeedbackGeneral"] = "General feedback",
            ["FeedbackIntro"] = "Report a bug, ask for a feature or tell us what you think.",
            ["FeedbackMenu"] = "Send _feedback…",
            ["FeedbackNoAddress"] = "No feedback address is set (environment variable MARKUPDESK_FEEDBACK_URL).",
            ["FeedbackPayloadSize"] = "Size: {0} of {1} bytes",
            ["FeedbackPrivacy"] = "Only the type, subject, description and, where chosen, the program version, operating system, .NET version and language are sent.",
            ["FeedbackSend"] = "Send",
            ["FeedbackSendError"] = "The feedback could not be sent: {0}",
            ["FeedbackSending"] = "Sending…",
            ["FeedbackSent"] = "Thank you, your feedback was sent.",
            ["FeedbackServerAnswer"] = "The feedback server answered: {0}",
            ["FeedbackSubject"] = "Subject",
            ["FeedbackSubjectRequired"] = "Please enter a subject.",
            ["FeedbackTechnicalInfo"] = "Include technical information",
            ["FeedbackTitle"] = "Send feedback",
            ["FeedbackTooLarge"] = "At {0} bytes the feedback is too large (at most {1} bytes).",
            ["FeedbackType"] = "Type",
            ["FeedbackUnreachable"] = "The feedback server cannot be reached: {0}",
            ["File"] = "_File",
            ["Help"] = "_Help",
            ["HelpFileFilter"] = "Compiled HTML Help (*.chm)|*.chm",
            ["HelpFormatsHint"] = "Compiled HTML Help files (.chm) are read.",
            ["HelpNoTopics"] = "The file holds no help topics.",
            ["HelpSingleFile"] = "One Markdown file",
            ["HelpSplitFiles"] = "One Markdown file per topic, with index.md",
            ["Import"] = "Import",
            ["ImportHelp"] = "_Import help…",
            ["ImportHelpDescription"] = "Turns a Windows help file into Markdown, in the order of its table of contents.",
            ["ImportHelpDone"] = "Import complete",
            ["ImportHelpDoneText"] = "{0} topics were imported to {1}. Open it now?",
            ["ImportHelpFailed"] = "The import failed",
            ["ImportingHelp"] = "Importing help…",
            ["Language"] = "_Language",
            ["Markdown"] = "Markdown",
            ["MarkdownFilter"] = "Markdown (*.md;*.markdown)|*.md;*.markdown",
            ["New"] = "_New",
            ["No"] = "No",
            ["NoUpdates"] = "No updates available.",
            ["Open"] = "_Open…",
            ["OpenFailed"] = "The file could not be opened",
            ["OpenMarkdown"] = "Open Markdown file",
            ["Opened"] = "Opened: {0}",
            ["Output"] = "Output",
            ["Preview"] = "Preview",
            ["PreviewEmpty"] = "The preview appears here as soon as you write Markdown.",
            ["Ready"] = "Ready",
            ["RecentFileMissing"] = "The file {0} no longer exists. It was removed from the list.",
            ["RecentFiles"] = "_Recent files",
            ["RegisterMd"] = "_Register .md files",
            ["Save"] = "_Save",
            ["SaveAs"] = "Save _as…",
            ["SaveChangesQuestion"] = "The document has unsaved changes. Save them now?",
            ["SaveFailed"] = "The file could not be saved",
            ["SaveMarkdown"] = "Save Markdown file",
            ["SaveMarkdownFilter"] = "Markdown (*.md)|*.md",
            ["Saved"] = "Saved: {0}",
            ["SearchingUpdates"] = "Checking for updates…",
            ["SelectHelpDestination"] = "Please give a destination for the import.",
            ["SelectHelpFolder"] = "Choose destination folder",
            ["SelectHelpOutput"] = "Choose destination file",
            ["SelectHelpSource"] = "Choose help file",
            ["SelectValidHelpSource"] = "Please choose an existing help file (.chm).",
            ["SourceFile"] = "Help file",
            ["Subtitle"] = "Write and preview Markdown, pass it on as DokuWiki or Word",
            ["Tools"] = "_Tools",
            ["UnregisterFailed"] = "The association could not be removed",
            ["UnregisterMd"] = "Remove _association",
            ["Unsaved"] = "Unsaved changes",
            ["Untitled"] = "Untitled",
            ["UpToDate"] = "Up to date",
            ["UpToDateText"] = "You are using the newest version of MarkupDesk.",
            ["UpdateAvailable"] = "Update available",
            ["UpdateFailed"] = "The update failed",
            ["UpdateFeedAddress"] = "Address of the update feed",
            ["UpdateNotConfigured"] = "No update address set",
            ["UpdateNotConfiguredStatus"] = "Update check not set up.",
            ["UpdateNotConfiguredText"] = "Enter the address of the update feed under Tools → Update settings.",
            ["UpdateQuestion"] = "Version {0} is available.\n\n{1}\n\nDownload and install it now?",
            ["UpdateSettings"] = "_Update settings…",
            ["Welcome"] = "# Welcome to MarkupDesk\n\nWrite **Markdown** on the left, the *preview* shows on the right.\n\n## What works\n\n- Headings, lists and quotes\n- `Code` inline and as a block\n- [Links](https://www.markdownguide.org)\n\n| Format | Menu |\n| --- | --- |\n| DokuWiki | DokuWiki |\n| Word | Export |\n\n```csharp\nConsole.WriteLine(\"Hello\");\n```\n\n> Tip: open existing .md files from the File menu.\n",
            ["WikiCopied"] = "DokuWiki text copied to the clipboard.",
            ["WikiExportFailed"] = "The DokuWiki export failed",
            ["WikiExported"] = "DokuWiki text exported: {0}",
            ["WikiFilter"] = "DokuWiki text (*.txt)|*.txt",
            ["WikiSource"] = "DokuWiki source",
            ["WordExportDone"] = "Word export complete",
            ["WordExportDoneText"] = "The Word document was created.",
            ["WordExportFailed"] = "The Word export failed",
            ["WordExported"] = "Word document exported: {0}",
            ["WordFilter"] = "Word document (*.docx)|*.docx",
            ["WordsChars"] = "{0} words, {1} characters",
            ["Yes"] = "Yes"
        }
    };
}
