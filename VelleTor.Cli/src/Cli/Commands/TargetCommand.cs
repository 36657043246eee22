/*
 * Builds the "target test" command, which reads the saved configuration, selects backup targets
 * and checks the health of each one. The subcommand's action runs TestAsync through the session.
 * TestAsync migrates and binds the backup settings, tests the targets one by one against a
 * machine-scoped secret vault, and turns the combined outcome into an exit code.
 */
using System.CommandLine;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelleTor.Backup.Targets;
using VelleTor.Core.Config;
using VelleTor.Core.Security;
using VelleTor.Modules.Backup;

namespace VelleTor.Cli.Commands;

internal static class TargetCommand
{
    public static Command Create(CliSession session)
    {
        // Optional: when the id is omitted, all enabled targets are tested.
        var id = new Argument<string>("id")
        {
            Description = session.T("CLI-0092"),
            Arity = ArgumentArity.ZeroOrOne,
        };

        var test = new Command("test", session.T("CLI-0091"));
        test.Add(id);
        test.SetAction((parse, ct) =>
        {
            var value = parse.GetValue(id);
            return session.ExecuteAsync("target test", token => TestAsync(session, value, token), ct);
        });

        var target = new Command("target", session.T("CLI-0090"));
        target.Add(test);
        return target;
    }

    private static async Task<int> TestAsync(CliSession session, string? id, CancellationToken ct)
    {
        var store = new ConfigStore(session.Paths.ConfigFile);
        if (!store.Exists)
        {
            session.Error(session.T("CLI-2037"));
            return ExitCodes.Error;
        }

        var configuration = store.Load();
        // A missing backup section or a null deserialization result falls back to default options.
        var backup = configuration.Modules.TryGetValue("backup", out var node)
            ? new BackupModule().MigrateConfig(node).Deserialize<BackupOptions>(JsonDefaults.Options) ?? new BackupOptions()
            : new BackupOptions();

        // A given id is trimmed and matched ordinally, ignoring Enabled, so a disabled target can
        // still be tested by name.
        var selected = string.IsNullOrWhiteSpace(id)
            ? backup.Targets.Where(target => target.Enabled).ToList()
            : backup.Targets.Where(target => string.Equals(target.Id, id.Trim(), StringComparison.Ordinal)).ToList();
        if (selected.Count == 0)
        {
            session.Error(session.T(string.IsNullOrWhiteSpace(id) ? "CLI-1040" : "CLI-1041", id ?? string.Empty));
            // No enabled targets is an error, while an unknown id is a usage error.
            return string.IsNullOrWhiteSpace(id) ? ExitCodes.Error : ExitCodes.Usage;
        }

        var vault = new SecretVault(session.Paths.SecretsFile, DataProtectionScope.LocalMachine);
        var failed = false;
        var serverCopyNotEffective = false;
        foreach (var target in selected)
        {
            session.Line(session.T("CLI-2110", target.Id, target.DisplayLocation));
            // The setter callback stores the revealed secret value back into the vault.
            var health = await BackupTargets.TestAsync(target, backup.OAuth, vault.Get, (name, value) => vault.Set(name, value.Reveal()), ct)
                .ConfigureAwait(false);
            var message = session.Format(health.Message);
            if (health.Healthy)
            {
                session.Success(session.T("CLI-2111", message));
            }
            else
            {
                // The failure is recorded but the loop continues, so every selected target is
                // reported.
                failed = true;
                session.Error(session.T("CLI-2112", message));
                // These Drive failures set a flag, so one warning prints after the loop.
                if (BackupTargets.IsDrive(target.Type) && health.Message.Code is "TGT-2030" or "TGT-2031" or "CORE-1005")
                {
                    serverCopyNotEffective = true;
                }
            }
        }

        if (serverCopyNotEffective)
        {
            session.Warn(session.T("CLI-2113"));
        }

        return failed ? ExitCodes.Error : ExitCodes.Ok;
    }
}
