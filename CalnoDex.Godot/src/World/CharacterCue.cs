using Godot;

namespace CalnoDex.World;

/// <summary>
/// A character command run from a clip's timeline or directly. Actor null means the actor the
/// cue belongs to. Style and Rig carry the style and rig request; Offset, Radians, Flag, Ticks,
/// Target, HeadingActor and RateActor are read by the kinds that need them.
/// </summary>
public sealed class CharacterCue
{
    public CharacterCueKind Kind { get; init; }
    public string? Actor { get; init; }
    public SpriteStyle? Style { get; init; }
    public RigAnimation? Rig { get; init; }
    public Vector3 Offset { get; init; }
    public float Radians { get; init; }
    /// <summary>Mirror-aware offset, or the visibility to set.</summary>
    public bool Flag { get; init; }
    /// <summary>Protection length in presentation ticks.</summary>
    public int Ticks { get; init; }
    /// <summary>The owner actor, or the transform track's name.</summary>
    public string Target { get; init; } = "";
    /// <summary>Actor whose heading prefixes a transform track's rotation; empty for none.</summary>
    public string HeadingActor { get; init; } = "";
    /// <summary>Actor whose time scale paces a transform track; null for the cue's actor.</summary>
    public string? RateActor { get; init; }
}
