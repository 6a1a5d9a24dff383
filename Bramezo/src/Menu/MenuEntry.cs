namespace Bramezo.Menu;

/// <summary>
/// A panel's place along the panel's own path, in the space it slides in. A near
/// panel stands still, the path sliding it aside; a far one is carried out.
/// </summary>
// MENUMAIN.PRG:13464
public static class MenuEntry
{
    public const int PageBuild = 3;

    /// <summary>Frames to slide every occupied panel out (the near one being the slowest).</summary>
    // MENUMAIN.PRG:11933
    public static int SlideOutFrames(MainMenuView view)
    {
        // An empty party never finishes, so the loop runs out and throws.
        for (int f = 1; f < 1000; f++)
        {
            for (int i = 0; i < 3; i++)
            {
                if (view.Party[i] is { } && MenuMainScreen.Slide(Out(i), 8, f).Done) return f;
            }
        }
        throw new InvalidOperationException("The party panels never finish sliding out.");
    }

    /// <summary>A panel's start and end in its slide out, end first.</summary>
    // MENUMAIN.PRG:11907
    public static (int X, int Y, int FromX, int FromY) Out(int slot)
    {
        var (fromA, toA, fromB, toB) = MenuMainScreen.SlideOf(slot);
        // The slide-in pairs are swapped so that the same path plays backward.
        return (fromB, toB, fromA, toA);
    }

    /// <summary>
    /// The party panels, at the end of folding out or open.
    /// </summary>
    public static void Panels(MenuProgram program, Top top, Action<MenuPacket> add)
    {
        int frames = MenuMainScreen.SlideFrames(top.Main);
        for (int i = 0; i < 3; i++)
        {
            if (top.Main.Party[i] is not { } member) continue;

            // An opened panel that has had its full slide in snaps to its slot origin rather than
            // the path's last point.
            (int X, int Y) origin = top.Leaving ? MenuMainScreen.Slide(Out(i), 8, top.Calls).Origin
                : top.Calls >= frames ? MenuMainScreen.SlotOrigin(i)
                : MenuMainScreen.Slide(MenuMainScreen.SlideOf(i), 8, top.Calls).Origin;
            MenuMainScreen.PartySlotAt(program, i, member, origin, add);
        }
    }

    /// <summary>The gold box, once the screen has been put in it.</summary>
    public static void Money(MenuProgram program, Top? top, Action<MenuPacket> add)
    {
        if (top is { } t && t.Gold) MenuMainScreen.Money(program, t.Main.Gold, add);
    }

    /// <summary>
    /// The screen's matrix at a frame, zoomed in once, on its way to rest.
    /// </summary>
    // MENUMAIN.PRG:9254, 9301, 8833
    public static MenuScreenMatrix Matrix(int frame, int zoomFrom, MenuScreenMatrix? start = null)
    {
        return Matrix(start ?? new(), frame, zoomFrom, true);
    }

    /// <summary>The page screen's matrix once a close of <paramref name="frames"/> frames has run.</summary>
    // MENUMAIN.PRG:2788, 2794
    public static MenuScreenMatrix AfterClose(int frames)
    {
        // The close's frames are indexed from 0, so n frames end on Closing(n - 1). With no frames
        // the matrix stays at Near.
        return frames > 0 ? Closing(frames - 1) : MenuScreenMatrix.Near();
    }

    /// <summary>The screen's matrix at a frame, zoomed in at the frame it asked on.</summary>
    // MENUMAIN.PRG:9254, 9301, 8987, 9080
    public static MenuScreenMatrix Matrix(MenuScreenMatrix start, int frame, int zoomFrom, bool zoomIn)
    {
        var matrix = start.Clone();
        // The loop includes the frame itself, so frame 0 is already stepped once. The zoom applies
        // before that frame's step, and a zoomFrom later than the frame never applies.
        for (int f = 0; f <= frame; f++)
        {
            if (f == zoomFrom)
            {
                if (zoomIn) matrix.ZoomIn(); else matrix.ZoomOut();
            }

            matrix.Step();
        }

        return matrix;
    }

    /// <summary>How many frames the screen closes over, the finish on the last.</summary>
    // MENUMAIN.PRG:2941, 3424, 13469
    public static int CloseFrames(MainMenuView main)
    {
        // The extra frame is the finish, where the gold box comes back.
        return MenuMainScreen.SlideFrames(main) + 1;
    }

    /// <summary>
    /// The screen closing at a frame, the finish being its last.
    ///
    /// The frame it finishes on draws the same packet as the one after it would,
    /// so drawing it first is what keeps the clock there too. <c>MENUMAIN.PRG:3424, 13469</c>
    /// </summary>
    public static Top? Closing(MainMenuView main, int frame)
    {
        int frames = MenuMainScreen.SlideFrames(main);
        // Frames run 0 through the slide's length, one more than the slide, matching CloseFrames.
        // Only the last frame shows the gold box, and after it null marks the close as done.
        return frame > frames ? null : new(main, frame, false, frame == frames);
    }

