/*
 * A tick-driven state machine that shows the fixed VRAM picture rectangle on an overlay layer,
 * following script words in FieldPictures. Idle waits for a nonzero ScreenMode. Arm then picks a
 * fade-in (mode 3) or a still picture, and both paths end in a fade-out that clears the layer and
 * resets ScreenMode to 0. Brightness runs from 0 to 128 and is computed from a 16.16 fixed-point
 * step. EndTick is meant to be called once per tick, since each call moves the stage forward by
 * one frame.
 */
using System;
using System.Numerics;
using CalnoDex.Display;
using CalnoDex.Imaging;
using CalnoDex.World;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo.Ui;

/// <summary>Scripted screen picture: fades the VRAM picture rectangle in and out, or shows it still.</summary>
public sealed class PortableScreenPicture : IDisposable
{
    /// <summary>
    /// Source rectangle in VRAM; its 320x224 size matches the layer's virtual size.
    /// </summary>
    public const int PictureX = 704, PictureY = 256, PictureWidth = 320, PictureHeight = 224;

    private readonly IScreenOverlay _overlay;
    private readonly string _atlasId = "bramezo_screen_picture";
    private readonly string _layerId = "bramezo_screen_picture_layer";

    public PortableScreenPicture(IScreenOverlay overlay) => _overlay = overlay;

    public int Brightness { get; private set; }
    public bool Shown { get; private set; }
    public bool Frozen => _stage == Stage.Still;

    private enum Stage : byte { Idle, In, Hold, Still, Out, Leaving }

    private Stage _stage;
    private int _ticks, _step, _frame;

    public void EndTick(FieldPictures words, PsxVram vram, IPortableFieldPresentation presentation)
    {
        switch (_stage)
        {
            case Stage.Idle:
                if (words.ScreenMode != 0) Arm(words, vram);
                break;
            case Stage.In:
                // _frame starts at -1, so the first increment reaches 0 and starts the screen fade
                // only once. With 4 ticks the step is 32<<16, and frames 0 to 3 give brightness 0,
                // 0, 32 and 64.
                if (++_frame == 0) presentation.FadeScreen(false, _ticks);
                UpdateFromVram(vram, Math.Max(0, _frame - 1) * _step >> 16);
                // When the fade-in ends, mode 3 holds. Any other mode re-arms, and Arm sends a
                // mode other than 3 to Still, which leads on to the fade-out.
                if (_frame >= _ticks - 1)
                {
                    if (words.ScreenMode != 3) Arm(words, vram);
                    else { _stage = Stage.Hold; _frame = -1; }
                }
                break;
            case Stage.Hold:
                // The hold alternates each tick between ticks-1 and ticks-2 steps; with 4 ticks it
                // swaps between 96 and 64.
                UpdateFromVram(vram, Math.Max(0, (++_frame & 1) == 0 ? _ticks - 1 : _ticks - 2) * _step >> 16);
                if (words.ScreenMode != 3) Arm(words, vram);
                break;
            case Stage.Still:
                // The still picture is drawn once at full brightness over a black backdrop and
                // kept for frames 0 to 3 before fading out.
                if (++_frame == 0) UpdateFromVram(vram, 128, backdropBlack: true);
                if (_frame >= 3) { _stage = Stage.Out; _frame = -1; }
                break;
            case Stage.Out:
                if (++_frame == 0) presentation.FadeScreen(true, _ticks);
                // The fade-out counts down; with 4 ticks it gives 96, 64, 32 and 0, then clears on
                // the next call.
                UpdateFromVram(vram, Math.Max(0, _ticks - 1 - _frame) * _step >> 16);
                if (_frame >= _ticks - 1) _stage = Stage.Leaving;
                break;
            case Stage.Leaving:
                Clear();
                words.ScreenMode = 0;
                _stage = Stage.Idle;
                break;
        }
    }

    /// <summary>Starts a fade over the scripted tick count; mode 3 sets the picture's STP bits and fades in,
    /// any other mode shows a still picture.</summary>
    private void Arm(FieldPictures words, PsxVram vram)
    {
        _ticks = Math.Max(1, words.ScreenTicks);
        // 128 divided by the tick count in 16.16 fixed point. Clamping ticks to at least 1 keeps
        // the division defined.
        _step = (128 << 16) / _ticks;
        _frame = -1;
        if (words.ScreenMode == 3)
        {
            ushort[] current = vram.Read(PictureX, PictureY, PictureWidth, PictureHeight);
            // Sets bit 15 on every pixel of the rectangle in VRAM before the fade-in begins.
            for (int i = 0; i < current.Length; i++) current[i] |= 0x8000;
            vram.Write(PictureX, PictureY, PictureWidth, PictureHeight, current);
            _stage = Stage.In;
        }
        else _stage = Stage.Still;
    }

    public void UpdateFromVram(PsxVram vram, int brightness, bool backdropBlack = false)
    {
        Brightness = Math.Clamp(brightness, 0, 128);
        // At zero brightness the layer is removed unless a black backdrop was asked for.
        Shown = Brightness > 0 || backdropBlack;
        if (!Shown) { _overlay.ClearLayer(_layerId); return; }

        RgbaImage image = vram.DecodeDirect(PictureX, PictureY, PictureWidth, PictureHeight);
        _overlay.RegisterAtlas(_atlasId, new RasterImage(image.Width, image.Height,
            RasterFormat.Rgba8, image.Pixels));
        OverlayLayer layer = new() { VirtualWidth = 320f, VirtualHeight = 224f, Order = 40 };
        layer.Pin(OverlayPin.Center);
        if (backdropBlack) layer.Rect(0, 0, 320, 224, new Rgba32(0, 0, 0, 255));
        if (Brightness > 0)
        {
            // Brightness scales RGB from 0 to 1 while alpha stays at 1.
            float fade = Brightness / 128f;
            layer.Sprite(_atlasId, 0, 0, 320, 224, 0, 0, 320, 224, new Vector4(fade, fade, fade, 1f),
                OverlayBlend.Normal);
        }
        _overlay.SetLayer(_layerId, layer);
    }

    public void Clear()
    {
        Brightness = 0;
        Shown = false;
        _overlay.ClearLayer(_layerId);
    }

    public void Dispose()
    {
        Clear();
        _overlay.UnregisterAtlas(_atlasId);
    }
}
