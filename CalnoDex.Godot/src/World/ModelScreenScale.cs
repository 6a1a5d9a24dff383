using Godot;

namespace CalnoDex.World;

/// <summary>
/// Scales a model view by its distance the way the source drew it at a fixed screen size: the
/// pixels per unit, the reference screen size, the quantum view depth is floored to, the quantum
/// the drawn height is rounded to, and the quanta of the inverse and of the resulting scale
/// (0 turns a quantum off).
/// </summary>
public readonly record struct ModelScreenScale(
    double PixelsPerUnit,
    Vector2 ReferenceSize,
    double DepthQuantum,
    double FocalQuantum,
    double InverseQuantum,
    double ScaleQuantum)
{
    public bool IsValid => double.IsFinite(PixelsPerUnit) && PixelsPerUnit > 0
        && ReferenceSize.IsFinite() && ReferenceSize.X > 0f && ReferenceSize.Y > 0f
        && double.IsFinite(DepthQuantum) && DepthQuantum >= 0
        && double.IsFinite(FocalQuantum) && FocalQuantum >= 0
        && double.IsFinite(InverseQuantum) && InverseQuantum >= 0
        && double.IsFinite(ScaleQuantum) && ScaleQuantum >= 0;
}
