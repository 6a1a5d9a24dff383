/*
 * Checks a float against a fixed threshold using the chosen comparison.
 */
namespace CalnoDex.Flow;

public readonly record struct ThresholdCondition(float Threshold, ThresholdComparison Comparison)
{
    /// <summary>
    /// Any comparison other than the three listed falls to &gt;=; with Threshold 5, LessOrEqual
    /// matches 5 but Less does not.
    /// </summary>
    public bool Matches(float value) => Comparison switch
    {
        ThresholdComparison.Less => value < Threshold,
        ThresholdComparison.LessOrEqual => value <= Threshold,
        ThresholdComparison.Greater => value > Threshold,
        _ => value >= Threshold,
    };
}
