namespace kmSqlReplicate.ClassObj;

/// <summary>
/// Shared declarations of the service, imported by ServiceMain.
/// </summary>
internal static class ClsDeclarations
{
}
