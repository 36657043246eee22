/*
 * Starts one StandInServer in a new temp folder for each test class and exposes a
 * SqlConnectionFactory that connects to its port with SQL authentication as sa. User databases are
 * made by writing SQLite files with Orders and Customers tables straight into the server's data
 * folder, and AddOrders appends rows to the same file. Dispose stops the server, clears client
 * pools and deletes the whole folder.
 */
using Microsoft.Data.Sqlite;
using SqlServerStandIn;
using VelleTor.Backup.Sql;
using VelleTor.Core.Security;

namespace VelleTor.Tests.SqlServer;

/// <summary>The SQL Server stand-in (stubs/SqlServerStandIn) in-process, in a temp folder, and 009's factory pointed at it.</summary>
public sealed class SqlServerStandInFixture : IDisposable
{
    internal const string Password = "St4nd-in!";

    public SqlServerStandInFixture()
    {
        Folder = Directory.CreateTempSubdirectory("velletor-sql-").FullName;
        Server = new StandInServer("sa", Password, Path.Combine(Folder, "data")).Start();
        // The secret lookup ignores the name and returns Password, whatever PasswordSecretName
        // holds.
        Factory = new SqlConnectionFactory(
            new SqlConnectionOptions
            {
                Server = $"127.0.0.1,{Server.Port}",
                Authentication = SqlAuthMode.Sql,
                UserName = "sa",
                PasswordSecretName = "sql",
                Encrypt = SqlEncryptMode.Optional,
            },
            _ => new Secret(Password));
    }

    public string Folder { get; }
    public StandInServer Server { get; }
    public SqlConnectionFactory Factory { get; }

    /// <summary>A user database: a SQLite file in the stand-in's data folder with <paramref name="orders"/> rows.</summary>
    public string CreateDatabase(string name, int orders)
    {
        // With Pooling=False, disposing the connection really closes the SQLite file instead of
        // keeping it in a pool.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(Server.DataFolder, name + ".mdf")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE Orders (Id INTEGER PRIMARY KEY, Item TEXT); CREATE TABLE Customers (Id INTEGER PRIMARY KEY);";
        command.ExecuteNonQuery();
        // Customers stays empty; only Orders gets rows, one INSERT per order.
        AddOrders(name, orders);
        return name;
    }

    public void AddOrders(string name, int count)
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(Server.DataFolder, name + ".mdf")};Pooling=False");
        connection.Open();
        for (var i = 0; i < count; i++)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO Orders (Item) VALUES ('item')";
            command.ExecuteNonQuery();
        }
    }

    public void Dispose()
    {
        Server.Dispose();
        // Clears every pooled SqlClient connection in the process, not only this factory's, after
        // the server stops and before the folder is deleted.
        Microsoft.Data.SqlClient.SqlConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}
