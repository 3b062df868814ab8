/*
 * Checks that SetLanguage switches the texts T returns, fills numbered arguments into them, and
 * writes the chosen code to language.txt under the test profile folder. A key with no entry comes
 * back as the key itself.
 */
using MarkupDesk.Services;

namespace MarkupDesk.Tests;

public class LocalizationServiceTests
{
    [Fact]
    public void SetLanguageSwitchesTextsAndFormatsArguments()
    {
        LocalizationService.SetLanguage("en");
        Assert.Equal("en", LocalizationService.CurrentLanguage);
        Assert.Equal("3 words, 12 characters", LocalizationService.T("WordsChars", 3, 12));

        LocalizationService.SetLanguage("de");
        Assert.Equal("3 Wörter, 12 Zeichen", LocalizationService.T("WordsChars", 3, 12));
        Assert.Equal("de", File.ReadAllText(Path.Combine(TestProfile.Folder, "MarkupDesk", "language.txt")));
        Assert.Equal("NoSuchKey", LocalizationService.T("NoSuchKey"));
    }
}
