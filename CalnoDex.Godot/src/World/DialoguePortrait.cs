using Godot;

namespace CalnoDex.World;

/// <summary>Resolved frames for a speaker's dialogue picture and profile panner.</summary>
/// <remarks>
/// The profile turns the picture toward a named panel. Textures and mirroring
/// are supplied by the converter; leaving a panel absent preserves the frame.
/// </remarks>
public readonly record struct DialoguePortrait(Texture2D Texture,
    Texture2D Left, Texture2D Right,
    bool MirrorLeft, bool MirrorRight)
{
    /// <summary>Frame for the requested profile direction.</summary>
    public Texture2D Select(bool right)
    {
        // A missing panel frame falls back to the base Texture, so a speaker without profile
        // frames keeps the same picture.
        var texture = right ? Right : Left;
        return texture ?? Texture;
    }
}
