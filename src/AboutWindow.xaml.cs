using System.Windows;
using MarkupDesk.Services;

namespace MarkupDesk;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // The title reuses the menu caption without the access-key underscore and the ellipsis.
        Title = LocalizationService.T("About").Replace("_", string.Empty).TrimEnd('…');
        VersionText.Text = LocalizationService.T("AboutVersion", typeof(AboutWindow).Assembly.GetName().Version!.ToString(3));
        SubtitleText.Text = LocalizationService.T("Subtitle");
    }
}
