using System.Collections.Generic;

namespace Bramezo.Disc;

/// <summary>
/// One parsed <c>eventNN.spt</c> timed-launch cue.
/// </summary>
/// <param name="Tick"><c>+0</c>, animation ticks.</param>
/// <param name="Kind"><see cref="SpriteCueKind"/>.</param>
/// <param name="Value"><c>+0x04</c>, slot / handler / subject.</param>
/// <param name="X"><c>+0x08</c>, decoded cue payload.</param>
/// <param name="Y"><c>+0x0C</c>, decoded cue payload.</param>
/// <param name="Z"><c>+0x10</c>, decoded cue payload.</param>
public sealed record SpriteCue(
    int Tick,
    SpriteCueKind Kind,
    int Value = 0,
    double X = 0,
    double Y = 0,
    double Z = 0);

/// <summary>
/// One parsed output record of a <c>.atk</c> runtime animation header.
/// </summary>
/// <param name="Frame">Low 15 bits: accepted atlas frame.</param>
/// <param name="Ticks">Signed animation ticks, 1/60 s.</param>
/// <param name="FlipX">Horizontal display flag.</param>
/// <param name="FlipY">Vertical display flag.</param>
/// <param name="Scale">Optional landed world uniform scale.</param>
public sealed record SpriteSample(
    int Frame,
    int Ticks,
    bool FlipX,
    bool FlipY,
    double? Scale);

/// <summary>
/// The conditional constant-velocity arc the parser binds after
/// frame <see cref="Tick"/>: an object-relative offset reading
/// <c>XOFF + VelocityPerTick * age</c> and <c>YOFF + ZOFF - age^2 / 2 * GravityPerTick</c>
/// per animation second. Rows that never launch carry <c>null</c>.
/// </summary>
/// <param name="Tick">First in-flight tick.</param>
/// <param name="VelocityPerTick"><c>+0x14</c>.</param>
/// <param name="GravityPerTick"><c>+0x18</c>.</param>
public sealed record SpriteLaunch(int Tick, double VelocityPerTick, double GravityPerTick);

/// <summary>
/// One parsed sprite texture upload record.
/// </summary>
/// <param name="Kind">Upload kind.</param>
/// <param name="X">Destination x.</param>
/// <param name="Y">Destination y.</param>
/// <param name="DeltaX">Horizontal offset.</param>
/// <param name="DeltaY">Vertical offset.</param>
/// <param name="Width">Upload width.</param>
/// <param name="Height">Upload height.</param>
/// <param name="DataOffset">Offset of the upload's data.</param>
public sealed record SpriteTextureUpload(
    int Kind,
    int X,
    int Y,
    int DeltaX,
    int DeltaY,
    int Width,
    int Height,
    int DataOffset);

/// <summary>
/// One parsed non-zero direction block of a <c>.atk</c> header,
/// addressed at <c>block + (animation + 6) * 4 + direction * 44</c>.
/// </summary>
public sealed class SpriteClip
{
    /// <summary>Animation set, <c>block[0]</c>.</summary>
    public required int Animation { get; init; }

    /// <summary>Direction, 0 to 7 clockwise from up.</summary>
    public required int Direction { get; init; }

    /// <summary>The parsed samples, in order.</summary>
    public required IReadOnlyList<SpriteSample> Samples { get; init; }

    /// <summary>The end rule.</summary>
    public required SpriteEnd End { get; init; }

    /// <summary>Loop target, low 16 bits of the end word.</summary>
    public required int LoopFrom { get; init; }

    /// <summary>
    /// Selected record's <c>+0x1C..+0x2A</c> signed motion payload
    /// (<see cref="SpriteMotion"/>).
    /// </summary>
    public required float[] Motion { get; init; }

    /// <summary>
    /// Selected record's <c>+0x2E..+0x3C</c> signed group-speed
    /// payload (<see cref="SpriteMotion"/>, <c>.atk</c> only).
    /// </summary>
    public required int[] Speeds { get; init; }

    /// <summary>The direction's <c>eventNN.spt</c> cues, in order.</summary>
    public required IReadOnlyList<SpriteCue> Cues { get; init; }

    /// <summary>The direction's gravity per tick.</summary>
    public required double GravityPerTick { get; init; }

    /// <summary>The direction's launch, when any.</summary>
    public SpriteLaunch Launch { get; init; }

    /// <summary>
    /// Driver-instant record: the model family never opens the live
    /// walker at this selector, the next fires in the same tick.
    /// </summary>
    public bool Instant { get; init; }

    /// <summary>The clip's tick total, the samples' ticks summed.</summary>
    public int Ticks
    {
        // Recomputed on every read with one pass over Samples, so it always follows the list it is
        // given but is not cached.
        get
        {
            // An empty sample list yields a total of 0.
            var total = 0;

            // Each sample's ticks count once, so duplicate samples add twice. For example, samples
            // of 4, 4 and 8 ticks give 16 ticks, which is 16/60 s at 1/60 s per tick.
            foreach (var sample in Samples)
            {
                // Sample ticks are signed, so a negative entry lowers the total, and the sum can
                // end below any single sample or below zero. Under the default unchecked context
                // an overflowing sum wraps instead of throwing.
                total += sample.Ticks;
            }

            // The raw sum is returned with no clamping, so a caller that needs a positive length
            // must check it.
            return total;
        }
    }
}

/// <summary>
/// One parsed <c>model_NN.atk</c> or <c>effectNN.atk</c> entry child,
/// at block+0x24+i*16.
/// </summary>
public sealed class SpriteModelChild
{
    /// <summary>Child section header.</summary>
    public required int Header { get; init; }

    /// <summary>
    /// Model index, 0xFFFF for an empty slot.
    /// </summary>
    public required int Model { get; init; }

    /// <summary>
    /// Playlist loop from, low 16 bits of word +4.
    /// </summary>
    public required int LoopFrom { get; init; }

    /// <summary>
    /// Bit 31: child hides when its playlist ends.
    /// </summary>
    public required bool HideOnEnd { get; init; }

    /// <summary>
    /// Bits 30..16: end hide protection.
    /// </summary>
    public required int ProtectionFrames { get; init; }

    /// <summary>
    /// Bit 29: parent heading is added to timeline yaw.
    /// </summary>
    public required bool InheritHeading { get; init; }

    /// <summary>
    /// The decoded timeline as (seconds, x, z, y, yaw).
    /// </summary>
    public required IReadOnlyList<(double Seconds, int X, int Z, int Y, double Yaw)> Track { get; init; }
}
