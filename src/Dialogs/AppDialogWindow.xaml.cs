/*
 * Builds a modal message window from a heading, message, icon kind and button set, filling named
 * elements and adding localized buttons at run time. Clicking a button stores its AppDialogResult
 * and then sets DialogResult, which closes the window so AppDialog.Show can read Result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MarkupDesk.Services;

namespace MarkupDesk.Dialogs;

public partial class AppDialogWindow : Window
{
    public AppDialogResult Result { get; private set; } = AppDialogResult.None;

    public AppDialogWindow(string message, string heading, AppDialogButtons buttons, AppDialogIcon icon)
    {
        InitializeComponent();

        Title = heading;
        HeadingText.Text = heading;
        MessageText.Text = message;
        // Information and any unlisted icon kind fall through to the default glyph.
        IconText.Text = icon switch
        {
            AppDialogIcon.Warning => "\uE7BA",
            AppDialogIcon.Error => "\uEA39",
            AppDialogIcon.Question => "\uE897",
            AppDialogIcon.Update => "\uE895",
            _ => "\uE946"
        };

        // Only Error and Warning recolour the icon; other kinds keep their existing colour.
        if (icon == AppDialogIcon.Error) IconText.Foreground = Brushes.Firebrick;
        if (icon == AppDialogIcon.Warning) IconText.Foreground = Brushes.DarkGoldenrod;

        // Buttons are appended in order, so Yes lands last, and the primary flag makes it answer
        // Enter.
        switch (buttons)
        {
            case AppDialogButtons.YesNo:
                AddButton(LocalizationService.T("No"), AppDialogResult.No, false);
                AddButton(LocalizationService.T("Yes"), AppDialogResult.Yes, true);
                break;
            case AppDialogButtons.YesNoCancel:
                // Only Cancel is marked cancel, so Escape maps to it; in YesNo no button is bound
                // to Escape.
                AddButton(LocalizationService.T("Cancel"), AppDialogResult.Cancel, false, cancel: true);
                AddButton(LocalizationService.T("No"), AppDialogResult.No, false);
                AddButton(LocalizationService.T("Yes"), AppDialogResult.Yes, true);
                break;
            default:
                // This single button is both default and cancel, so Enter and Escape both press
                // it; its caption is not localized.
                AddButton("OK", AppDialogResult.Ok, true, cancel: true);
                break;
        }
    }

    private void AddButton(string caption, AppDialogResult result, bool primary, bool cancel = false)
    {
        var button = new Button
        {
            Content = caption,
            IsDefault = primary,
            IsCancel = cancel,
            Style = (Style)FindResource(primary ? "DialogPrimaryButton" : "DialogButton")
        };
        button.Click += (_, _) =>
        {
            // Result must be set before DialogResult, since setting DialogResult closes the window
            // and ends ShowDialog.
            Result = result;
            DialogResult = true;
        };
        ButtonPanel.Children.Add(button);
    }
}
