/*
 * Immutable command records for screen glow, filters and picture layers, each deriving from
 * FieldCommand.
 */
#nullable enable

using System.Numerics;

namespace CalnoDex.World
{
    public sealed record ScreenGlowTo(float Depth) : FieldCommand;
    public sealed record ScreenFiltersOff() : FieldCommand;
    /// <summary>
    /// Record equality compares Rows by array reference, so two commands whose arrays hold equal
    /// contents are still unequal.
    /// </summary>
    public sealed record PictureSet(int Layer, ScreenPictureBlend Blend,
        Vector2 Position, float Scale, float Brightness, bool Behind, int[] Rows) : FieldCommand;
    public sealed record PictureEase(int Layer, Vector2 Position, float Scale,
        float Brightness, int Ease, float Frames) : FieldCommand;
    public sealed record PictureWait() : FieldCommand;
    public sealed record PictureClear() : FieldCommand;
}
