namespace MarkupDesk.Services;

internal static class FileAssociationService
{
    public static void Register() => throw new NotImplementedException();
    public static void Unregister() => throw new NotImplementedException();
}
