/*
 * Opens a modal AppDialogWindow and returns the button the user picked. ShowInfo and ShowError are
 * one-button shortcuts that drop the result.
 */
using System.Windows;

namespace MarkupDesk.Dialogs;

public enum AppDialogResult { None, Ok, Yes, No, Cancel }
public enum AppDialogButtons { Ok, YesNo, YesNoCancel }
public enum AppDialogIcon { Information, Warning, Error, Question, Update }

public static class AppDialog
{
    public static AppDialogResult Show(Window? owner, string message, string heading,
        AppDialogButtons buttons = AppDialogButtons.Ok, AppDialogIcon icon = AppDialogIcon.Information)
    {
        var dialog = new AppDialogWindow(message, heading, buttons, icon) { Owner = owner };
        dialog.ShowDialog();
        // Stays None if the window closes without a button click, such as from its title bar.
        return dialog.Result;
    }

    /// <summary>
    /// Takes heading before message, the reverse of Show, and swaps them back when forwarding.
    /// </summary>
    public static void ShowInfo(Window? owner, string heading, string message) =>
        Show(owner, message, heading, AppDialogButtons.Ok, AppDialogIcon.Information);

    public static void ShowError(Window? owner, string heading, string message) =>
        Show(owner, message, heading, AppDialogButtons.Ok, AppDialogIcon.Error);
}
