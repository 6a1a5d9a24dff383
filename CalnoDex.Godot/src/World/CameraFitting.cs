using Godot;

namespace CalnoDex.World;

/// <summary>
/// Automatic framing of a set of actors: the actors (slots), the optional mask of slots taken
/// into account, whether an empty selection is allowed, the reference screen size and distance,
/// the minimum distance, the radius kept around each actor, the view azimuth and elevation in
/// radians, the quanta positions and projections are rounded to, and the response (0..1] with
/// which the camera eases toward the fit each tick.
/// </summary>
public sealed class CameraFitting
{
    public string[] Actors = System.Array.Empty<string>();
    public ulong? SelectionMask;
    public bool AllowEmpty;
    public Vector2 ReferenceSize = new(320f, 240f);
    public float ReferenceDistance = 1f;
    public float MinimumDistance = 1f;
    public float Radius = 1f;
    public float Azimuth;
    public float Elevation;
    public float Quantum;
    public float ProjectionQuantum;
    public float Response = 1f;

    /// <summary>Whether a slot takes part: every slot without a mask, else its mask bit.</summary>
    public bool Includes(int slot) =>
        slot >= 0 && slot < Actors.Length && (SelectionMask is not { } mask || slot < 64 && (mask >> slot & 1UL) != 0);
}
