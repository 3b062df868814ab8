/*
 * A WPF dialog that collects a help source file, an output mode (one Markdown file or a folder of
 * split files) and an image-copy choice, then passes them to WindowsHelpImportService.ImportAsync.
 * Picking a source or switching mode fills in a suggested destination beside the source, and the
 * mode also decides whether browsing asks for a folder or a file. While the import runs, SetBusy
 * shows a progress panel and disables the buttons. On success the window closes with DialogResult
 * true, after optionally opening the output.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.IO;
using MarkupDesk.Dialogs;
using MarkupDesk.Services;
using Microsoft.Win32;

namespace MarkupDesk;

public partial class HelpImportWindow : Window
{
    public HelpImportWindow()
    {
        InitializeComponent();
        ApplyLocalization();
    }

    private void ApplyLocalization()
    {
        Title = LocalizationService.T("ImportHelp");
        // The heading reuses the title text without underscores and a trailing ellipsis, so
        // "_Import Help…" reads "Import Help".
        HeadingText.Text = LocalizationService.T("ImportHelp").Replace("_", string.Empty).TrimEnd('…');
        DescriptionText.Text = LocalizationService.T("ImportHelpDescription");
        SourceLabel.Text = LocalizationService.T("SourceFile");
        BrowseSourceButton.Content = LocalizationService.T("Browse");
        FormatsHintText.Text = LocalizationService.T("HelpFormatsHint");
        OutputGroup.Header = LocalizationService.T("Output");
        SingleFileRadio.Content = LocalizationService.T("HelpSingleFile");
        SplitFilesRadio.Content = LocalizationService.T("HelpSplitFiles");
        CopyImagesCheckBox.Content = LocalizationService.T("CopyHelpImages");
        BrowseDestinationButton.Content = LocalizationService.T("Browse");
        ProgressText.Text = LocalizationService.T("ImportingHelp");
        CancelButton.Content = LocalizationService.T("Cancel");
        ImportButton.Content = LocalizationService.T("Import");
        // The label depends on which radio is checked, so it is set here as well as on each mode
        // change.
        UpdateDestinationLabel();
    }

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.T("SelectHelpSource"),
            Filter = LocalizationService.T("HelpFileFilter")
        };
        if (dialog.ShowDialog(this) != true) return;
        SourceTextBox.Text = dialog.FileName;
        // A newly chosen source replaces whatever destination was typed before.
        SuggestDestination();
    }

    private void BrowseDestination_Click(object sender, RoutedEventArgs e)
    {
        if (SplitFilesRadio.IsChecked == true)
        {
            var dialog = new OpenFolderDialog
            {
                Title = LocalizationService.T("SelectHelpFolder"),
                InitialDirectory = Directory.Exists(DestinationTextBox.Text) ? DestinationTextBox.Text : string.Empty
            };
            if (dialog.ShowDialog(this) == true) DestinationTextBox.Text = dialog.FolderName;
            return;
        }
        var save = new SaveFileDialog
        {
            Title = LocalizationService.T("SelectHelpOutput"),
            Filter = LocalizationService.T("SaveMarkdownFilter"),
            DefaultExt = ".md",
            AddExtension = true,
            FileName = Path.GetFileName(DestinationTextBox.Text)
        };
        if (save.ShowDialog(this) == true) DestinationTextBox.Text = save.FileName;
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var source = SourceTextBox.Text.Trim();
        var destination = DestinationTextBox.Text.Trim();
        // Both checks run before SetBusy, so a rejected input never leaves the buttons disabled.
        if (!File.Exists(source))
        {
            AppDialog.ShowError(this, LocalizationService.T("ImportHelpFailed"), LocalizationService.T("SelectValidHelpSource"));
            return;
        }
        if (string.IsNullOrWhiteSpace(destination))
        {
            AppDialog.ShowError(this, LocalizationService.T("ImportHelpFailed"), LocalizationService.T("SelectHelpDestination"));
            return;
        }
        SetBusy(true);
        try
        {
            // IsChecked is nullable, so comparing with true treats an unset state as false.
            var result = await WindowsHelpImportService.ImportAsync(new HelpImportOptions(
                source, destination, SplitFilesRadio.IsChecked == true, CopyImagesCheckBox.IsChecked == true));
            // The message is formatted with the topic count and the primary output path; answering
            // Yes opens that path through the shell.
            if (AppDialog.Show(this, LocalizationService.T("ImportHelpDoneText", result.TopicCount, result.PrimaryOutputPath), LocalizationService.T("ImportHelpDone"), AppDialogButtons.YesNo, AppDialogIcon.Information) == AppDialogResult.Yes)
                Process.Start(new ProcessStartInfo(result.PrimaryOutputPath) { UseShellExecute = true });
            // Setting DialogResult closes a modal window; the finally block still runs
            // SetBusy(false) afterwards.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any exception, including one from opening the output, is shown here and the window
            // stays open for another try.
            AppDialog.ShowError(this, LocalizationService.T("ImportHelpFailed"), ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void OutputMode_Changed(object sender, RoutedEventArgs e)
    {
        // Skips calls raised before the window has loaded, such as a Checked state set in markup.
        if (!IsLoaded) return;
        UpdateDestinationLabel();
        SuggestDestination();
    }

    private void UpdateDestinationLabel()
    {
        DestinationLabel.Text = LocalizationService.T(SplitFilesRadio.IsChecked == true ? "DestinationFolder" : "DestinationFile");
    }

    private void SuggestDestination()
    {
        // For a source at C:\Docs\guide.chm this yields C:\Docs\guide-Markdown in split mode or
        // C:\Docs\guide.md otherwise.
        if (!File.Exists(SourceTextBox.Text)) return;
        var directory = Path.GetDirectoryName(SourceTextBox.Text)!;
        var stem = Path.GetFileNameWithoutExtension(SourceTextBox.Text);
        DestinationTextBox.Text = SplitFilesRadio.IsChecked == true
            ? Path.Combine(directory, stem + "-Markdown")
            : Path.Combine(directory, stem + ".md");
    }

    private void SetBusy(bool busy)
    {
        ProgressPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ImportButton.IsEnabled = !busy;
        BrowseSourceButton.IsEnabled = !busy;
        BrowseDestinationButton.IsEnabled = !busy;
        // Cancel is disabled too, so that button cannot close the dialog mid-import.
        CancelButton.IsEnabled = !busy;
    }

    /// <summary>
    /// Setting DialogResult to false closes the modal window.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
