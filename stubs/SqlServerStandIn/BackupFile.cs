// Stand-in for SQL Server, for tests and local runs only: the stand-in's backup file (.bak) format.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SqlServerStandIn;

/// <summary>One file of the database as RESTORE FILELISTONLY lists it.</summary>
public sealed record BackupFileEntry(string LogicalName, string PhysicalName, string Type, long Size);

/// <summary>The backup set description carried at the head of the file.</summary>
public sealed record BackupHeader(
    string DatabaseName, Guid DatabaseGuid, string Type, Guid BackupSetUuid, string? Name, string? Description,
    long FirstLsn, long LastLsn, long CheckpointLsn, long DatabaseBackupLsn, Guid? DifferentialBaseGuid,
    string RecoveryModel, bool Compressed, bool HasChecksums, DateTime Start, DateTime Finish, List<BackupFileEntry> Files);

/// <summary>
/// Layout: magic line, header length (int32), header JSON, the database image (the SQLite file, gzip when
/// COMPRESSION), SHA-256 of everything before it. A full, differential or log backup all carry the database as it
/// was when the backup ran, so restoring the last file of a chain gives that state.
/// </summary>
public static class BackupFile
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("VELLETOR-SQL-STANDIN-BACKUP/1\n");

    public static long Write(string path, BackupHeader header, byte[] image)
    {
        var body = header.Compressed ? Gzip(image) : image;
        var json = JsonSerializer.SerializeToUtf8Bytes(header);
        using var buffer = new MemoryStream();
        buffer.Write(Magic);
        buffer.Write(BitConverter.GetBytes(json.Length));
        buffer.Write(json);
        buffer.Write(body);
        buffer.Write(SHA256.HashData(buffer.ToArray()));
        File.WriteAllBytes(path, buffer.ToArray());
        return buffer.Length;
    }

    /// <summary>Reads and checks a backup file; failures carry SQL Server's numbers (3201, 3241, 3183/3189).</summary>
    public static (BackupHeader Header, byte[] Image) Read(string path, bool verify, string terminating)
    {
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new SqlFailure((3201, 16, $"Cannot open backup device '{path}'. Operating system error 2(The system cannot find the file specified.)."),
                (3013, 16, terminating));
        }
        catch (UnauthorizedAccessException)
        {
            throw new SqlFailure((3201, 16, $"Cannot open backup device '{path}'. Operating system error 5(Access is denied.)."), (3013, 16, terminating));
        }
        var malformed = new SqlFailure(
            (3241, 16, $"The media family on device '{path}' is incorrectly formed. SQL Server cannot process this media family."),
            (3013, 16, terminating));
        if (data.Length < Magic.Length + 4 + 32 || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw malformed;
        var jsonLength = BitConverter.ToInt32(data, Magic.Length);
        var bodyStart = Magic.Length + 4 + jsonLength;
        if (jsonLength <= 0 || bodyStart > data.Length - 32) throw malformed;
        BackupHeader header;
        try { header = JsonSerializer.Deserialize<BackupHeader>(data.AsSpan(Magic.Length + 4, jsonLength))!; }
        catch (JsonException) { throw malformed; }
        if (!SHA256.HashData(data.AsSpan(0, data.Length - 32)).AsSpan().SequenceEqual(data.AsSpan(data.Length - 32)))
        {
            throw verify
                ? new SqlFailure((3189, 16, $"Damage to the backup set was detected."), (3013, 16, terminating))
                : new SqlFailure((3183, 16, $"RESTORE detected an error on page (1:1) in database \"{header.DatabaseName}\" as read from the backup set."),
                    (3013, 16, terminating));
        }
        var body = data.AsSpan(bodyStart, data.Length - 32 - bodyStart).ToArray();
        return (header, header.Compressed ? Gunzip(body) : body);
    }

    private static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal)) gzip.Write(data);
        return output.ToArray();
    }

    private static byte[] Gunzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress)) gzip.CopyTo(output);
        return output.ToArray();
    }
}
