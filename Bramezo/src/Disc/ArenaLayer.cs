namespace Bramezo.Disc;

/// <summary>
/// The per-scene-id depth band overlay picked by ArrangeScene. The implementer
/// derives a Perspective.StageScene panorama or per-row gradient bands from this.
/// </summary>
public abstract record ArenaLayer(double Height, double Distance);

/// <summary>
/// A cylindrical panorama scene: the implementer fits a Perspective.StageScene
/// of Width x PixelHeight <paramref name="Texture"/> on the (Height, Distance)
/// cylinder, Turns around; <paramref name="DistanceScale"/> replaces 3x the
/// (Height, Distance) only on a perspective edit (NaN-only components keep 3x).
/// </summary>
public sealed record ArenaPanorama(
    double Height, double Distance, string Texture, int Width, int PixelHeight,
    int Turns, (double Offset, double Step)? DistanceScale) : ArenaLayer(Height, Distance);

/// <summary>
/// A flat RGB sky (one gouraud quad per band, altitude = Distance - lerp(Height)).
/// Ordinary band i is 1/Colors.Length; BandWidth forces the uniform cells the two
/// 8-band/64-px magic-arena tables use (their pair list is exactly the uniform one).
/// </summary>
public sealed record ArenaGradient(
    double Height, double Distance, double[][] Colors, double? LowerAnchorScale,
    int? BandWidth) : ArenaLayer(Height, Distance);
