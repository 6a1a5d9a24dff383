/*
 * Keeps four dialogue windows on the field and runs them one tick at a time. Allocate picks a free
 * slot, which is one with Age ushort.MaxValue, and gives it age 0. Open then fills that slot from
 * a request: it sets up the text and box geometry and a 16.16 offset, so the box can slide from an
 * open point onto its place. Each Frame counts transitions down and frees finished windows. It
 * then feeds, confirms, draws and moves the cursor for each live window: independent windows go
 * first, then the rest in age order. Finally it packs the ages again. Free returns a slot to the
 * pool.
 */
using System;

namespace Bramezo.Field;

/// <summary>Four field text windows and their open animation.</summary>
public sealed class FieldDialogueWindow
{
    public readonly FieldTextWindow Text = new();
    public ushort Flags;
    /// <summary>
    /// Closing is 0 while a window is open and -1 once Free has run. Transition counts the open
    /// animation down to 0, one step per Frame.
    /// </summary>
    public short Closing = -1, Transition;
    /// <summary>
    /// ushort.MaxValue marks a free slot. Age 0 is the newest window and higher ages are older.
    /// </summary>
    public ushort Age = ushort.MaxValue;
    /// <summary>
    /// State 0 makes the next Frame free the window. Prompt is 0 while the window waits at a stop
    /// with no choice pending.
    /// </summary>
    public short State = -1, Independent, Owner = 255, Actor = 255, Prompt = -1;
    public short ChoiceFirst, ChoiceCount, ChoiceCursor;
    /// <summary>
    /// Choice 0 means a choice is pending, which enables Cursor and AnyChoosing. Confirm and Free
    /// set it back to -1.
    /// </summary>
    public short Choice = -1;
    public TextCursor Message;
    public short BoxX, BoxY, BoxWidth, BoxHeight;
    /// <summary>
    /// The Offset fields are 16.16 fixed-point distances from the box's resting place. Draw adds
    /// the Step fields to them on every transition tick.
    /// </summary>
    public int OffsetX, OffsetY, StepX, StepY;
    public (int X, int Y, int Width, int Height) Drawn;
    public short PromptDelay;
    /// <summary>
    /// Set by Draw only for a settled newest window, and cleared at the start of each Frame.
    /// </summary>
    public (int X, int Y)? Marker;
    public byte Portrait = 128, PortraitShown;
    public int PortraitPicture;
    public (int, int) OpenPoint;
    public FieldDialogueRequest Request;
}

public readonly record struct FieldDialogueRequest(
    int X, int Y, int Message, int Window, int Width, int Height,
    int Owner, int Anchor, int Mode, int Facing, int Flags);

/// <summary>FF618 8008dc94, 8008f598, 80090af0, 80090744 and 80090c6c.</summary>
public sealed class FieldDialogueWindows
{
    public const int Count = 4;
    public readonly FieldDialogueWindow[] Windows = { new(), new(), new(), new() };
    public readonly FieldPortraits Portraits = new();
    public ushort OpenMask;
    public int AnimationTicks, AnimationFrame;
    public byte? SpeedOverride;

    public FieldDialogueWindow this[int index] => Windows[index];

