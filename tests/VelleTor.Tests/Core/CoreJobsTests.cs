/*
 * Runs the core mail-retry and daily-summary jobs through an AgentEnvironment that mails to an
 * external SMTP test server. That server's port and mailbox folder come from VELLETOR_SMTP_PORT
 * and VELLETOR_SMTP_MAILBOX. Each test writes its own config with a unique server display name,
 * and Delivered picks the single mail whose subject contains that name, so tests sharing the
 * mailbox do not see each other's mail. RunCoreJob queues a request in the trigger inbox and
 * drives the scheduler once, the same path by which the agent runs a requested job.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using VelleTor.Core.Config;
using VelleTor.Core.Hosting;
using VelleTor.Core.Results;
using VelleTor.Tests.Targets;
using static VelleTor.Tests.Remote.RemoteServerTests;

namespace VelleTor.Tests.Core;

/// <summary>core/mail-retry and core/daily-summary as the agent schedules them, mailing to the SMTP test server.</summary>
public sealed class CoreJobsTests : IDisposable
{
    private readonly CoreTestFolder _folder = new();
    /// <summary>
    /// A new GUID for each test instance keeps the subject marker unique in the shared mailbox.
    /// </summary>
    private readonly string _server = "core-" + Guid.NewGuid().ToString("N");

    public void Dispose() => _folder.Dispose();

    /// <summary>The agent's environment over the folder, mailing through <paramref name="smtpPort"/>; the server name marks its mails.</summary>
    private AgentEnvironment Load(int smtpPort, TimeProvider? clock = null)
    {
        File.WriteAllText(_folder.File("config.json"), $$"""
            { "notifications": { "enabled": true, "serverDisplayName": "{{_server}}", "recipients": [ "dba@example.test" ],
                "smtp": { "host": "127.0.0.1", "port": {{smtpPort}}, "security": "none", "from": "velletor@example.test" } } }
            """);
        // The optional clock is passed through so a test can place the environment in the future,
        // as the mail-retry test does.
        return AgentEnvironment.Load(new AgentPaths(_folder.Root), [], NullLoggerFactory.Instance, clock);
    }

    /// <summary>Answers one `run core JOB` request through the environment's scheduler.</summary>
    private static async Task RunCoreJob(AgentEnvironment environment, string job)
    {
        var scheduler = environment.CreateScheduler();
        await scheduler.InitializeAsync(default);
        var id = environment.Inbox.Enqueue(CoreJobs.ModuleId, job, new Dictionary<string, string>(), environment.Clock.GetUtcNow());
        // WaitForRunningAsync lets the started job finish before its response is taken from the
        // inbox.
        await scheduler.RunDueAsync(environment.Clock.GetUtcNow(), default);
        await scheduler.WaitForRunningAsync();
        Assert.True(environment.Inbox.TryTakeResponse(id)?.Accepted);
    }

    /// <summary>The one mail in the test server's mailbox whose subject carries this test's server name.</summary>
    private MimeMessage? Delivered() => Directory.GetFiles(Path.Combine(Env("VELLETOR_SMTP_MAILBOX"), "new"))
        .Select(file => MimeMessage.Load(file)).SingleOrDefault(m => m.Subject.Contains(_server, StringComparison.Ordinal));

    [Fact]
    public async Task MailRetry_DeliversAFailedMailOnceItIsDue()
    {
        // Binding to port 0 and then stopping leaves a loopback port with nothing listening, so
        // the first send fails and the mail stays in the outbox.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using (var down = Load(closedPort))
        {
            await down.Notifier.SendAsync(down.Composer.Failure([]), default);
            Assert.Equal(1, await down.Outbox!.PendingCountAsync(default));
        }

        // The first retry waits a minute.
        using var up = Load(int.Parse(Env("VELLETOR_SMTP_PORT")), new LocalTargetTests.FixedTime(DateTimeOffset.UtcNow.AddMinutes(2)));
        await RunCoreJob(up, "mail-retry");

        Assert.Equal($"CORE-2001 ({_server})", Delivered()?.Subject);
        Assert.Equal(0, await up.Outbox!.PendingCountAsync(default));
    }

    [Fact]
    public async Task DailySummary_MailsTheCountsOfTheDaysRuns()
    {
        using var environment = Load(int.Parse(Env("VELLETOR_SMTP_PORT")));
        var now = environment.Clock.GetUtcNow();
        foreach (var status in new[] { JobStatus.Success, JobStatus.Failed, JobStatus.Interrupted })
            await environment.Store.CompleteRunAsync(new JobResult
            {
                RunId = Guid.NewGuid(), Module = "backup", Job = "nightly", Subject = "Sales", StartedUtc = now.AddHours(-1),
                FinishedUtc = now.AddHours(-1), Status = status, MessageCode = "X-1", Description = status.ToString(), Language = "en",
            });

        // One success, no warning, and one failed plus one interrupted run an hour ago should give
        // the counts 1; 0; 2.
        await RunCoreJob(environment, "daily-summary");

        // Succeeded; warnings; failed, interrupted and cancelled.
        Assert.Contains("CORE-2005 (1; 0; 2)", Delivered()?.TextBody);
    }
}
