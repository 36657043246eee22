/*
 * Starts the shipped agent as its own dotnet process over a throwaway root and checks that it
 * answers a queued backup/nightly trigger with results. Each test writes config.json, and the
 * second also blocks the results store. RunAgentAsync then launches the process and runs the
 * test's step. It enqueues the trigger through TriggerInbox and polls for the response. The
 * process is killed in every case, so Dispose can delete the root.
 */
using System.Diagnostics;
using System.Reflection;
using VelleTor.Core.Cloud;
using VelleTor.Core.Config;
using VelleTor.Core.Scheduling;
using VelleTor.Tests.Cli;

namespace VelleTor.Tests.Agent;

/// <summary>
/// The agent program as it ships: built beside the tests and started as a process over a temp root
/// (its assembly "VelleTor" cannot be referenced next to the command line's "velletor").
/// </summary>
public sealed class AgentHostTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own fresh root, so agent processes from different tests never
    /// share config, logs or triggers.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("velletor-agent-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public Task The_host_starts_and_answers_a_trigger_with_the_jobs_result()
    {
        File.WriteAllText(Path.Combine(_root, "config.json"), CliCommandTests.BackupConfig(_root));
        return RunAgentAsync(() => { });
    }

    [Fact]
    public Task A_start_that_fails_on_the_results_store_is_retried_once_config_json_changes()
    {
        var config = Path.Combine(_root, "config.json");
        File.WriteAllText(config, CliCommandTests.BackupConfig(_root));
        // SQLite cannot open a folder, so loading the environment fails with a SqliteException.
        var results = Directory.CreateDirectory(Path.Combine(_root, "results.db")).FullName;
        // The step waits until the agent has logged that it could not start. Only then does it
        // free the results path and rewrite config.json, and the agent must react to that change
        // by starting again.
        return RunAgentAsync(() =>
        {
            var waited = Stopwatch.StartNew();
            // Reads the agent's technical log over all time, checking every 100 ms for up to 30
            // seconds. If the message never appears, the step goes on anyway and the trigger
            // assertions decide.
            while (!TechnicalLogReader.Read(new AgentPaths(_root).LogDirectory, "agent", DateTimeOffset.MinValue, DateTimeOffset.MaxValue)
                .Any(e => e.Message.Contains("could not start", StringComparison.Ordinal)) && waited.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(100);
            Directory.Delete(results);
            // The content is the same as before, so the write itself is what counts as the change.
            File.WriteAllText(config, CliCommandTests.BackupConfig(_root));
        });
    }

    /// <summary>Starts the agent over the root, runs <paramref name="whileRunning"/>, then triggers backup/nightly.</summary>
    private async Task RunAgentAsync(Action whileRunning)
    {
        // The agent's path comes from the test assembly's "AgentAssembly" metadata. Single throws
        // if there is none or more than one.
        var agent = typeof(AgentHostTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "AgentAssembly").Value!;
        // DOTNET_HOST_PATH, when set, names the dotnet host that runs the tests; otherwise
        // "dotnet" is resolved from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", [agent]) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["VELLETOR_ROOT"] = _root;
        using var process = Process.Start(start)!;
        // Output and error are read and discarded, so the child cannot stall on a full redirected
        // pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            whileRunning();
            var inbox = new TriggerInbox(Path.Combine(_root, "triggers"));
            // The returned id is what TryTakeResponse matches, so only the answer to this trigger
            // ends the wait.
            var id = inbox.Enqueue("backup", "nightly", new Dictionary<string, string>(), DateTimeOffset.UtcNow);
            var waited = Stopwatch.StartNew();
            TriggerResponse? response;
            // The loop stops on a response, after 60 seconds, or when the agent exits. The
            // assertions then tell which of these happened.
            while ((response = inbox.TryTakeResponse(id)) is null && waited.Elapsed < TimeSpan.FromSeconds(60) && !process.HasExited)
                await Task.Delay(100);

            Assert.False(process.HasExited, "the agent stopped");
            Assert.NotNull(response);
            Assert.True(response.Accepted);
            Assert.NotEmpty(response.Results);
        }
        finally
        {
            // The agent is killed and awaited even when an assertion fails, so no process keeps
            // files open in the root that Dispose deletes.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
    }
}