    /// <summary>
    /// The page screen's matrix at a frame of the close, zoomed out from its first frame.
    /// <c>MENUCURS.PRG:5720</c>
    /// </summary>
    public static MenuScreenMatrix Closing(int frame)
    {
        return Matrix(MenuScreenMatrix.Near(), frame, 0, false);
    }

    /// <summary>
    /// The screen's first ticks and the one they flow into, with no open over them.
    ///
    /// The two write to different screens and never the same one, so one list plays
    /// them together, like the two screens stepping in one tick where nothing ran
    /// between them.
    /// </summary>
    // MENUMAIN.PRG:11238..11240
    public static bool PageOpening(MenuProgram program, MainMenuView main, PagePieces pieces,
        int frame, MenuOrderTable table, MenuScreenMatrix? start = null)
    {
        int slideOutFrames = SlideOutFrames(main);
        // The options start unfolding once the zoom (frame 3) has run for as many frames as the
        // slide out. For example, a slide out of 10 frames puts the unfold at frame 13, and the
        // opening ends after frame 13 plus the option frames.
        int unfoldFrame = 3 + slideOutFrames;
        // Past the last unfold frame the page is handed its settled state, and true tells the
        // caller the opening is over.
        if (frame > unfoldFrame + MenuArcs.OptionFrames(pieces.Options))
        {
            pieces.Settled(table);
            return true;
        }

        PageFrame(
            program,
            pieces,
            Matrix(frame, 3, start),
            frame,
            frame >= unfoldFrame ? null : new(main, Math.Max(0, frame - 3), true, true),
            add => MenuArcs.OptionsUnfold(program, (uint)(0x801EA1EC + 32 * pieces.MainCursor),
                frame - unfoldFrame, add),
            table);
        return false;
    }

    /// <summary>
    /// The three screens closing in one tick, the page screen flowing in as their
    /// frames run out.
    /// </summary>
    /// <remarks>
    /// Only this engine's close, which shares the open's unpacking and its order
    /// queue; the faithful one waits between the two. <c>MENUCURS.PRG:5720</c>
    /// </remarks>
    public static bool PageClosing(MenuProgram program, MainMenuView main, PagePieces pieces,
        int frame, MenuOrderTable table, Action<MenuOrderTable> top)
    {
        if (Closing(main, frame) is not { } top_) { top(table); return true; }

        // int.MaxValue keeps page, stats and names built throughout the close.
        PageFrame(program, pieces, Closing(frame), int.MaxValue, top_, pieces.Shown, table,
            closing: true);
        return false;
    }

    /// <summary>One frame of them: the page screen parting its rows out of its offset,
    /// the strips built whole from <paramref name="built" /> on, the panels and purse,
    /// the marker column and its arrows, the dimming, and the options.</summary>
    // MENUMAIN.PRG:13305..13311, 1426..1430
    static void PageFrame(MenuProgram program, PagePieces pieces, MenuScreenMatrix matrix,
        int built, Top? top, Action<Action<MenuPacket>> options, MenuOrderTable table,
        bool closing = false)
    {
        var through = matrix.Through(table.AddElement);
        // Strips appear from StripsFrom on. While closing they are drawn only if StripsClosing is
        // set.
        if (built >= pieces.StripsFrom && (!closing || pieces.StripsClosing))
        {
            pieces.Strips(through);
        }

        table.AddElement(MenuPacket.DrawMode(5, false, false, 0));
        if (top is { } t) Panels(program, t, table.AddElement);
        // Page, stats and names build up one per frame, on frames 1, 2 and 3.
        if (built >= 1) pieces.Page(through);
        if (built >= 2) pieces.Stats(through);
        if (built >= 3) pieces.Names(through);
        Money(program, top, table.AddElement);
        MenuMainScreen.PlayTime(program, pieces.PlayTicks, table.AddElement);
        pieces.Markers(through);
        // Without the gold box, only the second window is linked.
        MenuWindows.Link(program, table, top is { Gold: true }
            ? MenuMainScreen.Windows : [MenuMainScreen.Windows[1]]);
        MenuArcs.Dimmed(program, pieces.MainCursor, table.AddElement);
        options(table.AddElement);
        MenuMainScreen.Backdrop(table);
    }

    /// <summary>
    /// A reading of the main screen at a frame, still falling back, or closing.
    /// </summary>
    // MENUMAIN.PRG:2788, 3424
    public readonly record struct Top(MainMenuView Main, int Calls, bool Leaving, bool Gold);

    /// <summary>The pieces of a page screen: strips, page, stats, names, markers, play time, dimming, and options.</summary>
    // MENUCURS.PRD, MENUMAIN.PRG:13305..13311, 1426..1430, 9254, 9301, 8833.
    public sealed record PagePieces(
        Action<Action<MenuPacket>> Strips, int StripsFrom, Action<Action<MenuPacket>> Page,
        Action<Action<MenuPacket>> Stats, Action<Action<MenuPacket>> Names,
        Action<Action<MenuPacket>> Markers, uint PlayTicks, int MainCursor, int Options,
        Action<Action<MenuPacket>> Shown, Action<MenuOrderTable> Settled, bool StripsClosing = true);
}
