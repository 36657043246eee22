using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using VelleTor.Core.Licensing;

namespace VelleTor.Core.Cloud;

/// <summary>Applies the <c>plan</c> block of a cloud answer to the local licence.</summary>
/// <remarks>
/// Which plan a machine shows is a quote of the portal snapshot, never a decision taken here.
/// </remarks>
public static class CloudLicenseSync
{
    /// <summary>The cloud's code for the free plan.</summary>
    public const string FreePlanCode = "backup_free";

    /// <summary>Plan → the code the cloud writes.</summary>
    public static string ToCloudCode(PlanType plan) =>
        plan == PlanType.Free ? FreePlanCode : PlanCodes.ToCode(plan);

    /// <summary>Applies the <c>plan</c> block of a cloud answer to the local licence, if any.</summary>
    /// <remarks>
    /// The snapshot is not applied when a key from this answer was activated, or when the current
    /// licence comes from a key and is offline or expired: such a key always prevails.
    /// </remarks>
    public static void Apply(LicenseService license, CloudStateStore state, JsonObject answer, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(license);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(answer);
        ArgumentNullException.ThrowIfNull(logger);

        var keyActivated = false;

        // Explicit key first: an error here must not hide the snapshot.
        var key = Text(answer["license_key"]);
        // An empty key counts as absent and activates nothing.
        if (key is not null && key.Length > 0)
        {
            try
            {
                license.Activate(key);
                keyActivated = true;
            }
            catch (SdlException ex)
            {
                // Only the message code is logged, and the snapshot is still applied below.
                CloudLog.LicenseKeyRejected(logger, ex.UserMessage.Code);
            }
        }

        // The plan code is recorded even when the snapshot is not applied, so state shows what the
        // portal reports.
        string? planCode = null;
        if (answer["plan"] is JsonObject plan)
        {
            planCode = Text(plan["code"]);
            // A key licence that is offline or expired keeps its own plan; a key activated in this
            // same answer also wins, so the snapshot is skipped in both cases.
            if (!keyActivated && license.Current is not
                { Source: LicenseSource.Key, Status: LicenseStatus.Grace or LicenseStatus.Expired })
            {
                SavePlan(license, plan, answer["modules"] as JsonArray, logger);
            }
        }

        var licenseId = Text(answer["license_id"]);
        var orgName = Text(answer["org_name"])?.Trim();
        state.Update(s =>
        {
            // Absent fields keep the stored values, so a partial answer never clears plan, licence
            // id or organisation.
            s.PlanCode = planCode ?? s.PlanCode;
            s.LicenseId = licenseId ?? s.LicenseId;
            // A blank or whitespace-only name is treated as absent.
            s.OrgName = string.IsNullOrEmpty(orgName) ? s.OrgName : orgName;
        });
    }

    private static void SavePlan(LicenseService license, JsonObject plan, JsonArray? modules, ILogger logger)
    {
        var code = Text(plan["code"]);
        PlanType resolved;
        if (string.Equals(code, FreePlanCode, StringComparison.Ordinal))
        {
            resolved = PlanType.Free;
        }
        else if (!PlanCodes.TryParse(code, out resolved))
        {
            CloudLog.UnknownPlan(logger, code ?? string.Empty);
            return;
        }

        var extra = new List<string>();
        if (modules is not null)
        {
            // Non-string entries are dropped; a missing array yields no extra modules.
            extra.AddRange(modules.Select(Text).OfType<string>());
        }

        license.SaveCloudLicense(resolved, extra, ParseDate(plan["expires_at"]));
    }

    /// <summary>The cloud's UTC timestamps, parsed as UTC; <see langword="null"/> when absent or unreadable.</summary>
    internal static DateTimeOffset? ParseDate(JsonNode? node)
    {
        var text = Text(node);
        // Text without an offset is read as UTC, so "2030-01-01T00:00:00" becomes midnight UTC
        // regardless of machine zone.
        return text is not null && DateTimeOffset.TryParse(
            text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var moment)
            ? moment
            : null;
    }

    /// <summary>The string value of a <c>JsonValue</c>; <see langword="null"/> otherwise.</summary>
    internal static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
