namespace CalnoDex.World;

/// <summary>
/// Base for commands that are passed to IPortableFieldPresentation.PresentCommand.
/// </summary>
public abstract record FieldCommand
{
    /// <summary>Whether normal completion of the command may advance a field's data-defined work.</summary>
    public bool Awaited { get; init; }
    public double FrameRate { get; init; }
}
