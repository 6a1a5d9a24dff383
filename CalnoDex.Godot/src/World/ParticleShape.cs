using Godot;

namespace CalnoDex.World;

/// <summary>
/// A particle picture: its texture, its world size (Size.X over the texture width gives the
/// size of one pixel), the offset of its centre, and whether it filters linearly.
/// </summary>
public readonly record struct ParticleShape(Texture2D Texture, Vector2 Size, Vector2 Offset, bool Linear);
