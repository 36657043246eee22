namespace VelleTor.Core.Cloud;

using System.Text.Json.Nodes;

/// <summary>
/// One queued cloud send: a ready JSON object under its idempotency key.
/// </summary>
/// <param name="Endpoint">
/// The endpoint registry key (for example <c>runs</c>), never a path.
/// </param>
/// <param name="IdempotencyKey">
/// The key stored with the queue row.
/// </param>
/// <param name="CreatedUtc">
/// The instant the row was queued (drain order).
/// </param>
/// <param name="Body">The JSON object to send.</param>
public sealed record CloudUploadItem(
    string Endpoint,
    Guid IdempotencyKey,
    DateTimeOffset CreatedUtc,
    JsonObject Body);