    /// <summary>
    /// Uses request.Window directly, so the caller must pick the slot beforehand, for example with
    /// Allocate. numbers must hold at least four values.
    /// </summary>
    public FieldDialogueWindow Open(in FieldDialogueRequest request, FieldScriptEntity owner,
        uint anchorFlags4, Func<(int X, int Y)> anchorPoint, int transitionTicks,
        ReadOnlySpan<int> numbers, byte[] dialogueBlock, FieldWindowPackets packets)
    {
        var window = Windows[request.Window];
        window.Request = request;
        window.Text.SpeedOverride = SpeedOverride;
        int mode = request.Flags | request.Facing;
        bool showPortrait = owner.DialoguePortrait != 255 && (mode & 2) == 0;
        bool noTransition = (mode & 1024) != 0;
        window.PortraitShown = showPortrait ? (byte)1 : (byte)0;
        window.Portrait = showPortrait ? owner.DialoguePortrait : (byte)128;
        if (owner.DialoguePortrait != 255 && (mode & 2) == 0)
        {
            // In FieldPortraits.Request, bits 2 to 4 of Flags12C hold the portrait slot, so this
            // gives slot*2, plus 1 when the text is indented. For example, slot 2 with indented
            // text gives 5.
            window.PortraitPicture = (int)(owner.Flags12C >> 1 & 0xE) | ((mode & 0x402) == 0 ? 1 : 0);
        }

        window.Choice = -1;
        var strip = packets.TextStrips[request.Window];
        bool indented = owner.DialoguePortrait != 255 && (mode & 0x402) == 0;
        // With a portrait and neither 2 nor 1024 in mode, the text starts 68 pixels further right
        // to leave room for the picture.
        window.Text.Initialise(strip.Y, request.X + 8 + (indented ? 68 : 0), request.Y,
            request.Width, request.Height, strip.X, 15376, 15377, true);
        window.BoxX = (short)request.X;
        window.BoxY = (short)(request.Y - 8);
        window.BoxWidth = (short)(request.Width * 4 + 16);
        window.BoxHeight = (short)(request.Height * 14 + 16);
        if (noTransition) window.Flags |= 0x20;
        window.Text.Speed = (byte)(transitionTicks == 8 ? 1 : 2);
        for (int index = 0; index < 4; index++) window.Text.Numbers[index] = numbers[index];
        window.Text.Selector = (short)window.Text.Numbers[3];
        window.Message = new TextCursor(dialogueBlock, 0).Message(request.Message);
        window.Closing = 0;
        window.Text.Flags |= 2;
        window.Owner = (short)request.Owner;
        window.Actor = (short)request.Anchor;
        window.Transition = (short)transitionTicks;
        window.Independent = (request.Flags & 0x800) != 0 ? (short)1 : (short)0;
        // Setting State to 0 here means the window is freed on the next Frame.
        if ((anchorFlags4 & 0x200) != 0 && (request.Flags & 1) == 0) window.State = 0;
        // Mode 2 opens from x 160, 32 pixels below the box top. Mode 3 opens from the box centre.
        // Any other mode asks the caller for an anchor point.
        var point = request.Mode switch
        {
            2 => (160, window.BoxY + 32),
            3 => (request.X + 8 + request.Width * 2, window.BoxY + 8 + request.Height * 7),
            _ => anchorPoint(),
        };
        int pointX = point.Item1, pointY = point.Item2;
        window.OpenPoint = point;
        // This is the open point minus the box centre, in 16.16. For example, X 16 and Width 40
        // put the centre at 104, so point 160 gives 56<<16.
        window.OffsetX = (pointX - (request.Width * 2 + 8) - request.X) << 16;
        window.OffsetY = (pointY - (request.Height * 7 + 8) - window.BoxY) << 16;
        // Flag 0x100 moves the box in a single tick. Otherwise transitionTicks must be non-zero,
        // and the offset shrinks by one equal share per tick: 56<<16 over 8 ticks is 7<<16 per
        // tick.
        if ((request.Flags & 0x100) != 0)
        {
            window.Transition = 1;
            window.StepX = -window.OffsetX;
            window.StepY = -window.OffsetY;
        }
        else
        {
            window.StepX = -(window.OffsetX / (short)transitionTicks);
            window.StepY = -(window.OffsetY / (short)transitionTicks);
        }

        // Draw waits this many eligible ticks before it places the prompt marker.
        window.PromptDelay = 2;
        return window;
    }

    /// <summary>
    /// FieldPortraits.Request uses this so it won't reuse a slot whose portrait an open window
    /// still shows.
    /// </summary>
    public bool Showing(int portrait)
    {
        foreach (var window in Windows)
        {
            if (window.Closing == 0 && window.PortraitShown == 1 && window.Portrait == portrait) return true;
        }
        return false;
    }

    /// <summary>
    /// Does nothing for a window that is already closed. Resetting Age to ushort.MaxValue lets
    /// AnyFree and Allocate hand the slot out again.
    /// </summary>
    public void Free(int index)
    {
        var window = Windows[index];
        if (window.Closing != 0) return;
        window.Text.EndIfIdle();
        window.Text.Confirm();
        window.Text.Abort();
        window.Choice = -1;
        window.Closing = -1;
        window.State = -1;
        window.Age = ushort.MaxValue;
        // The 0xFF mask clears this window's bit and also bits 8 to 15.
        OpenMask &= (ushort)((1 << index) ^ 0xFF);
        window.Owner = 255;
        window.Independent = 0;
    }

