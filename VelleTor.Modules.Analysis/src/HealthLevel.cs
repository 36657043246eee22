namespace VelleTor.Modules.Analysis;

/// <summary>A scan's overall level, decided by <see cref="HealthScoring.LevelOf"/>.</summary>
public enum HealthLevel
{
    Green,
    Yellow,
    Red,
}
