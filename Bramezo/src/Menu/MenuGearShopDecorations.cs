/*
 * Runs the animation for three menu decorations: a pair of blips, a box and a set of lines. Each
 * one is a small phase machine, and it reads its positions and glyph ids from tables in program
 * memory through MenuProgram.Byte and UHalf. Start arms all three, and Close moves the blips and
 * box into their closing phase. Each Tick advances one frame and copies the current stage and
 * position into the Built* fields. Draw emits glyphs only from those Built* copies, so it shows
 * the state from the last Tick.
 */
using System;

namespace Bramezo.Menu;

/// <summary>
/// SCUS gear-shop entrance blips and frame.
/// </summary>
public sealed class MenuGearShopDecorations
{
    public int Lines;
    public int Box;
    public int LinesWait;
    public int LinesPhase;
    public int LinesX;
    public int LinesY;
    /// <summary>
    /// Blip phase per blip: 0 is off, 1 is opening, 2 is idle and 3 is closing. The parallel Blip*
    /// arrays use the same blip index, 0 or 1.
    /// </summary>
    public readonly int[] Blips = new int[2];
    public readonly int[] BlipWait = new int[2];
    public readonly int[] BlipStage = new int[2];
    public readonly int[] BlipX = new int[2];
    public readonly int[] BlipY = new int[2];
    public int BoxWait;
    public int BoxStage;
    public int BoxX;
    public int BoxY;
    /// <summary>
    /// A value of -1 means no snapshot has been taken yet, and Draw skips the item until then.
    /// </summary>
    public int BuiltLinesGlyph = -1;
    public int BuiltLinesX;
    public int BuiltLinesY;
    public int BuiltBoxGlyph = -1;
    public int BuiltBoxX;
    public int BuiltBoxY;
    public readonly int[] BuiltBlipStage = [-1, -1];
    public readonly int[] BuiltBlipX = new int[2];
    public readonly int[] BuiltBlipY = new int[2];
    /// <summary>
    /// These are base addresses of memory tables. The byte at EntryIndex+entry selects the area,
    /// which is the row used by the position tables.
    /// </summary>
    public const uint EntryIndex = 0x801d7030;
    public const uint BlipXs = 0x801d7040;
    public const uint BlipYs = 0x801d7044;
    public const uint BlipGlyphs = 0x801d6fe0;
    public const uint BoxXs = 0x801d705c;
    public const uint BoxYs = 0x801d7068;
    public const uint LineXs = 0x801d7074;
    public const uint LineYs = 0x801d7080;
    /// <summary>
    /// Start sets this, and Tick clears it once blip 0 is off.
    /// </summary>
    public bool Linked;

    public void Start()
    {
        Linked = true;
        Lines = Box = 1;
        Blips[0] = Blips[1] = 1;
        LinesWait = BoxWait = 0;
        BlipWait[0] = BlipWait[1] = 0;
        LinesPhase = 0;
        BoxStage = 0;
        BlipStage[0] = BlipStage[1] = 0;
        LinesX = 24;
        LinesY = 110;
    }

    public void Close()
    {
        // The lines keep animating after Close. They stop only when a closing blip's stage drops
        // below zero.
        Blips[0] = Blips[1] = 3;
        Box = 3;
        BlipWait[0] = BlipWait[1] = 0;
        BoxWait = 0;
        LinesWait = 0;
    }

