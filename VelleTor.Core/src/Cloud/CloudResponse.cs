using System.Text.Json.Nodes;
using VelleTor.Core.Localization;

namespace VelleTor.Core.Cloud;

/// <summary>
/// The answer to one cloud call: the outcome, the HTTP status (0 when no answer came), the cloud's
/// error code (the <c>error</c> field of a refusal) and the JSON body.
/// </summary>
public sealed record CloudResponse(CloudOutcome Outcome, int StatusCode, string? ErrorCode, JsonObject? Body)
{
    public bool IsOk => Outcome == CloudOutcome.Ok;

    /// <summary>The outcome as a message for the operator; <paramref name="apiBaseUrl"/> is named
    /// where the address matters.</summary>
    public LocalizedMessage ToMessage(string? apiBaseUrl = null) => Outcome switch
    {
        CloudOutcome.Ok => new LocalizedMessage(CoreCodes.Completed),
        CloudOutcome.NotConfigured => new LocalizedMessage("CLD-1001"),
        CloudOutcome.AddressRejected => new LocalizedMessage("CLD-1002", apiBaseUrl ?? string.Empty),
        CloudOutcome.Unreachable => new LocalizedMessage("CLD-1003", apiBaseUrl ?? string.Empty, Status),
        CloudOutcome.Unauthorized => new LocalizedMessage("CLD-1004"),
        CloudOutcome.Revoked => new LocalizedMessage("CLD-1005"),
        CloudOutcome.DataUploadDisabled => new LocalizedMessage("CLD-1006"),
        CloudOutcome.PayloadTooLarge => new LocalizedMessage("CLD-1007"),
        _ => new LocalizedMessage("CLD-1008", ErrorCode ?? Status),
    };

    private string Status => StatusCode == 0 ? "-" : StatusCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
