/*
 * Exercises the agent's cloud pairing, licence activation and heartbeat sync against a portal
 * served in-process by PortalStandIn, which accepts only the pairing code it was started with.
 * Each test gets its own temporary root. The constructor starts the portal under that root and
 * writes a backup config whose cloud section points apiBaseUrl at the portal with sendData on.
 * Each test then loads a fresh AgentEnvironment from the root. Dispose stops the portal before
 * deleting the root, because the portal keeps its files inside it.
 */
using System.Text.Json.Nodes;
using CloudPortalStandIn;
using Microsoft.Extensions.Logging.Abstractions;
using VelleTor.Cli;
using VelleTor.Core;
using VelleTor.Core.Config;
using VelleTor.Core.Hosting;
using VelleTor.Core.Licensing;
using VelleTor.Tests.Cli;

namespace VelleTor.Tests.Cloud;

/// <summary>The cloud jobs through the agent's environment, as `velletor cloud` and the agent reach them, against
/// the portal stand-in (stubs/CloudPortalStandIn).</summary>
public sealed class CloudPortalTests : IDisposable
{
    /// <summary>
    /// The only code the portal is started with; PairAsync succeeds with it and refuses any other
    /// code.
    /// </summary>
    private const string Code = "PAIR-1234";
    private readonly string _root = Directory.CreateTempSubdirectory("velletor-cloud-").FullName;
    private readonly PortalStandIn _portal;

    public CloudPortalTests()
    {
        // The portal's folder sits under the test root, so the recursive delete in Dispose removes
        // it too.
        _portal = new PortalStandIn(Code, Path.Combine(_root, "portal")).Start();
        var config = JsonNode.Parse(CliCommandTests.BackupConfig(_root))!;
        config["cloud"] = new JsonObject { ["apiBaseUrl"] = _portal.BaseUrl, ["sendData"] = true };
        File.WriteAllText(new AgentPaths(_root).ConfigFile, config.ToJsonString());
    }

    public void Dispose()
    {
        _portal.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private AgentEnvironment Load()
    {
        var paths = new AgentPaths(_root);
        return AgentEnvironment.Load(paths, InstalledModules.Create(paths), NullLoggerFactory.Instance);
    }

    [Fact]
    public async Task Pairing_takes_the_portals_code_and_refuses_another()
    {
        using var environment = Load();
        // A wrong code must fail with CLD-1008 and leave the server unpaired, so the successful
        // pairing below starts from an unpaired state.
        var refused = await Assert.ThrowsAsync<SdlException>(() => environment.Cloud.PairAsync("WRONG-CODE"));
        Assert.Equal("CLD-1008", refused.UserMessage.Code);
        Assert.False(environment.Cloud.IsPaired);

        var pairing = await environment.Cloud.PairAsync(Code);

        Assert.True(environment.Cloud.IsPaired);
        // Pairing is checked in two places: the Cloud client reports it, and the server id the
        // portal returned is kept in CloudState.
        Assert.Equal(pairing.ServerId, environment.CloudState.Current.ServerId);
    }

    [Fact]
    public async Task A_licence_key_the_portal_refuses_leaves_the_server_unpaired()
    {
        using var environment = Load();
        const string body = "ABCDEFGHJKMNPQRSTUVWXYZ2";

        var refused = await Assert.ThrowsAsync<SdlException>(() =>
            environment.License.ActivateAsync(body + ShortLicenseKey.CheckSymbol(body), environment.Cloud));

        Assert.Equal("LIC-1005", refused.UserMessage.Code);
        Assert.False(environment.Cloud.IsPaired);
    }

    [Fact]
    public async Task A_command_from_a_heartbeat_reaches_the_trigger_inbox()
    {
        using var environment = Load();
        await environment.Cloud.PairAsync(Code);
        // A JSON file dropped into the portal's commands folder queues a command for the next
        // heartbeat.
        File.WriteAllText(Path.Combine(_portal.CommandsFolder, "now.json"), """{ "command": "backup_now" }""");

        // One tick is one heartbeat; the command backup_now is expected to become a request for
        // backup/nightly, requested by VelleTor Cloud.
        await environment.CreateCloudSync()!.TickAsync(CancellationToken.None);

        var request = Assert.Single(environment.Inbox.DequeueAll());
        Assert.Equal(("backup", "nightly", "VelleTor Cloud"), (request.Module, request.Job, request.RequestedBy));
    }
}