    /// <summary>
    /// Passes no packets, so nothing is sent to a sink.
    /// </summary>
    public void Frame(int pressed, int repeated, IFieldTextSource source,
        Action<int, byte> setChoice, int transitionTicks)
    {
        Frame(pressed, repeated, source, setChoice, transitionTicks, null, null);
    }

    /// <summary>FF618 8008f598. The caller performs one deferred GPU upload after this returns.</summary>
    public void Frame(int pressed, int repeated, IFieldTextSource source,
        Action<int, byte> setChoice, int transitionTicks,
        FieldWindowPackets? packets, IFieldWindowSink? sink)
    {
        FieldWindowPackets.Animate(this);
        // PresentWindow needs packets whenever a sink is present, so the sink is dropped when
        // packets is null.
        if (packets is null) sink = null;
        void PresentWindow(int index, FieldDialogueWindow window)
        {
            sink?.Link(FieldWindowPackets.Separator());
            Draw(window, transitionTicks);
            if (sink is not null) packets!.Window(window, AnimationFrame, sink);
            Cursor(index, repeated);
        }
        foreach (var window in Windows) window.Marker = null;
        for (int index = 0; index < 4; index++)
        {
            var window = Windows[index];
            if (window.Closing != 0) continue;
            // A window is freed once its transition has finished and text flag 4 is clear.
            // Transition keeps counting down after that check.
            if (window.Transition == 0 && (window.Text.Flags & 4) == 0) Free(index);
            if (window.State == 0) Free(index);
            if (window.Transition != 0) window.Transition--;
        }

        // Holds the highest index with Independent set. The age pass below skips that window.
        int independent = 255;
        for (int index = 0; index < 4; index++)
        {
            if (Windows[index].Independent != 0) independent = index;
        }
        for (int index = 0; index < 4; index++)
        {
            var window = Windows[index];
            if (window.Closing != 0 || window.Independent == 0) continue;
            window.Prompt = -1;
            if (window.Transition == 0)
            {
                if (window.Text.Stopped != 0 && window.Choice != 0) window.Prompt = 0;
                // An independent window confirms on input bit 32 whatever its age, and it sets its
                // prompt before the text runs.
                if ((pressed & 32) != 0) Confirm(window, setChoice);
                if (window.Text.Queue.Count == 0) window.Text.Enqueue(window.Message);
                window.Text.Frame(source, sink, 0);
            }
            PresentWindow(index, window);
        }

        // Ages are renumbered 0, 1, 2… in the order windows are visited, newest first. For
        // example, {0,3,free,free} becomes {0,1,free,free}. A free window, or one aged Count or
        // more, ends up as ushort.MaxValue.
        var ages = new ushort[Count];
        Array.Fill(ages, ushort.MaxValue);
        ushort output = 0;
        for (int target = 0; target < Count; target++)
        {
            for (int index = 0; index < Count; index++)
            {
                var window = Windows[index];
                if (window.Age != target) continue;
                ages[index] = output++;
                if (window.Closing != 0 || index == independent) continue;
                window.Prompt = -1;
                if (window.Transition == 0)
                {
                    // In this pass only the newest window takes the confirm press.
                    if ((pressed & 32) != 0 && window.Age == 0) Confirm(window, setChoice);
                    if (window.Text.Queue.Count == 0) window.Text.Enqueue(window.Message);
                    window.Text.Frame(source, sink, 0);
                    if (window.Text.Stopped != 0 && window.Choice != 0) window.Prompt = 0;
                }
                PresentWindow(index, window);
            }
        }
        for (int index = 0; index < Count; index++) Windows[index].Age = ages[index];
        sink?.Link(FieldWindowPackets.End());
    }

