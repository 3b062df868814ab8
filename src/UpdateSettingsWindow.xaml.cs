using System.Windows;
using MarkupDesk.Services;

namespace MarkupDesk;

/// <summary>
/// Edits the update settings; Cancel (IsCancel) closes without saving.
/// </summary>
public partial class UpdateSettingsWindow : Window
{
    public UpdateSettingsWindow()
    {
        InitializeComponent();
        // The title doubles as a menu caption, so the access-key underscore and the trailing
        // ellipsis are stripped.
        Title = LocalizationService.T("UpdateSettings").Replace("_", string.Empty).TrimEnd('…');
        CheckOnStartupCheckBox.Content = LocalizationService.T("CheckOnStartup");
        FeedLabel.Text = LocalizationService.T("UpdateFeedAddress");
        CancelButton.Content = LocalizationService.T("Cancel");
        SaveButton.Content = LocalizationService.T("Save").Replace("_", string.Empty);
        var settings = UpdateService.GetSettings();
        CheckOnStartupCheckBox.IsChecked = settings.CheckOnStartup;
        FeedTextBox.Text = settings.FeedUrl;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        UpdateService.SaveSettings(new UpdateSettings { CheckOnStartup = CheckOnStartupCheckBox.IsChecked == true, FeedUrl = FeedTextBox.Text.Trim() });
        DialogResult = true;
    }
}
