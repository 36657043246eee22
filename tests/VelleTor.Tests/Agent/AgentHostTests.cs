using System.Diagnostics;
using System.Reflection;
using VelleTor.Core.Scheduling;
using VelleTor.Tests.Cli;

namespace VelleTor.Tests.Agent;

/// <summary>
/// The agent program as it ships: built beside the tests and started as a process over a temp root
/// (its assembly "VelleTor" cannot be referenced next to the command line's "velletor").
/// </summary>
public sealed class AgentHostTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("velletor-agent-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task The_host_starts_and_answers_a_trigger_with_the_jobs_result()
    {
        File.WriteAllText(Path.Combine(_root, "config.json"), CliCommandTests.BackupConfig(_root));
        var agent = typeof(AgentHostTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "AgentAssembly").Value!;
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", [agent]) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["VELLETOR_ROOT"] = _root;
        using var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            var inbox = new TriggerInbox(Path.Combine(_root, "triggers"));
            var id = inbox.Enqueue("backup", "nightly", new Dictionary<string, string>(), DateTimeOffset.UtcNow);
            var waited = Stopwatch.StartNew();
            TriggerResponse? response;
            while ((response = inbox.TryTakeResponse(id)) is null && waited.Elapsed < TimeSpan.FromSeconds(60) && !process.HasExited)
                await Task.Delay(100);

            Assert.False(process.HasExited, "the agent stopped");
            Assert.NotNull(response);
            Assert.True(response.Accepted);
            Assert.NotEmpty(response.Results);
        }
        finally
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
    }
}
