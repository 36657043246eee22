/*
 * Runs each CLI command once through CliApp.RunAsync against a fresh temp root and checks the exit
 * code and the message codes in the output. Run renders into a plain, wide, non-interactive
 * console. It hides the machine's environment variables and sets short pickup timing. Config
 * writes config.json. Commands that need the agent run inside WithScheduler, which loads an
 * AgentEnvironment over the same root and runs its scheduler until the command returns.
 */
using Spectre.Console;
using VelleTor.Backup.Packaging;
using VelleTor.Cli;
using VelleTor.Core.Config;
using VelleTor.Core.Hosting;
using VelleTor.Core.Results;
using VelleTor.Core.Scheduling;
using Microsoft.Extensions.Logging.Abstractions;

namespace VelleTor.Tests.Cli;

/// <summary>Each command once, through CliApp.RunAsync as Program.cs calls it, over a temp root.</summary>
public sealed class CliCommandTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("velletor-cli-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private async Task<(int Code, string Output)> Run(params string[] args)
    {
        var output = new StringWriter();
        // No ANSI, colour or interaction keeps the output as plain text that Contains can match.
        var console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Out = new AnsiConsoleOutput(output),
            Ansi = AnsiSupport.No,
            ColorSystem = ColorSystemSupport.NoColors,
            Interactive = InteractionSupport.No,
        });
        // 250 columns keep long paths and codes on one line.
        console.Profile.Width = 250;
        // The environment lookup returns null for every name, so the test machine's variables
        // cannot change what a command does.
        var dependencies = new CliDependencies
        {
            Console = console,
            Modules = InstalledModules.Create(new AgentPaths(_root)),
            GetEnvironmentVariable = _ => null,
            PickupTimeout = TimeSpan.FromSeconds(20),
            PollInterval = TimeSpan.FromMilliseconds(50),
        };
        // --root goes first, so every command works on the temp root only.
        var code = await CliApp.RunAsync(["--root", _root, .. args], dependencies);
        return (code, output.ToString());
    }

    private void Config(string json) => File.WriteAllText(Path.Combine(_root, "config.json"), json);

    /// <summary>One backup job to a local folder; no SQL password is stored, so a run fails at once with a result.</summary>
    internal static string BackupConfig(string root) => $$"""
        { "modules": { "backup": { "enabled": true,
            "connection": { "server": "127.0.0.1", "authentication": "sql", "userName": "velletor", "passwordSecretName": "backup.sql.password" },
            "targets": [ { "id": "disk", "type": "local", "path": "{{Path.Combine(root, "backups")}}" } ],
            "jobs": [ { "id": "nightly", "kind": "full", "databases": { "allUserDatabases": false, "include": [ "Sales" ] }, "targetIds": [ "disk" ] } ] } } }
        """;

    /// <summary>The agent's loop in short: load the root, run the scheduler until the body is done.</summary>
    private async Task<T> WithScheduler<T>(Func<Task<T>> body)
    {
        var paths = new AgentPaths(_root);
        using var environment = AgentEnvironment.Load(paths, InstalledModules.Create(paths), NullLoggerFactory.Instance);
        using var stop = new CancellationTokenSource();
        // The scheduler starts without being awaited, so the body's command can reach it over the
        // same root.
        var scheduler = environment.CreateScheduler().RunAsync(stop.Token, stop.Token);
        // Cancelling and awaiting in finally stops the scheduler before the using declarations
        // dispose the token source and the environment.
        try { return await body(); }
        finally { await stop.CancelAsync(); await scheduler; }
    }

    [Fact]
    public async Task Status_on_an_empty_root_reports_service_unknown_and_no_config()
    {
        var (code, output) = await Run("status");
        Assert.Equal(0, code);
        Assert.Contains("CLI-2042", output);
        Assert.Contains("CLI-2037", output);
        Assert.Contains("CLI-2026", output);
    }

    [Fact]
    public async Task Log_lists_the_rows_of_results_db()
    {
        // The row goes straight into the results.db that the log command reads.
        var store = new SqliteResultStore(new AgentPaths(_root).ResultsDatabase);
        var now = DateTimeOffset.UtcNow;
        await store.CompleteRunAsync(new JobResult
        {
            RunId = Guid.NewGuid(), Module = "backup", Job = "nightly", Subject = "Sales", StartedUtc = now,
            FinishedUtc = now, Status = JobStatus.Failed, MessageCode = "X-1", Description = "disk full", Language = "en",
        });
        var (code, output) = await Run("log", "--failed");
        Assert.Equal(0, code);
        Assert.Contains("backup/nightly", output);
        Assert.Contains("disk full", output);
    }

    [Fact]
    public async Task Decrypt_restores_what_SdlbWriter_sealed()
    {
        using var key = MasterKey.Generate();
        var data = "backup bytes"u8.ToArray();
        var package = Path.Combine(_root, "db.sdlb");
        await using (var file = File.Create(package))
            await SdlbWriter.WriteAsync(new MemoryStream(data), file, key, new SdlbMetadata { OriginalFileName = "db.bak" });

        // The recovery key is passed as text. The package must come back as db.bak beside it,
        // named after OriginalFileName.
        var (code, _) = await Run("decrypt", package, "--key", key.ToRecoveryKey().Reveal());
        Assert.Equal(0, code);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_root, "db.bak")));
    }

    [Fact]
    public async Task Run_is_answered_by_the_scheduler_over_the_same_root()
    {
        Config(BackupConfig(_root));
        // The scheduler picks up the request. The job fails because no SQL password is stored, so
        // the command exits 1.
        var (code, output) = await WithScheduler(() => Run("run", "backup", "nightly"));
        Assert.Equal(1, code);
        Assert.Contains("CLI-2052", output);
        Assert.Contains("CORE-1005", output);
    }

    [Fact]
    public async Task Cancel_with_nothing_running_is_refused_as_a_warning()
    {
        Config("{}");
        // With nothing running, cancel is refused only as a warning, so the exit code stays 0.
        var (code, output) = await WithScheduler(() => Run("cancel"));
        Assert.Equal(0, code);
        Assert.Contains("CORE-1013", output);
    }

    [Fact]
    public async Task Target_test_checks_a_local_folder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "target")).FullName;
        Config($$"""{ "modules": { "backup": { "enabled": true, "targets": [ { "id": "disk", "type": "local", "path": "{{folder}}" } ] } } }""");
        var (code, output) = await Run("target", "test");
        Assert.Equal(0, code);
        Assert.Contains("CLI-2111", output);
    }

    [Fact]
    public async Task Notify_test_with_notifications_off_fails_with_CLI_1008()
    {
        Config("{}");
        var (code, output) = await Run("notify", "test");
        Assert.Equal(1, code);
        Assert.Contains("CLI-1008", output);
    }

    [Fact]
    public async Task License_show_on_the_free_plan()
    {
        var (code, output) = await Run("license", "show");
        Assert.Equal(0, code);
        Assert.Contains("CLI-2079", output);
    }

    [Fact]
    public async Task Cloud_status_unpaired_says_the_cloud_is_off()
    {
        Config("{}");
        var (code, output) = await Run("cloud", "status");
        Assert.Equal(0, code);
        Assert.Contains("CLI-2093", output);
    }

    [Fact]
    public async Task Reset_without_yes_only_lists_each_item_under_its_code()
    {
        Config("{}");
        // license.json is created so reset lists it as well.
        File.WriteAllText(Path.Combine(_root, "license.json"), "{}");
        // Without --yes, reset only lists what it would remove and exits with UserAbort.
        // Config.json is left in place.
        var (code, output) = await Run("reset");
        Assert.Equal(VelleTor.Cli.Interop.AgentExitCodes.UserAbort, code);
        Assert.Contains($"CLI-2136 ({Path.Combine(_root, "config.json")})", output);
        Assert.Contains($"CLI-2132 ({Path.Combine(_root, "license.json")})", output);
        Assert.Contains("CLI-2138", output);
        Assert.True(File.Exists(Path.Combine(_root, "config.json")));
    }

    [Fact]
    public async Task A_parse_error_exits_with_2()
    {
        // An unknown command fails at parsing with code 2, before anything touches the root.
        var (code, output) = await Run("no-such-command");
        Assert.Equal(2, code);
        Assert.Contains("CLI-1001", output);
    }
}
