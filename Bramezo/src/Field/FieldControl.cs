namespace Bramezo.Field;

/// <summary>
/// SLUS_012.28 ordinal 315 (single-link 8006dd70), the module shell 80072ba4: start poses 32 frames, advance the
/// transition through the handoff, then 80072b14 and post the module-exit event. The whole ordered block, which
/// is field-loop state, lives on <see cref="FieldControl"/>. The battle entry that runs after 8006dcb4 and its
/// two calls is <see cref="FieldControl.MainLoopExit"/>; the warning frame between the exit fade and the two
/// readiness writes is the tile-warning state at 8007701c, owned by the field free-camera state section.
/// </summary>
public sealed class FieldControl
{
    public int PlayerHold;

    public int Field;

    public bool BattleRequested;

    // Screen margins kept in shell state (the screen, describe and sweep subroutines 80062208, 80064f50, 800644ec
    // place these judgements at 8007257c, 8006b660 and 80070a0c; the four sweep bodies are the battle placement
    // sweep, which uses the low halfwords).
    public int ScreenMarginX;

    public int ScreenMarginY;

    // The actor turn flags at 800613ac ($077$33a in battle) and the queue entry at 8006133c.
    public byte TurnFlags;

    public short Word233C;

    // Suspends the particle update for six ticks and re-suspends the battling entry.
    public bool ParticlesSuspended;

    /// <summary>
    /// -1 is the idle value throughout this block; MainLoopExit fires only on 0, and Restart puts
    /// these words back to -1.
    /// </summary>
    public int Running = -1;

    public int Prepared = -1;

    public int Ready = -1;

    public int Exit = -1;

    public int BattlingEntries;

    public int TransitionMode = 2;

    public int TransitionTicks = 32;

    public int NextMode;

    public int StartFrames = 4;

    public int PauseDisabled;

    // The two word views of the camera turn block: the raw -1024 step and the summed direction, the +512 step
    // the rotate path shifts into the fixed angle (shifted window). Slot 1 is the roll and doubles as the inner
    // ring radius the placement sweep reads; slot 2 feeds both the camera's world Z angle and the battle overlay's
    // own render angle.
    public readonly short[] TurnSteps = new short[3];

    public readonly int[] Turns = new int[3];

    public int DrawBoundary = 1824;

    public int ParticleResumeFrames = -1;

    // The two 8007cc6c tick shortcuts of the main-loop exit dispatch (these disposition flags exist only in active
    // time).
    public int ModuleExit = -1;

    public int BattlingExit = -1;

    // Freezes the record clock at 800611e4. Record seconds count +512 per frame while the field advances them; a
    // cutscene's timed waits step it per timed frame, so its three movie continuations arrive ~512 frames back at
    // the weather field's clock+479. Set on entry to the setup frame.
    public bool RecordFrozen;

    // The keep flag at 800613b4 behind that freeze: the step path 80061150 keeps the frozen second as wall
    // millis; set on the frame the field's own clock toggles (a battle return), cleared on exit. Handoff-guard
    // situation 12.
    public uint WalkKeptFlags;

    // 8007ca80 at 80062a70: the load gate's Handoff() release.
    public bool DrawHeld;

    public void TurnFrame()
    {
        // Slots 1 and 2 cross: Turns[1] sums TurnSteps[2] and Turns[2] sums TurnSteps[1].
        Turns[0] += TurnSteps[0];
        Turns[1] += TurnSteps[2];
        Turns[2] += TurnSteps[1];
    }

    // != 4095 in 80061ed4: the field draws when the boundary word is not 0xfff and its
    // 80064be8 depth read staged 0.25 units per boundary unit; 0xfff clears the field pass, only the base
    // branch's 45, 110, 175 passes for bases 11, 13, 15.
    public static float? DrawDistance(int boundary) => boundary != 0xfff ? (boundary + 1) / 4f : null;

    // The compute entered from 80062788: a fresh final wins (1, 8 ticks), else a fresh return cue (then 80062df4),
    // else 32.
    public static int MainLoopStartFrames(int resultByte, int returnByte)
    {
        // A result byte of 1 wins even when the return byte is also 1: 8 frames, then 0 for a
        // return, else 32.
        if (resultByte == 1)
            return 8;
        return returnByte == 1 ? 0 : 32;
    }

    // The suspension counter at 80064b48: the port pulses one tick late there (the repeated row-toggle compare
    // lands on the entry frame), so a six-tick suspension resumes on the tick after the last suppressed one.
    public bool CountParticleResume()
    {
        // Negative means no countdown is armed. Armed at 6, calls one to five return false; the
        // sixth reaches zero, lifts the suspension, returns true and disarms to -1, so it fires
        // once per arming. Armed at 0 it fires on the next call.
        if (ParticleResumeFrames < 0)
            return false;
        if (ParticleResumeFrames > 0)
            ParticleResumeFrames--;
        if (ParticleResumeFrames != 0)
            return false;

        ParticleResumeFrames = -1;
        ParticlesSuspended = false;
        return true;
    }

    public void CountStartFrame()
    {
        // Holds at zero rather than going negative.
        if (StartFrames != 0)
            StartFrames--;
    }

    // The drawing buffer reads nonzero for this block at 800634b0 when the write side's Swap() was held back
    // behind DrawHeld or this land's two-buffer stagger. A procedure's direct
    // Swap (the weather procedure writes the buffer field at 8007d27c) is its own statement; the port clears
    // the staggered word there and ticks four guest frames when the held flip's drain frame would begin.
    public int MainLoopExit(int drawBuffer, bool busy)
    {
        // Any buffer but 1, or a busy frame, decides nothing. After that the order is Ready, then
        // the battling exit, then the module exit, each firing only at exactly 0.
        if (drawBuffer != 1 || busy)
            return 0;
        if (Ready == 0)
            return 1;
        // BattlingEntries counts every call that returns 2, since BattlingExit stays 0 here until
        // Restart sets it back to -1.
        if (BattlingExit == 0)
        {
            // The return word set at 80063488, the field ticks 4-6 for the return (runtime memory 00066f64).
            BattlingEntries++;
            return 2;
        }
        return ModuleExit == 0 ? 3 : 0;
    }

    // Restart() puts 800640c0's only readiness write back: the ready flag reads 0 again until 80064834, and a
    // return clears the hold that a battle estimate had set (8006e96c at 8006e99c). 800640c0's fresh-run and
    // return branches both end at 8006488c.
    public void Restart()
    {
        // Exit, StartFrames and the transition words are left as they are.
        BattlingExit = -1;
        Ready = -1;
        Prepared = -1;
        Running = -1;
        ModuleExit = -1;
        BattleRequested = false;
    }
}
