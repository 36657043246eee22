namespace VelleTor.Modules.Analysis;

/// <summary>
/// How urgent a finding is. A lower value is the more severe one: <see cref="HealthScoring"/> keeps the
/// lower value of a rule, and the cloud JSON carries the number.
/// </summary>
public enum FindingPriority
{
    /// <summary>A RED-impact rule.</summary>
    Red,
    /// <summary>A YELLOW-impact rule.</summary>
    Yellow,
    /// <summary>A check that could not run on this server.</summary>
    NotChecked,
}
