namespace VelleTor.Core;

/// <summary>
/// The codes a plan is written under in <c>license.json</c> and the logs: the
/// <see cref="PlanType"/> name in lower case.
/// </summary>
public static class PlanCodes
{
    public static string ToCode(PlanType plan) => plan.ToString().ToLowerInvariant();

    /// <summary>Reads a code back; case is ignored, numbers and unknown names are refused.</summary>
    public static bool TryParse(string? code, out PlanType plan)
    {
        foreach (var candidate in Enum.GetValues<PlanType>())
        {
            if (string.Equals(ToCode(candidate), code?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                plan = candidate;
                return true;
            }
        }
        plan = PlanType.Free;
        return false;
    }
}
