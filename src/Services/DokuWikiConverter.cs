namespace MarkupDesk.Services;

internal static class DokuWikiConverter
{
    public static string Convert(string markdown) => throw new NotImplementedException();
}
