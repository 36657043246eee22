namespace VelleTor.Core.Cloud;

/// <summary>Ein payload-voller Outbox-Eintrag (Lauf, Ergebnis o. ae.)</summary>
public sealed record OutboxRun(long Id, string AgentRunId, long ResultId, string Payload, int Attempts);

/// <summary>
/// Eine Ack, die auf den Versand wartet: UI oder Tools haben eine
/// Anfrage angenommen, die Cloud hat sie aber noch nicht gehoert.
/// </summary>
public sealed record PendingAck(
    long CommandId,
    Guid? TriggerId,
    string Command,
    DateTimeOffset CreatedUtc,
    string? Status = null,
    string? MessageCode = null,
    Guid? AgentRunId = null);

/// <summary>Ein Upload-Auftrag aus der heartbeat-Antwort.</summary>
public sealed record OutboxUpload(
    long Id,
    string Module,
    string Endpoint,
    string IdempotencyKey,
    string Payload,
    int Attempts,
    DateTimeOffset CreatedUtc);
