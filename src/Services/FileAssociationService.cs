using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MarkupDesk.Services;

/// <summary>
/// Offers MarkupDesk for .md and .markdown files for the current user, under
/// HKEY_CURRENT_USER\Software\Classes, so no administrator rights are needed. Windows has the user
/// confirm the default app in its settings; these entries put MarkupDesk on the list it shows.
/// Errors propagate to the callers.
/// </summary>
internal static class FileAssociationService
{
    private const string ProgId = "MarkupDesk.Markdown";
    private const string ClassesKey = @"Software\Classes\";
    private const int AssociationChanged = 0x08000000;
    private static readonly string[] Extensions = [".md", ".markdown"];

    public static void Register()
    {
        // The open command passes the file as the first argument, which App opens at start.
        using (var command = Registry.CurrentUser.CreateSubKey(ClassesKey + ProgId + @"\shell\open\command"))
            command.SetValue(string.Empty, $"\"{Environment.ProcessPath}\" \"%1\"");
        foreach (var extension in Extensions)
        {
            using var openWith = Registry.CurrentUser.CreateSubKey(ClassesKey + extension + @"\OpenWithProgids");
            openWith.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }
        SHChangeNotify(AssociationChanged, 0, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Removes exactly what Register wrote; the extensions' own keys stay.
    /// </summary>
    public static void Unregister()
    {
        Registry.CurrentUser.DeleteSubKeyTree(ClassesKey + ProgId, throwOnMissingSubKey: false);
        foreach (var extension in Extensions)
        {
            using var openWith = Registry.CurrentUser.OpenSubKey(ClassesKey + extension + @"\OpenWithProgids", writable: true);
            openWith?.DeleteValue(ProgId, throwOnMissingValue: false);
        }
        SHChangeNotify(AssociationChanged, 0, IntPtr.Zero, IntPtr.Zero);
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
