/*
 * Main editor window. It keeps Markdown source in Editor and, after a short pause in typing,
 * renders a preview, a DokuWiki conversion and a word count from it. The window tracks the open
 * file's path and an unsaved-changes flag. Every action that would replace the text, start an
 * update or close the window first passes through ConfirmDiscardChanges, which can call SaveFile
 * and cancels the action if saving fails. When the language changes, all menu headers and dynamic
 * menus are rebuilt, and an optional update check runs once the window has loaded.
 */
using MarkupDesk.Dialogs;
using MarkupDesk.Services;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace MarkupDesk;

public partial class MainWindow : Window
{
    /// <summary>
    /// Debounces rendering: each text change restarts this timer, so RefreshOutputs runs once
    /// typing pauses for 180 ms. RefreshOutputs stops the timer itself, so each pause gives only
    /// one refresh.
    /// </summary>
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// Path of the open document, or null for a new one. LoadFile stores the full path, while
    /// SaveFile stores the dialog's file name as returned.
    /// </summary>
    private string? _currentFile;
    private bool _isDirty;
    /// <summary>
    /// Set while the code assigns Editor.Text itself, so Editor_TextChanged does not mark the
    /// document dirty. The preview timer still restarts.
    /// </summary>
    private bool _suppressChanges;

    public MainWindow()
    {
        InitializeComponent();
        BuildLanguageMenu();
        BuildRecentFilesMenu();
        ApplyLocalization();
        // The timer has to exist before the welcome text is assigned below, because
        // Editor_TextChanged restarts it.
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        _previewTimer.Tick += (_, _) => RefreshOutputs();
        // The welcome text is loaded under suppression, so closing right away gives no save
        // prompt.
        _suppressChanges = true;
        Editor.Text = LocalizationService.T("Welcome");
        _suppressChanges = false;
        _isDirty = false;
        // Renders at once instead of waiting for the timer that the welcome text just started.
        RefreshOutputs();
        UpdateTitle();
        // Adds Ctrl+Shift+S as an extra key gesture for the SaveAs command.
        InputBindings.Add(new KeyBinding(ApplicationCommands.SaveAs, Key.S, ModifierKeys.Control | ModifierKeys.Shift));
        // The check waits until the window has loaded, so any dialog has a visible owner. Passing
        // manual: false keeps it silent unless an update is found.
        Loaded += async (_, _) =>
        {
            if (UpdateService.GetSettings().CheckOnStartup)
                await CheckForUpdatesAsync(manual: false);
        };
    }

    /// <summary>
    /// Goes straight to LoadFile without the discard prompt, since nothing has been edited yet at
    /// that point.
    /// </summary>
    public void OpenFromCommandLine(string path) => LoadFile(path);

    private void Editor_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Only user edits mark the document dirty, but the render timer restarts in both cases.
        if (!_suppressChanges) { _isDirty = true; UpdateTitle(); }
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private void RefreshOutputs()
    {
        _previewTimer.Stop();
        Preview.Document = MarkdownRenderer.Render(Editor.Text);
        DokuWikiText.Text = DokuWikiConverter.Convert(Editor.Text);
        // A null separator array splits on any whitespace and drops empty entries. For example,
        // "Hello  world\n" gives 2 words and 13 characters.
        var words = Editor.Text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length;
        StatisticsText.Text = LocalizationService.T("WordsChars", words, Editor.Text.Length);
    }

