using System.Globalization;

namespace VelleTor.Backup.Sql;

/// <summary>
/// T-SQL text for names and values in scripts shown to the operator (never in commands the tool
/// runs, which take parameters), and the server-time text of messages.
/// </summary>
public static class SqlIdentifier
{
    /// <summary>A bracketed identifier as <c>QUOTENAME</c> gives it: <c>a]b</c> becomes <c>[a]]b]</c>.</summary>
    public static string Quote(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>A Unicode string literal: <c>O'Neil</c> becomes <c>N'O''Neil'</c>.</summary>
    public static string Literal(string value) => "N'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// An msdb date as the server wrote it (server local time, no zone), e.g. <c>2024-05-01 23:15</c>.
    /// </summary>
    public static string FormatServerTime(DateTime time) => time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}
