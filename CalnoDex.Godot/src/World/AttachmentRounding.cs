namespace CalnoDex.World;

/// <summary>How a snapped attachment rounds its base point on each axis; the default floors.</summary>
public readonly record struct AttachmentRounding(
    PositionRounding X = PositionRounding.Floor,
    PositionRounding Y = PositionRounding.Floor,
    PositionRounding Z = PositionRounding.Floor);