    private static void Draw(FieldDialogueWindow window, int transitionTicks)
    {
        int x = window.BoxX, y = window.BoxY, width = window.BoxWidth, height = window.BoxHeight;
        if (window.Transition != 0)
        {
            // first is the number of ticks since opening. The box grows from its centre by
            // first/total of its size. For example, with width 176, 8 ticks and Transition 6, the
            // ratio is 11<<16 and the expansion 22, so x moves right by 66 and the width is 44.
            int total = (short)transitionTicks, first = total - window.Transition;
            int widthRatio = (width << 16) / (total * 2);
            int heightRatio = (height << 16) / (total * 2);
            int expandX = widthRatio * first;
            int expandY = heightRatio * first;
            x += width / 2 - (expandX >> 16);
            width = expandX << 1 >> 16;
            y += height / 2 - (expandY >> 16);
            height = expandY << 1 >> 16;
            // The animated box is never drawn smaller than 16 pixels, and it stays centred on the
            // same point.
            if (width < 16) { x -= (16 - width) / 2; width = 16; }
            if (height < 16) { y -= (16 - height) / 2; height = 16; }
            window.OffsetX += window.StepX;
            window.OffsetY += window.StepY;
            x += (short)(window.OffsetX >> 16);
            y += window.OffsetY >> 16;
        }
        window.Drawn = (x, y, width, height);
        // The marker belongs only to a settled newest window that is waiting at a prompt with no
        // choice pending and no flag 64. Any other state restarts the two-tick delay.
        if (window.Prompt != 0 || window.Age != 0 || window.Transition != 0 ||
            (window.Flags & 64) != 0 || window.Choice == 0)
        {
            window.PromptDelay = 2;
            return;
        }
        if (window.PromptDelay != 0)
        {
            window.PromptDelay--;
            return;
        }
        var text = window.Text;
        int line = text.Line - text.Top;
        // A negative line falls back to the last visible line.
        if (line < 0) line = text.Lines - 1;
        window.Marker = (text.X + text.Column * 4, text.Y + line * 14 + 4);
    }

    private static void Confirm(FieldDialogueWindow window, Action<int, byte> setChoice)
    {
        window.Choice = -1;
        // The owner receives the absolute choice index, which is the cursor plus ChoiceFirst.
        setChoice(window.Owner, (byte)(window.ChoiceCursor + window.ChoiceFirst));
        window.Text.Confirm();
    }

    private void Cursor(int index, int repeated)
    {
        var window = Windows[index];
        if (window.Choice != 0 || window.Transition != 0) return;
        // Only the newest window keeps its highlight. Older windows get 255.
        if (window.Age != 0) { window.Text.SetHighlight(255); return; }
        // Input bit 0x4000 moves down and wraps to 0. Bit 0x1000 moves up and wraps to the last
        // item. For example, with 3 items, cursor 2 moving down becomes 0.
        if ((repeated & 0x4000) != 0)
        {
            short next = (short)(window.ChoiceCursor + 1);
            window.ChoiceCursor = next;
            if (next > window.ChoiceCount - 1) window.ChoiceCursor = 0;
        }
        if ((repeated & 0x1000) != 0)
        {
            short next = (short)(window.ChoiceCursor - 1);
            window.ChoiceCursor = next;
            if (next < 0) window.ChoiceCursor = (short)(window.ChoiceCount - 1);
        }
        window.Text.SetHighlight(window.ChoiceCursor + window.ChoiceFirst);
    }

    public bool AnyOpen()
    {
        foreach (var window in Windows) if (window.Closing == 0) return true;
        return false;
    }

    public bool AnyChoosing()
    {
        foreach (var window in Windows) if (window.Choice == 0) return true;
        return false;
    }

    public int Find(int actor)
    {
        for (int index = 0; index < Count; index++)
        {
            if (Windows[index].Owner == actor && Windows[index].Closing == 0) return index;
        }
        return -1;
    }

    public bool AnyFree()
    {
        foreach (var window in Windows) if (window.Age == ushort.MaxValue) return true;
        return false;
    }

    /// <summary>
    /// Returns the slot with the highest age, taking the later index on a tie. It returns
    /// ushort.MaxValue if every slot is free.
    /// </summary>
    public int Oldest()
    {
        int oldest = 0, result = ushort.MaxValue;
        for (int index = 0; index < Count; index++)
        {
            int age = Windows[index].Age;
            if (age != ushort.MaxValue && age >= oldest) { oldest = age; result = index; }
        }
        return result;
    }

    public int Allocate()
    {
        // Every used slot ages by one even if no slot is free, in which case the method returns
        // ushort.MaxValue.
        foreach (var window in Windows) if (window.Age != ushort.MaxValue) window.Age++;
        for (int index = 0; index < Count; index++)
        {
            if (Windows[index].Age != ushort.MaxValue) continue;
            Windows[index].Age = 0;
            return index;
        }
        return ushort.MaxValue;
    }
}
