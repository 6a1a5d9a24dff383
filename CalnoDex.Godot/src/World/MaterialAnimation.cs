using Godot;

namespace CalnoDex.World;

/// <summary>Playback state for textures whose visibility is selected by time.</summary>
public sealed class MaterialAnimation
{
    /// <summary>Material being animated.</summary>
    public required StandardMaterial3D Material;
    /// <summary>
    /// Material and Offsets must be set when the object is created, but Next is optional and may
    /// stay null.
    /// </summary>
    public StandardMaterial3D Next;
    /// <summary>Texture offset for each state.</summary>
    public required Vector2[] Offsets;
    /// <summary>Clock ticks per state; zero disables cycling.</summary>
    public int Period;
    /// <summary>Clock offset for models entering with a non-zero state.</summary>
    public int Phase;
    /// <summary>Last observable opacity value.</summary>
    public float Opacity;
}
