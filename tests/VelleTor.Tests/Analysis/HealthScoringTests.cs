/*
 * Checks HealthScoring: the level depends only on the counts of red and yellow rules, and a rule
 * seen in several findings counts once, at its worst priority.
 */
using VelleTor.Modules.Analysis;

namespace VelleTor.Tests.Analysis;

public class HealthScoringTests
{
    [Theory]
    [InlineData(0, 0, HealthLevel.Green)]
    [InlineData(0, 25, HealthLevel.Yellow)]
    [InlineData(1, 0, HealthLevel.Red)]
    public void LevelFollowsTheRulesNotTheScore(int red, int yellow, HealthLevel expected) =>
        Assert.Equal(expected, HealthScoring.LevelOf(red, yellow));

    [Fact]
    public void ARuleCountsOnceAtItsMostSevereFinding()
    {
        // The two ANL-2041 findings give one red rule, not one red and one yellow. The NotChecked
        // finding lands in the third count.
        var counts = HealthScoring.CountRules([
            new Finding("ANL-2041", FindingPriority.Yellow, "ANL-4005", "a", null),
            new Finding("ANL-2041", FindingPriority.Red, "ANL-4005", "b", null),
            new Finding("ANL-2906", FindingPriority.NotChecked, "ANL-4011", null, null)]);
        Assert.Equal((1, 0, 1), counts);
    }
}
