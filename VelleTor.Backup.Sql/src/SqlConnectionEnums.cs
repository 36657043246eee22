/*
 * Declares two enums: SQL connection encryption modes and operation kinds.
 */
namespace VelleTor.Backup.Sql;

public enum SqlEncryptMode
{
    Optional,
    Mandatory,
    Strict
}

public enum SqlOperation
{
    Connect,
    Query,
    Backup,
    Verify,
    Restore,
    CheckDb,
    DropTestDatabase
}
