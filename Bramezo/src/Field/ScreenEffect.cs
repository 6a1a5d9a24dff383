namespace Bramezo.Field;

/// <summary>One screen colour layer: its colour, per-frame step and remaining frames.</summary>
public sealed class ScreenEffect
{
    /// <summary>
    /// Channels are 8.8 fixed point in 0..0xFF00; Start shifts its targets left by 8.
    /// </summary>
    public int Red, Green, Blue;
    public int RedStep, GreenStep, BlueStep;
    public int Mode;
    public int Active;
    /// <summary>
    /// Only the low 16 bits of Ticks and Active are read.
    /// </summary>
    public int Ticks;
}

/// <summary>The screen layers and the screen warp; Hold is 1 while a fade-out holds the screen and 0 after a fade-in.</summary>
public sealed class FieldScreen
{
    public const int Layers = 2;

    /// <summary>
    /// Fades always drive layer 0.
    /// </summary>
    public readonly ScreenEffect[] Effects = { new(), new() };
    public byte BackgroundRed, BackgroundGreen, BackgroundBlue;
    public short ClipX, ClipY;
    public readonly FieldScreenWarp Warp = new();
    public short ClipWidth = 320;
    public short ClipHeight = 224;

    /// <summary>An active hold never restarts its fade.</summary>
    public bool FadeOut(int frames)
    {
        // Hold starts at 1, so a FadeOut before any FadeIn does nothing. With Loop other than 2
        // the hold still flips, but no fade starts.
        if (Hold == 1) return false;
        Hold = 1;
        if (Loop != 2) return false;
        // 30 frames step 2176 and reach 0xFF00 on the last frame.
        int step = Divide(0xFF00, frames);
        Fade(0, step, frames);
        return true;
    }

    public bool FadeIn(int frames)
    {
        if (Hold == 0) return false;
        Hold = 0;
        if (Loop != 2) return false;
        // Stepping by -0x10000/frames lands on 0 for up to 257 frames: 7 frames step -9362 and
        // clamp to 0, where -0xFF00 would stop at 5 and the layer would stay active.
        Fade(0xFF00, Divide(-0x10000, frames), frames);
        return true;
    }

    public void Reset(int layer)
    {
        var screen = Effects[layer];
        screen.Red = screen.Green = screen.Blue = 0;
        screen.Active = 0;
        screen.Ticks = 0;
        screen.Mode = 2;
    }

    private void Fade(int value, int step, int frames)
    {
        var screen = Effects[0];
        screen.Red = screen.Green = screen.Blue = value;
        screen.RedStep = screen.GreenStep = screen.BlueStep = step;
        // Frames above 32767 wrap negative and count as already finished; zero frames runs no
        // step.
        screen.Ticks = (short)frames;
        screen.Active = 1;
        screen.Mode = 2;
    }

    /// <summary>Starts a layer fading from its current colour to the given one over the given frames.</summary>
    public void Start(int layer, int frames, int red, int green, int blue, int mode)
    {
        var screen = Effects[layer];
        // Steps are measured from the current colour, so a layer can be retargeted mid-fade.
        screen.RedStep = Divide((red << 8) - screen.Red, frames);
        screen.GreenStep = Divide((green << 8) - screen.Green, frames);
        screen.BlueStep = Divide((blue << 8) - screen.Blue, frames);
        screen.Ticks = (short)frames;
        screen.Active = 1;
        screen.Mode = (short)mode;
    }

    /// <summary>Divides with full 32-bit semantics; a zero divisor gives 1 for a negative dividend and -1 otherwise.</summary>
    internal static int Divide(int dividend, int divisor)
        => divisor == 0 ? (dividend < 0 ? 1 : -1)
            : dividend == int.MinValue && divisor == -1 ? dividend : dividend / divisor;

    /// <summary>Steps a layer's colour; once its frames run out, a released layer that has reached black deactivates.</summary>
    public void Frame(int layer, bool hold)
    {
        var screen = Effects[layer];
        if ((short)screen.Active == 0) return;
        if ((short)screen.Ticks <= 0)
        {
            screen.Ticks = 0;
            // A held or nonblack layer stays active with Ticks 0 after its fade ends.
            if (!hold && screen.Red == 0 && screen.Green == 0 && screen.Blue == 0) screen.Active = 0;
            return;
        }
        screen.Red = Clamp(screen.Red + screen.RedStep);
        screen.Green = Clamp(screen.Green + screen.GreenStep);
        screen.Blue = Clamp(screen.Blue + screen.BlueStep);
        screen.Ticks = (short)(screen.Ticks - 1);
    }

    /// <summary>
    /// 0x10000 and above give 0xFF00, and negative values give 0.
    /// </summary>
    private static int Clamp(int value) => value >> 8 is var high && high >= 256 ? 0xFF00 : value < 0 ? 0 : value;

    public short Hold = 1;
    public int Loop = 2;
}
