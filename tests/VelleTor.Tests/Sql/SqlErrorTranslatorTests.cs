/*
 * Tests how SqlErrorTranslator maps server error records to coded user messages by operation,
 * error number, text and backup path. It also tests how SqlBackupRunner reads a progress
 * percentage from info messages and how SqlRestoreRunner.Evaluate treats CHECKDB output. Each
 * translation case puts its error before a trailing 3013 record, so the specific first error is
 * the one that picks the code.
 */
using VelleTor.Backup.Sql;
using VelleTor.Core;

namespace VelleTor.Tests.Sql;

public sealed class SqlErrorTranslatorTests
{
    private const string Abnormal = "BACKUP DATABASE is terminating abnormally.";

    /// <summary>
    /// One number can map to different codes. 229 gives SQL-1108 for a query but SQL-1115 for a
    /// verify. 3201 with OS error 5 gives SQL-1101 for a local path but SQL-1117 for a UNC path. An
    /// unlisted number such as 50000 falls back to SQL-1105.
    /// </summary>
    [Theory]
    [InlineData(SqlOperation.Connect, 53, "A network-related or instance-specific error occurred.", null, "SQL-1002")]
    [InlineData(SqlOperation.Query, 229, "The SELECT permission was denied on the object 'backupset'.", null, "SQL-1108")]
    [InlineData(SqlOperation.Verify, 229, "The SELECT permission was denied.", @"D:\b\x.bak", "SQL-1115")]
    [InlineData(SqlOperation.Backup, 3201, "Cannot open backup device 'D:\\b\\x.bak'. Operating system error 5(Access is denied.).", @"D:\b\x.bak", "SQL-1101")]
    [InlineData(SqlOperation.Backup, 3201, "Cannot open backup device. Operating system error 5(Access is denied.).", @"\\nas\b\x.bak", "SQL-1117")]
    [InlineData(SqlOperation.Backup, 3202, "Write on 'x.bak' failed: 112(There is not enough space on the disk.)", @"D:\b\x.bak", "SQL-1102")]
    [InlineData(SqlOperation.Restore, 3201, "Cannot open backup device. Operating system error 2(The system cannot find the file specified.).", @"D:\b\x.bak", "SQL-1207")]
    [InlineData(SqlOperation.Backup, 50000, "Something else.", @"D:\b\x.bak", "SQL-1105")]
    public void ServerErrors_MapToTheirMessage(SqlOperation operation, int number, string text, string? path, string code)
    {
        var context = new SqlErrorContext(operation, "127.0.0.1", "Sales", path, "sa");

        // The trailing "terminating abnormally" line never decides the message.
        var error = SqlErrorTranslator.Translate([new SqlErrorRecord(number, text), new SqlErrorRecord(3013, Abnormal)], context, null);

        Assert.Equal(code, error.UserMessage.Code);
        // The translated exception message keeps the server's own text, whatever code was chosen.
        Assert.Contains(text, error.Message);
    }

    [Fact]
    public void LoginFailure_NamesServerAndLogin()
    {
        var context = new SqlErrorContext(SqlOperation.Connect, "127.0.0.1", LoginName: "sa");

        var error = SqlErrorTranslator.Translate([new SqlErrorRecord(18456, "Login failed for user 'sa'.")], context, null);

        Assert.Equal("SQL-1001", error.UserMessage.Code);
        Assert.Equal(["127.0.0.1", "sa"], error.UserMessage.Args);
    }

    [Theory]
    [InlineData(3211, "10 percent processed.", 10)]
    [InlineData(3014, "BACKUP DATABASE successfully processed 305 pages in 0.1 seconds.", null)]
    public void ProgressMessages_GiveThePercent(int number, string text, int? percent)
        => Assert.Equal(percent, SqlBackupRunner.ParsePercent(number, text));

    [Fact]
    public void CheckDb_CountsEveryFindingButKeepsFive()
    {
        // 300 integrity findings of one kind, more than MaxCheckDbMessages, so counting and
        // truncation can both be seen.
        var findings = Enumerable.Range(0, 300).Select(i => new SqlErrorRecord(8928, $"Object ID {i}: page could not be processed.")).ToList();

        var result = SqlRestoreRunner.Evaluate(findings, new SqlErrorContext(SqlOperation.CheckDb, "127.0.0.1", "VelleTor_Test_Sales_20240501220000"));

        Assert.False(result.Clean);
        Assert.Equal(300, result.ErrorCount);
        Assert.Equal(SqlRestoreRunner.MaxCheckDbMessages, result.FirstMessages!.Count);
    }

    [Fact]
    public void CheckDb_AnOperationalErrorFailsTheCheck()
    {
        var context = new SqlErrorContext(SqlOperation.CheckDb, "127.0.0.1", "VelleTor_Test_Sales_20240501220000");

        // A deadlock is an operational failure rather than a CHECKDB finding, so Evaluate throws
        // with SQL-1205 instead of returning an unclean result.
        var error = Assert.Throws<SdlException>(() => SqlRestoreRunner.Evaluate([new SqlErrorRecord(1205, "Transaction was deadlocked.")], context));

        Assert.Equal("SQL-1205", error.UserMessage.Code);
    }
}
