/*
 * Declares immutable records that carry screen-effect settings (fade, blanking, a fade wait, echo,
 * warp, scanlines) as field commands; they hold data only and run no logic themselves.
 */
using System.Numerics;

namespace CalnoDex.World;

public sealed record ScreenFade(ScreenFadeMode Mode, bool Out, float Rate) : FieldCommand;
public sealed record ScreenBlank(bool Blank) : FieldCommand;
public sealed record ScreenFadeWait : FieldCommand;

public sealed record ScreenEchoCommand : FieldCommand {
    public bool Reset { get; init; }
    public bool Preset { get; init; }

    /// <summary>
    /// Nullable members stay null unless set, which is distinct from any set value, while the plain
    /// members default to false or zero.
    /// </summary>
    public bool? Enabled { get; init; }
    public float StopFrames { get; init; }

    public ScreenEchoBlend? Blend { get; init; }
    public Vector2? Scale { get; init; }
    public Vector3? Tint { get; init; }
    public Vector2? Offset { get; init; }
    public bool? Trail { get; init; }
    public float? Depth { get; init; }
    public float? Turn { get; init; }
    public int Ease { get; init; }
    public float Frames { get; init; }
}

public sealed record ScreenWarp(float Scale, float Falloff, int Ease, float Frames, bool UnlessBusy) : FieldCommand;
public sealed record ScreenScanlines(float Amount, float PeriodFrames) : FieldCommand;
