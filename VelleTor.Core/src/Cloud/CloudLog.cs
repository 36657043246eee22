using Microsoft.Extensions.Logging;

namespace VelleTor.Core.Cloud;

/// <summary>
/// Typed log messages of the cloud package.
/// </summary>
internal static partial class CloudLog
{
    /// <summary>One sync pass started.</summary>
    [LoggerMessage(Message = "Cloud sync started for server {ServerId}; send data is {SendData}", Level = LogLevel.Information)]
    public static partial void Started(ILogger logger, string serverId, bool sendData);

    /// <summary>The cloud could not be reached.</summary>
    [LoggerMessage(Message = "Cloud is unreachable or refused a request ({Code}); retrying in {Minutes} minute(s). Backups are not affected.", Level = LogLevel.Warning)]
    public static partial void Failed(ILogger logger, string code, int minutes);

    /// <summary>The cloud rejected the agent key.</summary>
    [LoggerMessage(Message = "The cloud does not accept this agent's key ({Code}); cloud traffic stops until the agent is paired again.", Level = LogLevel.Warning)]
    public static partial void NeedsPairing(ILogger logger, string code);

    /// <summary>The configured cloud address was not allowed.</summary>
    [LoggerMessage(Message = "The cloud address in config.json is not allowed (https is required, http only for localhost); cloud traffic is off.", Level = LogLevel.Warning)]
    public static partial void AddressRejected(ILogger logger);

    /// <summary>A run row was rejected permanently and removed from the queue.</summary>
    [LoggerMessage(Message = "The cloud rejected run {AgentRunId} permanently ({Error}); it was removed from the queue.", Level = LogLevel.Warning)]
    public static partial void RunRejected(ILogger logger, string agentRunId, string error);

    /// <summary>A rollup was rejected permanently and removed from the queue.</summary>
    [LoggerMessage(Message = "The cloud rejected an upload to {Endpoint} permanently ({Error}); item {Key} was removed from the queue.", Level = LogLevel.Warning)]
    public static partial void UploadRejected(ILogger logger, string endpoint, string error, string key);

    /// <summary>A rollup was rejected because its module is not in the server's license plan.</summary>
    [LoggerMessage(Message = "The cloud does not accept {Endpoint} data because the module {Module} is not part of this server's plan; the item was dropped. Check the license.", Level = LogLevel.Warning)]
    public static partial void UploadNotLicensed(ILogger logger, string endpoint, string module);

    /// <summary>The data source of a module failed while building an upload.</summary>
    [LoggerMessage(Message = "Module {Module} could not prepare its cloud upload ({ErrorType}); skipped for now.", Level = LogLevel.Warning)]
    public static partial void UploadSourceFailed(ILogger logger, string module, string errorType);

    /// <summary>A rollup stayed rejected for 14 days and was dropped.</summary>
    [LoggerMessage(Message = "An upload of module {Module} to {Endpoint} was not accepted for 14 days and was dropped.", Level = LogLevel.Warning)]
    public static partial void UploadExpired(ILogger logger, string module, string endpoint);

    /// <summary>A rollup was rejected temporarily; the item stays and is retried.</summary>
    [LoggerMessage(Message = "The cloud had a temporary problem with an upload to {Endpoint} ({Status}); it is retried with the same key later.", Level = LogLevel.Warning)]
    public static partial void UploadRetry(ILogger logger, string endpoint, int status);

    /// <summary>A stored result could not be mapped for the cloud.</summary>
    [LoggerMessage(Message = "Result {ResultId} of module {Module} could not be prepared for the cloud ({Error}); it is skipped.", Level = LogLevel.Warning)]
    public static partial void MapFailed(ILogger logger, long resultId, string module, string error);

    /// <summary>An offline license key from the cloud was rejected by the check.</summary>
    [LoggerMessage(Message = "The license key from the cloud was rejected by the offline check ({Code}); the license stays as it was.", Level = LogLevel.Warning)]
    public static partial void LicenseKeyRejected(ILogger logger, string code);

    /// <summary>The cloud answered with a plan code this agent does not know.</summary>
    [LoggerMessage(Message = "The cloud sent an unknown plan code '{Code}'; the license stays as it was.", Level = LogLevel.Warning)]
    public static partial void UnknownPlan(ILogger logger, string code);

    /// <summary>A cloud command was taken.</summary>
    [LoggerMessage(Message = "Cloud command {CommandId} ({Command}) started as trigger {TriggerId}", Level = LogLevel.Information)]
    public static partial void CommandStarted(ILogger logger, long commandId, string command, Guid triggerId);

    /// <summary>A cloud command could not be done.</summary>
    [LoggerMessage(Message = "Cloud command {CommandId} ({Command}) cannot be done: {Code}", Level = LogLevel.Warning)]
    public static partial void CommandNotDone(ILogger logger, long commandId, string command, string code);

    /// <summary>A cloud command could not be acknowledged and is dropped.</summary>
    [LoggerMessage(Message = "Acknowledging cloud command {CommandId} was refused ({Error}); it is dropped.", Level = LogLevel.Warning)]
    public static partial void AckDropped(ILogger logger, long commandId, string error);

    /// <summary>One sync pass failed unexpectedly and is retried later.</summary>
    [LoggerMessage(Message = "Cloud sync pass failed unexpectedly: {ErrorType}", Level = LogLevel.Warning)]
    public static partial void TickFailed(ILogger logger, string errorType);

    /// <summary>The agent stopped pairing with the cloud and deleted its key.</summary>
    [LoggerMessage(Message = "Cloud pairing removed; the device key was deleted from the vault.", Level = LogLevel.Information)]
    public static partial void Unpaired(ILogger logger);

    /// <summary>The agent was paired with the cloud.</summary>
    [LoggerMessage(Message = "Paired with the cloud as server {ServerId}.", Level = LogLevel.Information)]
    public static partial void Paired(ILogger logger, string serverId);

    /// <summary>A license key from the cloud was redeemed for this agent.</summary>
    [LoggerMessage(Message = "The cloud linked this server to the subscription of a license key ({Status}).", Level = LogLevel.Information)]
    public static partial void Redeemed(ILogger logger, string status);

    /// <summary>The cloud released the server's license assignment.</summary>
    [LoggerMessage(Message = "The cloud released this server's license ({Released} license(s) freed); the free plan applies.", Level = LogLevel.Information)]
    public static partial void LicenseReleased(ILogger logger, int released);

    /// <summary>The license could not be released in the cloud.</summary>
    [LoggerMessage(Message = "Releasing the license in the cloud failed ({Outcome}, {Code}); the license slot stays used in the panel.", Level = LogLevel.Warning)]
    public static partial void ReleaseFailed(ILogger logger, CloudOutcome outcome, string code);

    /// <summary>The paginated upload of the stored history started.</summary>
    [LoggerMessage(Message = "History upload started: {Runs} result(s) and {Lines} warning/error log line(s) of the last 90 days.", Level = LogLevel.Information)]
    public static partial void HistoryStarted(ILogger logger, int runs, int lines);

    /// <summary>The paginated upload of the stored history ended.</summary>
    [LoggerMessage(Message = "History upload finished: {Runs} result(s) and {Lines} log line(s).", Level = LogLevel.Information)]
    public static partial void HistoryFinished(ILogger logger, int runs, int lines);

    /// <summary>The log files of the installation could not be read.</summary>
    [LoggerMessage(Message = "The log files could not be read for the history upload ({ErrorType}); only results are sent.", Level = LogLevel.Warning)]
    public static partial void HistoryLogsUnreadable(ILogger logger, string errorType);
}
