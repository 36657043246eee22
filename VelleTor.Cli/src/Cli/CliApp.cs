using System.CommandLine;
using System.Globalization;
using Microsoft.Extensions.Logging;
using VelleTor.Backup.Packaging;
using VelleTor.Backup.Targets;
using VelleTor.Cli.Commands;
using VelleTor.Core;
using VelleTor.Core.Config;
using VelleTor.Core.Localization;
using VelleTor.Core.Logging;
using Serilog.Extensions.Logging;

namespace VelleTor.Cli;

/// <summary>
/// The command line front end. Structure:
/// <c>velletor [Global Options] &lt;Command&gt; [Subcommand] [Arguments] [Options]</c>.
///
/// The program is testable on purpose: <see cref="RunAsync"/> gets everything
/// through <see cref="CliDependencies"/> – console, environment, the set of modules.
/// </summary>
internal static class CliApp
{
    /// <summary>Environment variable for the installation root.</summary>
    public const string RootEnvironmentVariable = "VELLETOR_ROOT";

    /// <summary>
    /// Parses and runs the command line. The return value is the
    /// process exit code: 0 on success, otherwise the code of the command or
    /// 2 for parse errors.
    /// </summary>
    public static async Task<int> RunAsync(
        string[] args,
        CliDependencies dependencies,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(dependencies);

        // The global options are read before the real command tree exists, because the root and
        // the language decide the culture of the help texts built for that tree.
        var global = PreParse(args);
        // A --root given on the command line wins over the environment variable; whitespace-only
        // values count as absent.
        var rootValue = !string.IsNullOrWhiteSpace(global.Root)
            ? global.Root
            : dependencies.GetEnvironmentVariable(RootEnvironmentVariable);

        // A relative root is made absolute once, so every later path resolves to the same place
        // regardless of working directory changes.
        var paths = new AgentPaths(string.IsNullOrWhiteSpace(rootValue)
            ? null : Path.GetFullPath(rootValue));

        // An explicit --lang wins; otherwise the language comes from the config file under the
        // chosen root.
        var culture = global.Lang != null
            ? MessageCatalog.ResolveCulture(global.Lang)
            : CultureFromConfig(paths);

        var catalog = new MessageCatalog();
        // Each prefix maps codes such as CLI-0001 to the ResourceManager that holds their texts.
        catalog.Register("CLI", CliCodes.Resources);
        catalog.Register("PKG", PackagingMessages.Resources);
        catalog.Register("TGT", TargetsMessages.Resources);

        // Each installed module brings its own message sources.
        foreach (var module in dependencies.Modules)
        foreach (var (prefix, manager) in module.MessageSources)
            catalog.Register(prefix, manager);

        // The help appears in the desired culture, since the ResourceManager
        // reads the current UI culture.
        var previousUiCulture = CultureInfo.CurrentUICulture;
        // Created before the try block, so the finally always has a factory to dispose; this
        // method never throws for log problems, it falls back to a null factory.
        ILoggerFactory loggerFactory = CreateLoggerFactory(paths);
        try
        {
            // Must be set before BuildRoot, since the help descriptions are resolved while the
            // tree is built.
            CultureInfo.CurrentUICulture = culture;

            var session = new CliSession(dependencies, paths, culture, catalog, loggerFactory);
            var root = BuildRoot(session);
            var parse = root.Parse(args);

            // Parse errors are reported here in the chosen culture and end with exit code 2 before
            // any command runs.
            if (parse.Errors.Count > 0)
            {
                foreach (var error in parse.Errors)
                    session.Error(error.Message);

                session.Line(session.T(CliCodes.UsageHint));
                return ExitCodes.Usage;
            }

            // Errors go to the same writer as normal output, so they appear in the order they
            // occur.
            var writer = dependencies.Console.Profile.Out.Writer;
            var invocation = new InvocationConfiguration
            {
                Output = writer,
                Error = writer,
                EnableDefaultExceptionHandler = false,
            };

            return await parse.InvokeAsync(invocation, ct).ConfigureAwait(false);
        }
        finally
        {
            // Restore the previous UI culture
            CultureInfo.CurrentUICulture = previousUiCulture;

            // Dispose the logger afterwards, so all file logs are closed
            loggerFactory.Dispose();
        }
    }

    /// <summary>Builds the command tree – including global options.</summary>
    internal static RootCommand BuildRoot(CliSession session)
    {
        var root = new RootCommand(session.T(CliCodes.HelpRoot));
        var (rootOption, langOption) = GlobalOptions(session);
        root.Add(rootOption);
        root.Add(langOption);

        root.Add(DecryptCommand.Create(session));
        root.Add(LogCommand.Create(session));
        root.Add(StatusCommand.Create(session));
        root.Add(RunCommand.Create(session));
        // The backup alias is a second top-level command built from RunCommand.
        root.Add(RunCommand.CreateBackupAlias(session));
        root.Add(CancelCommand.Create(session));
        root.Add(NotifyCommand.Create(session));
        root.Add(LicenseCommand.Create(session));
        root.Add(CloudCommand.Create(session));
        root.Add(TargetCommand.Create(session));
        root.Add(ResetCommand.Create(session));
        return root;
    }

    private static (Option<string> Root, Option<string> Lang) GlobalOptions(CliSession? session)
    {
        // Recursive makes --root and --lang valid after any subcommand, not only before the verb.
        var root = new Option<string>("--root") { Recursive = true };
        // With a null session the description stays null; the pre-parse needs no help text.
        root.Description = session?.T(CliCodes.HelpRootOption);
        var lang = new Option<string>("--lang") { Recursive = true };
        lang.Description = session?.T(CliCodes.HelpLangOption);
        return (root, lang);
    }

    /// <summary>
    /// Recognises the global options even without a valid verb
    /// (VelleTor --help).
    /// </summary>
    private static (string? Root, string? Lang) PreParse(string[] args)
    {
        var (rootOption, langOption) = GlobalOptions(null);
        // Unmatched tokens are ignored so that verbs and their arguments don't count as errors
        // when only the global options are read.
        var dummy = new RootCommand { TreatUnmatchedTokensAsErrors = false };
        dummy.Add(rootOption);
        dummy.Add(langOption);

        var parse = dummy.Parse(args);
        return (parse.GetValue(rootOption), parse.GetValue(langOption));
    }

    /// <summary>Language of the config file, or the default culture.</summary>
    private static CultureInfo CultureFromConfig(AgentPaths paths)
    {
        try
        {
            // A missing file returns the default culture; a broken or unreadable one falls to the
            // catch and also returns the default culture.
            var store = new ConfigStore(paths.ConfigFile);
            if (store.Exists)
                return MessageCatalog.ResolveCulture(store.Load().Language);
        }
        catch (Exception ex) when (ex is SdlException or IOException or UnauthorizedAccessException)
        {
            // broken configuration: still display a sensible language
        }

        return MessageCatalog.DefaultCulture;
    }

    /// <summary>
    /// Log file in the log directory of the agent.
    /// If logging is impossible, the command still works without it.
    /// </summary>
    private static ILoggerFactory CreateLoggerFactory(AgentPaths paths)
    {
        try
        {
            // The log directory may not exist yet on a fresh installation.
            Directory.CreateDirectory(paths.LogDirectory);

            var serilog = AgentLogging.Create(paths.LogDirectory, "cli");
            // dispose: true makes disposing the factory also close the Serilog logger and flush
            // its files.
            return new SerilogLoggerFactory(serilog, dispose: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without access to the log directory the command still runs, just without a log file.
            return Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;
        }
    }
}