    private void New_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (!ConfirmDiscardChanges()) return;
        // Clearing is done under suppression, so a new document starts clean.
        _suppressChanges = true; Editor.Clear(); _suppressChanges = false;
        _currentFile = null; _isDirty = false; RefreshOutputs(); UpdateTitle(); Editor.Focus();
    }

    private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (!ConfirmDiscardChanges()) return;
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.T("OpenMarkdown"),
            Filter = LocalizationService.T("MarkdownFilter")
        };
        if (dialog.ShowDialog(this) == true) LoadFile(dialog.FileName);
    }

    /// <summary>
    /// If the read throws, nothing after it runs: the editor text, path and dirty flag keep their
    /// previous values and an error is shown. The finally block always clears suppression,
    /// including on failure.
    /// </summary>
    private void LoadFile(string path)
    {
        try
        {
            _suppressChanges = true;
            Editor.Text = File.ReadAllText(path, Encoding.UTF8);
            _currentFile = Path.GetFullPath(path);
            _isDirty = false;
            // The full path is stored in the recent list first, and the menu is then rebuilt from
            // that list.
            RecentFilesService.Add(_currentFile);
            BuildRecentFilesMenu();
            RefreshOutputs();
            UpdateTitle();
            StatusText.Text = LocalizationService.T("Opened", _currentFile);
        }
        catch (Exception ex) { AppDialog.ShowError(this, LocalizationService.T("OpenFailed"), ex.Message); }
        finally { _suppressChanges = false; }
    }

    private void Save_Executed(object sender, ExecutedRoutedEventArgs e) => SaveFile(false);
    private void SaveAs_Executed(object sender, ExecutedRoutedEventArgs e) => SaveFile(true);

    /// <summary>
    /// Returns true only when the file was written. It returns false when the dialog is cancelled
    /// or the write throws, and ConfirmDiscardChanges relies on this to abort the pending action.
    /// </summary>
    private bool SaveFile(bool saveAs)
    {
        var target = _currentFile;
        if (saveAs || string.IsNullOrWhiteSpace(target))
        {
            var dialog = new SaveFileDialog
            {
                Title = LocalizationService.T("SaveMarkdown"),
                Filter = LocalizationService.T("SaveMarkdownFilter"),
                DefaultExt = ".md",
                AddExtension = true,
                FileName = target == null ? LocalizationService.T("Untitled") : Path.GetFileName(target)
            };
            if (dialog.ShowDialog(this) != true) return false;
            target = dialog.FileName;
        }

        try
        {
            // UTF8Encoding(false) writes UTF-8 without a byte order mark, while loading reads with
            // Encoding.UTF8.
            File.WriteAllText(target, Editor.Text, new UTF8Encoding(false));
            // After Save As, the new path becomes the current document, so later plain saves go
            // there.
            _currentFile = target;
            _isDirty = false;
            UpdateTitle();
            StatusText.Text = LocalizationService.T("Saved", target);
            return true;
        }
        catch (Exception ex)
        {
            AppDialog.ShowError(this, LocalizationService.T("SaveFailed"), ex.Message);
            return false;
        }
    }

    private void CopyDokuWiki_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Clipboard.SetText(DokuWikiText.Text);
        StatusText.Text = LocalizationService.T("WikiCopied");
    }

    private void ExportDokuWiki_Click(object sender, RoutedEventArgs e)
    {
        // The default name reuses the document's base name, so a document saved as notes.md
        // suggests notes.txt.
        var defaultName = _currentFile == null ? "DokuWiki-Seite.txt" : Path.GetFileNameWithoutExtension(_currentFile) + ".txt";
        var dialog = new SaveFileDialog
        {
            Title = LocalizationService.T("ExportWikiTitle"),
            Filter = LocalizationService.T("WikiFilter"),
            FileName = defaultName,
            DefaultExt = ".txt",
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Writes the conversion currently shown in the DokuWiki tab rather than converting the
            // editor text again.
            File.WriteAllText(dialog.FileName, DokuWikiText.Text, new UTF8Encoding(false));
            StatusText.Text = LocalizationService.T("WikiExported", dialog.FileName);
        }
        catch (Exception ex) { AppDialog.ShowError(this, LocalizationService.T("WikiExportFailed"), ex.Message); }
    }

    private void ExportWord_Click(object sender, RoutedEventArgs e)
    {
        var defaultName = _currentFile == null ? "MarkupDesk-Dokument.docx" : Path.GetFileNameWithoutExtension(_currentFile) + ".docx";
        var dialog = new SaveFileDialog
        {
            Title = LocalizationService.T("ExportWordTitle"),
            Filter = LocalizationService.T("WordFilter"),
            FileName = defaultName,
            DefaultExt = ".docx",
            AddExtension = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            WordExportService.Export(Editor.Text, dialog.FileName, _currentFile);
            StatusText.Text = LocalizationService.T("WordExported", dialog.FileName);
            AppDialog.ShowInfo(this, LocalizationService.T("WordExportDone"), LocalizationService.T("WordExportDoneText"));
        }
        catch (Exception ex) { AppDialog.ShowError(this, LocalizationService.T("WordExportFailed"), ex.Message); }
    }

    private void AssociateMarkdown_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Registration runs before the question, so answering No still leaves it registered.
            // Yes only opens the Windows default-apps settings page.
            FileAssociationService.Register();
            if (AppDialog.Show(this, LocalizationService.T("AssociationQuestion"), LocalizationService.T("Association"),
                AppDialogButtons.YesNo, AppDialogIcon.Information) == AppDialogResult.Yes)
            {
                // A ms-settings: URI can only be opened through the shell, which is why
                // UseShellExecute is true.
                Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
            }
        }
        catch (Exception ex) { AppDialog.ShowError(this, LocalizationService.T("AssociationFailed"), ex.Message); }
    }

    private void RemoveAssociation_Click(object sender, RoutedEventArgs e)
    {
        try { FileAssociationService.Unregister(); AppDialog.ShowInfo(this, LocalizationService.T("Association"), LocalizationService.T("AssociationRemoved")); }
        catch (Exception ex) { AppDialog.ShowError(this, LocalizationService.T("UnregisterFailed"), ex.Message); }
    }

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();
    private void Feedback_Click(object sender, RoutedEventArgs e) => new FeedbackWindow { Owner = this }.ShowDialog();
    private void ImportHelp_Click(object sender, RoutedEventArgs e) => new HelpImportWindow { Owner = this }.ShowDialog();
    private void UpdateSettings_Click(object sender, RoutedEventArgs e) => new UpdateSettingsWindow { Owner = this }.ShowDialog();
    /// <summary>
    /// An async void handler; CheckForUpdatesAsync catches every exception itself, so nothing
    /// escapes to the dispatcher.
    /// </summary>
    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync(manual: true);

    /// <summary>
    /// The manual flag decides how much feedback is given. An automatic run shows only the offer of
    /// an available update and stays silent on no update, missing configuration or errors.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        if (manual) StatusText.Text = LocalizationService.T("SearchingUpdates");
        try
        {
            var update = await UpdateService.CheckAsync();
            if (update == null)
            {
                if (manual)
                {
                    AppDialog.ShowInfo(this, LocalizationService.T("UpToDate"), LocalizationService.T("UpToDateText"));
                    // The status bar keeps the answer once the dialog is closed.
                    StatusText.Text = LocalizationService.T("NoUpdates");
                }
                return;
            }

            // Two gates come before any download: the user must accept the update, then settle
            // unsaved changes. Declining either one returns without downloading.
            var answer = AppDialog.Show(this, LocalizationService.T("UpdateQuestion", update.Version, update.ReleaseNotes), LocalizationService.T("UpdateAvailable"), AppDialogButtons.YesNo, AppDialogIcon.Update);
            if (answer != AppDialogResult.Yes) return;
            if (!ConfirmDiscardChanges()) return;
            StatusText.Text = LocalizationService.T("DownloadingUpdate");
            var textBeforeDownload = Editor.Text;
            var downloaded = await UpdateService.DownloadAsync(update);
            // Changes from before the download were already saved or discarded above, so only edits
            // made while it ran are confirmed here. The dirty flag is then cleared; otherwise Close
            // would trigger the save prompt a second time in Window_Closing.
            _isDirty &= Editor.Text != textBeforeDownload;
            // Cancelling here leaves the downloaded update unstarted and the window open.
            if (!ConfirmDiscardChanges()) return;
            _isDirty = false;
            UpdateTitle();
            // The update is started before the window closes. Because the dirty flag is already
            // clear, Window_Closing lets the close proceed.
            UpdateService.StartUpdate(downloaded);
            Close();
        }
        catch (UpdateNotConfiguredException)
        {
            if (manual)
            {
                AppDialog.ShowInfo(this, LocalizationService.T("UpdateNotConfigured"), LocalizationService.T("UpdateNotConfiguredText"));
                StatusText.Text = LocalizationService.T("UpdateNotConfiguredStatus");
            }
        }
        catch (Exception ex)
        {
            if (manual)
            {
                AppDialog.ShowError(this, LocalizationService.T("UpdateFailed"), ex.Message);
                StatusText.Text = LocalizationService.T("UpdateFailed") + ".";
            }
        }
    }

    /// <summary>
    /// Returns true when there is nothing unsaved, when the user picks No, or when Yes leads to a
    /// successful save. Cancel, any other dialog result, or a failed or cancelled save returns
    /// false.
    /// </summary>
    private bool ConfirmDiscardChanges()
    {
        if (!_isDirty) return true;
        var result = AppDialog.Show(this, LocalizationService.T("SaveChangesQuestion"), LocalizationService.T("Unsaved"),
            AppDialogButtons.YesNoCancel, AppDialogIcon.Warning);
        return result switch
        {
            AppDialogResult.Yes => SaveFile(false),
            AppDialogResult.No => true,
            _ => false
        };
    }

    private void UpdateTitle()
    {
        var name = _currentFile == null ? LocalizationService.T("Untitled") : Path.GetFileName(_currentFile);
        FileNameText.Text = name + (_isDirty ? " *" : string.Empty);
        // For example, a modified notes.md gives the title "notes.md * – MarkupDesk".
        Title = name + (_isDirty ? " *" : string.Empty) + " – MarkupDesk";
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancels the close when the user cancels the prompt or the save fails.
        if (!ConfirmDiscardChanges()) e.Cancel = true;
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The menu is rebuilt after each change so that only the current language stays checked, since
    /// checkable items toggle themselves when clicked.
    /// </summary>
    private void BuildLanguageMenu()
    {
        LanguageMenu.Items.Clear();
        foreach (var language in LocalizationService.Languages)
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Header = language.DisplayName,
                Tag = language.Code,
                IsCheckable = true,
                IsChecked = language.Code == LocalizationService.CurrentLanguage
            };
            item.Click += Language_Click;
            LanguageMenu.Items.Add(item);
        }
    }

    private void BuildRecentFilesMenu()
    {
        RecentFilesMenu.Items.Clear();
        var files = RecentFilesService.GetFiles();
        // When the list is empty, both the submenu and its separator are hidden.
        RecentFilesMenu.Visibility = files.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        RecentFilesSeparator.Visibility = RecentFilesMenu.Visibility;

        for (var i = 0; i < files.Count; i++)
        {
            var file = files[i];
            var item = new System.Windows.Controls.MenuItem
            {
                Header = $"_{i + 1}  {file}",
                Tag = file,
                ToolTip = file
            };
            item.Click += RecentFile_Click;
            RecentFilesMenu.Items.Add(item);
        }
    }

    private void RecentFile_Click(object sender, RoutedEventArgs e)
    {
        // Unsaved changes are confirmed before the file's existence is checked. Cancelling ends
        // the click without touching the list.
        if (sender is not System.Windows.Controls.MenuItem item || item.Tag is not string path || !ConfirmDiscardChanges()) return;
        // A missing file is removed from the stored list and the menu before the error is shown.
        if (!File.Exists(path))
        {
            RecentFilesService.Remove(path);
            BuildRecentFilesMenu();
            AppDialog.ShowError(this, LocalizationService.T("OpenFailed"), LocalizationService.T("RecentFileMissing", path));
            return;
        }
        LoadFile(path);
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem item || item.Tag is not string code) return;
        LocalizationService.SetLanguage(code);
        // Headers are reapplied and the dynamic menus rebuilt, since their text comes from
        // LocalizationService. Refreshing the outputs and title re-localizes the statistics line
        // and the untitled name.
        ApplyLocalization();
        BuildLanguageMenu();
        BuildRecentFilesMenu();
        RefreshOutputs();
        UpdateTitle();
    }

    /// <summary>
    /// Also resets the status bar to the ready text on every call, including language changes.
    /// </summary>
    private void ApplyLocalization()
    {
        FileMenu.Header = LocalizationService.T("File");
        NewMenuItem.Header = LocalizationService.T("New");
        OpenMenuItem.Header = LocalizationService.T("Open");
        ImportHelpMenuItem.Header = LocalizationService.T("ImportHelp");
        RecentFilesMenu.Header = LocalizationService.T("RecentFiles");
        SaveMenuItem.Header = LocalizationService.T("Save");
        SaveAsMenuItem.Header = LocalizationService.T("SaveAs");
        ExitMenuItem.Header = LocalizationService.T("Exit");
        DokuWikiMenu.Header = LocalizationService.T("DokuWiki");
        CopyWikiMenuItem.Header = LocalizationService.T("CopyWiki");
        ExportWikiMenuItem.Header = LocalizationService.T("ExportWiki");
        ExportMenu.Header = LocalizationService.T("Export");
        ExportWordMenuItem.Header = LocalizationService.T("ExportWord");
        ToolsMenu.Header = LocalizationService.T("Tools");
        AssociateMenuItem.Header = LocalizationService.T("RegisterMd");
        RemoveAssociationMenuItem.Header = LocalizationService.T("UnregisterMd");
        LanguageMenu.Header = LocalizationService.T("Language");
        UpdateSettingsMenuItem.Header = LocalizationService.T("UpdateSettings");
        HelpMenu.Header = LocalizationService.T("Help");
        CheckUpdatesMenuItem.Header = LocalizationService.T("CheckUpdates");
        FeedbackMenuItem.Header = LocalizationService.T("FeedbackMenu");
        AboutMenuItem.Header = LocalizationService.T("About");
        SubtitleText.Text = LocalizationService.T("Subtitle");
        // Toolbar buttons reuse the menu strings without their access-key underscores, and Open
        // also drops a trailing ellipsis.
        OpenButton.Content = LocalizationService.T("Open").Replace("_", string.Empty).TrimEnd('…');
        SaveButton.Content = LocalizationService.T("Save").Replace("_", string.Empty);
        MarkdownHeadingText.Text = LocalizationService.T("Markdown");
        PreviewTab.Header = LocalizationService.T("Preview");
        DokuWikiSourceTab.Header = LocalizationService.T("WikiSource");
        StatusText.Text = LocalizationService.T("Ready");
    }
}
