using System.Text.Json.Nodes;

namespace VelleTor.Core.Cloud;

/// <summary>
/// Immutable local state projection shown by the status view.
/// </summary>
public sealed record CloudStatus
{
    public bool Configured { get; init; }
    public string Address { get; init; } = string.Empty;
    /// <summary>
    /// Set when the configured address was refused, so Address can hold text that is not in use.
    /// </summary>
    public bool AddressRejected { get; init; }
    public bool Paired { get; init; }
    public string? ServerId { get; init; }
    public string? OrganizationId { get; init; }
    public string? OrgName { get; init; }
    public string? ServerName { get; init; }
    public bool SendData { get; init; }
    public DateTimeOffset? LastSuccessUtc { get; init; }
    public string? LastErrorCode { get; init; }
    /// <summary>
    /// Can be true while Paired is also true, so the view should check both.
    /// </summary>
    public bool NeedsPairing { get; init; }
    public string? PlanCode { get; init; }
    public int HeartbeatSeconds { get; init; }
    public int QueuedRuns { get; init; }
    public int RejectedRuns { get; init; }

    /// <summary>Optional history progress.</summary>
    public CloudHistoryProgress? History { get; init; }
    /// <summary>
    /// Both links are built without an address argument and the result is asserted non-null.
    /// </summary>
    public Uri OrderUrl { get; init; } = CloudEndpoint.WebLink(null, "order")!;
    public Uri SupportUrl { get; init; } = CloudEndpoint.WebLink(null, "support")!;
}

/// <summary>
/// Redacted result of the link-code pairing exchange. The device token is
/// not a member of this record.
/// </summary>
public sealed record CloudPairing(
    string ServerId, string OrganizationId, string ServerName, string PlanCode);
