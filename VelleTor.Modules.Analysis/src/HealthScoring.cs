using System.Globalization;

namespace VelleTor.Modules.Analysis;

/// <summary>The worilts+ health scoring model — a named version, never a silent recalibration: 100 minus 15 per
/// RED-impact rule and 4 per YELLOW-impact rule, clamped at zero; the level is RED with any RED-impact rule,
/// YELLOW with only YELLOW-impact rules, GREEN with neither.</summary>
public static class HealthScoring
{
    /// <summary>The per-rule penalty for a RED-impact rule, in points.</summary>
    public const int RedPenalty = 15;

    /// <summary>The per-rule penalty for a YELLOW-impact rule, in points.</summary>
    public const int YellowPenalty = 4;

    /// <summary>Counts the DISTINCT rules across <paramref name="findings"/>, one tally per priority.</summary>
    /// <param name="findings">The scan's findings. Null is an error.</param>
    /// <returns>The RED, YELLOW, and NotChecked counts, each counted by its element's <see cref="Finding.Code"/>
    /// — ten findings one lock raised are one yellow rule, not ten at 4 points apiece. A finding without a
    /// code counts on its own.</returns>
    public static (int Red, int Yellow, int NotChecked) CountRules(IEnumerable<Finding> findings)
    {
        // Throws before any counting, so a null sequence is never read as an empty scan that would
        // score 100 Green.
        System.ArgumentNullException.ThrowIfNull(findings);

        // Keyed by code; a code's recorded priority is its most severe occurrence. Taking the first occurrence's
        // priority would make the counts depend on row order — the same one fault could count YELLOW in one scan
        // of the same server and RED in the next, and the model is deterministic by requirement. Findings
        // without a code each count on their own; the int is never mistaken for a code (codes are text).
        var byCode = new Dictionary<string, FindingPriority>(StringComparer.Ordinal);
        // Numbers the findings that have no code, so each such finding gets a key of its own and
        // none merges with another.
        var unkeyed = 0;
        foreach (var finding in findings) {
            // Trims the code, so "ANL-1" and "ANL-1 " count as one rule; a code that is only
            // whitespace counts as having none.
            var code = finding.Code?.Trim();
            var key = string.IsNullOrEmpty(code)
                ? "row:" + unkeyed++.ToString(CultureInfo.InvariantCulture)
                : "code:" + code;
            // Keeps whichever priority sorts lower in the enum, which is treated as the more
            // severe; a tie leaves the value as it was.
            byCode[key] = byCode.TryGetValue(key, out var current) && current < finding.Priority
                ? current
                : finding.Priority;
        }

        // Priorities other than these three are tallied nowhere, and they add nothing to the
        // score.
        return (byCode.Values.Count(priority => priority == FindingPriority.Red),
                byCode.Values.Count(priority => priority == FindingPriority.Yellow),
                byCode.Values.Count(priority => priority == FindingPriority.NotChecked));
    }

    /// <summary>Computes the 0–100 score from the RED- and YELLOW-rule counts.</summary>
    /// <param name="red">RED-impact rules observed.</param>
    /// <param name="yellow">YELLOW-impact rules observed.</param>
    /// <returns><c>Max(100 − 15 · red − 4 · yellow, 0)</c>. A negative rule count is an error already
    /// made upstream, not a state to clamp.</returns>
    public static int Score(int red, int yellow) =>
        System.Math.Max(0, 100 - (RedPenalty * red) - (YellowPenalty * yellow));

    /// <summary>Computes the level from the RED- and YELLOW-rule counts.</summary>
    /// <returns>Red with any RED-impact rule, Yellow with none but some YELLOW, Green with neither — the
    /// level is decided on the rules, not on the clamped 0–100 score, so the score and its level can never
    /// disagree (25 YELLOW rules clamp to 0; ranked by their score they would outrank a server with one
    /// RED rule).</returns>
    public static HealthLevel LevelOf(int red, int yellow) =>
        red > 0 ? HealthLevel.Red : yellow > 0 ? HealthLevel.Yellow : HealthLevel.Green;
}
