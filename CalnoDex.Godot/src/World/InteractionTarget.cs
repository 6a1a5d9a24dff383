namespace CalnoDex.World;

/// <summary>What a character can do when an object is near or faced.</summary>
public readonly record struct InteractionTarget(bool Contact, bool Interact,
    Func<bool> Eligible = null, Func<float?> FacingTolerance = null)
{
    /// <summary>Current eligibility, using the common case when a caller has none.</summary>
    public bool Enabled => Eligible?.Invoke() ?? true;
}
