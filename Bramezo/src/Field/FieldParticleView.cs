
namespace Bramezo.Field;

/// <summary>The camera a particle draw pass uses.</summary>
/// <param name="H">The projection-plane distance.</param>
/// <param name="Buffer">The current double-buffer index.</param>
public readonly record struct FieldParticleView(GteMatrix View, int ViewHeading, int Pitch, int H, int OffsetX, int OffsetY, int Buffer, int OtShift = 2);