    public void Tick(MenuProgram program, int entry, Func<int, int, int> random)
    {
        if (Linked && Blips[0] == 0) Linked = false;
        int area = program.Byte(EntryIndex + (uint)entry);
        for (int i = 0; i < 2; i++)
        {
            int phase = Blips[i];
            if (phase == 0) continue;
            if (phase == 1)
            {
                BlipX[i] = program.UHalf(BlipXs + (uint)i * 2);
                // The Y table holds six entries per blip. For example, blip 1 in area 2 reads the
                // halfword at BlipYs+(6+2)*2, which is BlipYs+16.
                BlipY[i] = program.UHalf(BlipYs + (uint)(i * 6 + area) * 2);
            }
            else if (phase == 2 && random(0, 255) < 16)
            {
                BlipX[i] = program.UHalf(BlipXs + (uint)i * 2);
                BlipY[i] = program.UHalf(BlipYs + (uint)(i * 6 + random(0, 5)) * 2);
            }
            // Position updates above still happen while waiting, but the snapshot and stage step
            // run only when the wait reaches zero.
            if (BlipWait[i] != 0) { BlipWait[i]--; continue; }
            BuiltBlipStage[i] = BlipStage[i];
            BuiltBlipX[i] = BlipX[i];
            BuiltBlipY[i] = BlipY[i];
            if (phase == 1)
            {
                // Opening shows stages 0 to 3, two frames apart. After stage 3 is captured, the
                // stage becomes 4 and the blip switches to idle.
                if (++BlipStage[i] == 4) Blips[i] = 2;
                BlipWait[i] = 2;
            }
            else if (phase == 2)
            {
                // Idle alternates between stages 4 and 3: 4 goes to 5, which wraps to 3, and 3
                // goes back to 4. It snapshots once every nine ticks.
                if (++BlipStage[i] >= 5) BlipStage[i] = 3;
                BlipWait[i] = 8;
            }
            else if (phase == 3)
            {
                // After stage 0 is captured the stage reaches -1. This turns the blip off and also
                // turns the lines off.
                if (--BlipStage[i] < 0)
                {
                    Blips[i] = 0;
                    Lines = 0;
                }
                BlipWait[i] = 2;
            }
        }
        if (Box != 0)
        {
            if (BoxWait != 0) BoxWait--;
            else
            {
                if (Box == 1)
                {
                    BoxX = program.UHalf(BoxXs + (uint)area * 2);
                    BoxY = program.UHalf(BoxYs + (uint)area * 2);
                }
                else if (Box == 2 && random(0, 255) < 4)
                {
                BoxX = program.UHalf(BoxXs + (uint)random(0, 5) * 2);
                BoxY = program.UHalf(BoxYs + (uint)random(0, 5) * 2);
                }
                BuiltBoxGlyph = 370 + BoxStage;
                BuiltBoxX = BoxX;
                BuiltBoxY = BoxY;
                BoxWait = 1;
                // Box phase 1 captures stages 0 to 2, and phase 2 loops over stages 3 to 10. Phase
                // 3 jumps to stage 2 and hands over to phase 4, which counts down to zero and then
                // turns the box off.
                if (Box == 1) { if (++BoxStage >= 3) Box = 2; }
                else if (Box == 2) { if (++BoxStage >= 11) BoxStage = 3; }
                else if (Box == 3) { BoxStage = 2; Box = 4; }
                else if (Box == 4) { if (--BoxStage < 0) Box = 0; }
            }
        }
        if (Lines != 0)
        {
            // This return ends Tick, which is only safe because the lines are handled last.
            if (LinesWait != 0) { LinesWait--; return; }
            if (random(0, 255) < 8)
            {
                LinesX = program.UHalf(LineXs + (uint)random(0, 5) * 2);
                LinesY = program.UHalf(LineYs + (uint)random(0, 5) * 2);
            }
            // The lines glyph alternates between 359 and 360, one swap every five ticks.
            BuiltLinesGlyph = 359 + LinesPhase;
            BuiltLinesX = LinesX;
            BuiltLinesY = LinesY;
            LinesPhase ^= 1;
            LinesWait = 4;
        }
    }

    public void Draw(MenuProgram program, Action<MenuPacket> add)
    {
        // Draws three copies of the lines glyph, each stepped 8 right and 10 down from the
        // previous one.
        if (Lines != 0 && BuiltLinesGlyph >= 0)
            for (int i = 0; i < 3; i++)
                program.Glyphs.Emit(add, BuiltLinesGlyph, BuiltLinesX + 8 * i, BuiltLinesY + 10 * i, 4096);
        for (int i = 0; i < 2; i++)
            if (Blips[i] != 0 && BuiltBlipStage[i] >= 0)
                for (int j = 0; j < 4; j++)
                {
                    // The glyph table holds 20 halfwords per blip, four per stage. For example,
                    // blip 1 at stage 3 with j=2 reads index 34. An entry of 0xffff means nothing
                    // is drawn.
                    int g = program.UHalf(BlipGlyphs + (uint)(i * 20 + BuiltBlipStage[i] * 4 + j) * 2);
                    if (g != 0xffff) program.Glyphs.Emit(add, g, BuiltBlipX[i], BuiltBlipY[i], 4096);
                }
        if (Box != 0 && BuiltBoxGlyph >= 0)
            program.Glyphs.Emit(add, BuiltBoxGlyph, BuiltBoxX, BuiltBoxY, 4096);
    }
}
