namespace kmSqlReplicate.DataObjClasses;

/// <summary>
/// The scripts made for one table; the values are the keys that order them: drop, create, keys
/// and indexes, then permissions.
/// </summary>
internal enum DBScriptEnums : byte
{
    DropObj = 0,
    Create = 1,
    Index = 2,
    Permissions = 3
}
