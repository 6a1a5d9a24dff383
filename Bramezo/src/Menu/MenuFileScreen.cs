/*
 * Builds the draw packets for a file screen of two groups of 16 blocks into a MenuOrderTable.
 * Draw, Entering and Closing each describe a frame as a Pieces record and pass it to Frame, which
 * emits message text, cursors, highlight, icons, block outlines, labels, write progress, top
 * panels, windows, the options arc and the backdrop, in that order. When the view carries a save
 * choice, Frame takes the message, cursors and highlight from it; otherwise the pieces decide.
 * Entering and Closing turn a frame number into transition stages and return true once the
 * transition is over. Every block position comes from BlockOrigin, and block-level drawing goes
 * through a callback that a screen matrix can wrap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Bramezo.Disc;

namespace Bramezo.Menu;

public static class MenuFileScreen
{
    /// <summary>
    /// Passed to MenuArcs.Options, and offset by 7 plus the option cursor to choose the main cursor
    /// that Frame draws.
    /// </summary>
    public const int OptionsVariant = 0;
    /// <summary>
    /// Blocks covers both cards of BlocksPerCard each, and BlocksPerCard is also the 16-pixel side
    /// of every block quad; ScanMessage is the message shown when there is no save but Pieces.Text
    /// is set.
    /// </summary>
    public const int Blocks = 32, BlocksPerCard = 16, ScanMessage = 32;

    /// <summary>
    /// Frame counts this window's opening steps to decide when message text may appear and how far
    /// the window has grown.
    /// </summary>
    public static readonly MenuWindow MessageWindow
        = new(2, 122, 150, 188, 64, true, 4, false);

    /// <summary>
    /// Cards gates outlines and labels per card, WindowCalls is the opening step used when there is
    /// no save, and Text asks for ScanMessage.
    /// </summary>
    private sealed record Pieces(
        bool[] Cards,
        bool Labels,
        bool Cursor,
        Action<Action<MenuPacket>> Options,
        MenuScreenMatrix? Matrix = null,
        MenuEntry.Top? Top = null,
        bool PlayTime = false,
        uint PlayTicks = 0,
        int WindowCalls = 0,
        bool Text = false);

    /// <summary>
    /// Steady screen: labels and main cursor on, options drawn with the current option cursor.
    /// </summary>
    public static void Draw(
        MenuProgram program,
        MenuFileView view,
        MenuOrderTable table,
        BramezoFont? font = null)
        => Frame(program, view, table, font, new Pieces(
            view.Cards,
            true,
            true,
            add => MenuArcs.Options(
                program,
                OptionsVariant,
                view.MainCursor,
                view.OptionCursor,
                view.Options,
                add)));

    private static void Frame(
        MenuProgram program,
        MenuFileView view,
        MenuOrderTable table,
        BramezoFont? font,
        Pieces pieces)
    {
        var state = view.Save;
        // One more than MessageShown while a message is set, so MessageShown 0 counts as one step
        // and no message gives 0.
        var shown = state is not null && state.Message >= 0 ? state.MessageShown + 1 : 0;
        var opening = MenuWindows.OpeningCalls(MessageWindow);
        // With a save, the code requires the message window to open in exactly 6 steps.
        if (state is not null && opening + 2 != 8)
        {
            throw new InvalidOperationException("801d2f4c's frames disagree with its window's opening.");
        }

        var message = state is not null ? state.Message : pieces.Text ? ScanMessage : -1;
        // With a save, calls tracks growth only while shown is below opening; after that it is 0
        // and the full window is used because message is set.
        var calls = state is not null
            ? shown < opening ? shown : 0
            : pieces.WindowCalls;
        // Text waits until the window has fully opened: with 6 opening steps, shown must reach 7.
        // A null font throws here only.
        if (message >= 0 && (state is null || shown > opening))
        {
            MessageLines(program, font ?? throw new ArgumentNullException(nameof(font)), message, table.AddElement);
        }

        // The stage comparisons rely on FileSaveStage ordering; cursors stay up through Question
        // and during Writing until anything has been written.
        var cursors = state is not null
            && (state.Stage <= FileSaveStage.Question
                || (state.Stage == FileSaveStage.Writing && state.WritingShown == 0));
        if (cursors)
        {
            table.AddElement(BlockCursor(program, FileSaveChoice.Block(state!.Position)));
            if (state.Stage == FileSaveStage.Question && state.MessageOpen)
            {
                // Indices 2 and 3 select the yes and no positions from the cursor tables.
                table.AddElement(SmallCursor(program, state.Yes ? 2 : 3));
            }
        }

        // A draw-mode packet takes the place of the main cursor whenever a save is active or the
        // pieces turn the cursor off.
        if (state is not null || !pieces.Cursor)
        {
            table.AddElement(MenuPacket.DrawMode(5, false, false));
        }
        else
        {
            MenuMainScreen.Cursor(program, OptionsVariant + 7 + view.OptionCursor, table.AddElement);
        }

        // Highlight, icons, outlines, labels and progress go through the matrix when one is given,
        // so they move with it; panels, windows and options go straight to the table.
        var emit = pieces.Matrix?.Through(table.AddElement) ?? (Action<MenuPacket>)table.AddElement;
        if (state is not null)
        {
            Highlight(program, state, view.Highlight, emit);
        }

        for (var card = 0; card < 2; card++)
        {
            Icons(view, card, emit, program);
        }

        BlockOutlines(program, pieces.Cards, emit, state);
        if (pieces.Labels)
        {
            // The chosen card is the cursor block divided by 16, so block 20 gives card 1; -1
            // chooses none.
            CardLabels(program, pieces.Cards, emit, cursors ? FileSaveChoice.Block(state!.Position) / BlocksPerCard : -1);
        }

        var writing = state is not null && state.Stage is FileSaveStage.Writing or FileSaveStage.Finished;
        // A negative WritingFill hides the progress bar.
        if (writing && state!.WritingFill >= 0)
        {
            Progress(program, state.Stage == FileSaveStage.Finished, emit, state.WritingFill, Accessing(view.Ticks));
        }

        if (pieces.Top is { } top)
        {
            MenuEntry.Panels(program, top, table.AddElement);
        }

        MenuEntry.Money(program, pieces.Top, table.AddElement);
        if (pieces.PlayTime)
        {
            MenuMainScreen.PlayTime(program, pieces.PlayTicks, table.AddElement);
        }

        // Windows are linked in order: gold panel, play time, then message window.
        var opened = new List<MenuWindow>();
        if (pieces.Top is { Gold: true })
        {
            opened.Add(MenuMainScreen.Windows[0]);
        }

        if (pieces.PlayTime)
        {
            opened.Add(MenuMainScreen.Windows[1]);
        }

        if (message >= 0 || calls > 0)
        {
            // Partly grown while 0 < calls < opening; otherwise the finished window.
            opened.Add(calls > 0 && calls < opening ? MenuWindows.Grown(MessageWindow, calls) : MessageWindow);
        }

        MenuWindows.Link(program, table, opened, pieces.Matrix);
        MenuArcs.Dimmed(program, view.MainCursor, table.AddElement);
        pieces.Options(table.AddElement);
        MenuMainScreen.Backdrop(table);
    }

    /// <summary>
    /// Frame 0 draws only the top menu; later frames follow a schedule. With slide 3, 4 option
    /// frames and 6 opening steps: gold 4, expand 9, open 15, finish 20, link 22, total 23. Frames
    /// above 23 draw the steady screen and return true.
    /// </summary>
    public static bool Entering(
        MenuProgram program,
        MainMenuView main,
        MenuFileView view,
        int frame,
        MenuOrderTable table,
        BramezoFont font,
        MenuScreenMatrix? start = null)
    {
        const int Windows = 1;
        var slide = MenuEntry.SlideOutFrames(main);
        var gold = 1 + slide;
        var expand = gold + MenuArcs.OptionFrames(view.Options) + 1;
        var open = expand + MenuWindows.OpeningCalls(MessageWindow);
        var finish = open + 2 + 3;
        var link = finish + 2;
        var total = link + 1;
        if (frame > total)
        {
            Draw(program, view, table, font);
            return true;
        }

        // The unfold row address moves by 32 per main cursor position.
        var row = (uint)(2149491180 + (view.MainCursor * 32));
        var faces = new[] { true, true };
        // Before expand the arc unfolds with progress frame - gold; afterwards it is drawn whole
        // with no option cursor.
        Action<Action<MenuPacket>> options = frame < expand
            ? add => MenuArcs.OptionsUnfold(program, row, frame - gold, add)
            : add => MenuArcs.Options(program, OptionsVariant, view.MainCursor, -1, view.Options, add);
        var moving = MenuEntry.Matrix(frame, Windows, start);
        // Both cards show until finish, labels appear only at frame total, top panels only before
        // gold, play time before expand, window steps run 1 upward from expand, and text runs from
        // open until link.
        var pieces = new Pieces(
            frame < finish ? faces : view.Cards,
            frame >= total,
            false,
            options,
            frame >= Windows ? moving : null,
            frame < gold ? new MenuEntry.Top(main, Math.Max(0, frame - Windows), frame >= 1, true) : null,
            frame < expand,
            main.PlayTicks,
            frame >= expand && frame < link ? frame - expand + 1 : 0,
            frame >= open && frame < link);
        if (frame == 0)
        {
            TopFrame(program, main, table);
            return false;
        }

        // Dropping the save makes Frame follow the pieces instead of any save choice.
        Frame(program, view with { Save = null }, table, font, pieces);
        return false;
    }

    /// <summary>
    /// Frame 0 redraws the screen without labels or cursor; each later frame folds back through
    /// MenuEntry.Closing(main, frame - 1) until it yields nothing, then the top callback draws and
    /// true is returned.
    /// </summary>
    public static bool Closing(
        MenuProgram program,
        MainMenuView main,
        MenuFileView view,
        int frame,
        MenuOrderTable table,
        BramezoFont font,
        Action<MenuOrderTable> top)
    {
        Action<Action<MenuPacket>> options = add =>
            MenuArcs.Options(program, OptionsVariant, view.MainCursor, view.OptionCursor, view.Options, add);
        if (frame == 0)
        {
            Frame(program,
                view with { Save = null },
                table,
                font,
                new Pieces(view.Cards, false, false, options, WindowCalls: 0));
            return false;
        }

        var entry = MenuEntry.Closing(main, frame - 1);
        if (entry is not { } fold)
        {
            top(table);
            return true;
        }

        Frame(program,
            view with { Save = null },
            table,
            font,
            new Pieces(
                view.Cards,
                Labels: false,
                Cursor: false,
                options,
                MenuEntry.Closing(frame - 1),
                fold,
                fold.Gold,
                main.PlayTicks));
        return false;
    }

    /// <summary>
    /// Draws the top menu on its own, as Entering shows on frame 0.
    /// </summary>
    private static void TopFrame(MenuProgram program, MainMenuView main, MenuOrderTable table)
    {
        table.AddElement(MenuPacket.DrawMode(5, false, false));
        MenuEntry.Panels(program, new MenuEntry.Top(main, 0, true, true), table.AddElement);
        MenuMainScreen.Money(program, main.Gold, table.AddElement);
        MenuMainScreen.PlayTime(program, main.PlayTicks, table.AddElement);
        MenuWindows.Link(program, table, MenuMainScreen.Windows);
        MenuArcs.Dimmed(program, main.Cursor, table.AddElement);
        MenuMainScreen.Backdrop(table);
    }

    public static void MessageLines(
        MenuProgram program,
        BramezoFont font,
        int message,
        Action<MenuPacket> add,
        int left = 132,
        int top = 160)
    {
        for (var line = 0; line < 3; line++)
        {
            var width = MessageWidth(program, font, message + line);
            var v = 78 + ((line / 2) * 13);
            var vertices = new (int X, int Y)[] { (left, top + (16 * line)), (left + width, top + (16 * line)), (left, top + (16 * line) + 13), (left + width, top + (16 * line) + 13) };
            var uvs = new (int X, int Y)[] { (0, v), (width, v), (0, v + 13), (width, v + 13) };
            add(MenuPacket.TexturedQuad(
                vertices,
                uvs,
                MenuPacket.Clut((line & 1) * BlocksPerCard, 465),
                MenuPacket.Page(0, 0, 320),
                8421504));
        }
    }

    /// <summary>
    /// Unpacks bundle entry 3, looks up the text and measures it with the font; a missing entry
    /// throws.
    /// </summary>
    public static int MessageWidth(MenuProgram program, BramezoFont font, int text)
    {
        var source = program.Bundle[3];
        var bytes = BattleInterfaceSource.Entry(BramezoDisc.Unpack(source), text, 254)
            ?? throw new System.IO.InvalidDataException($"Menu text {text:x} is missing.");
        LabelRaster.Cells(font, bytes, null, out var width);
        return width;
    }

    /// Glyph 264, placed from the cursor's x and y tables.
    public static MenuPacket SmallCursor(MenuProgram program, int index, uint xTable = 2149489240, uint yTable = 2149489256)
    {
        // Keeps the last packet the glyph emits; emitting none throws.
        MenuPacket? packet = null;
        program.Glyphs.Emit(
            p => packet = p,
            264,
            program.Word(xTable + (uint)(index * 4)),
            program.Word(yTable + (uint)(index * 4)),
            2048);
        return packet ?? throw new System.IO.InvalidDataException("The cursor glyph has no quad.");
    }

    /// <summary>
    /// Reuses the cursor packet's words on a copy and rewrites the four vertex words at indices 1,
    /// 3, 5 and 7, giving a 16-wide, 16-tall quad from 8 right and 6 above the block origin.
    /// </summary>
    public static MenuPacket BlockCursor(MenuProgram program, int block)
    {
        var words = (uint[])SmallCursor(program, 0).Words.Clone();
        var (card, v) = BlockOrigin(program, block);
        var corners = new (int X, int Y)[]
        {
            (card + 8, v - 6),
            (card + 8 + BlocksPerCard, v - 6),
            (card + 8, v + 10),
            (card + 8 + BlocksPerCard, v + 10),
        };
        for (var vertex = 0; vertex < 4; vertex++)
        {
            words[1 + (vertex * 2)] = PsxMath.PackPoint(corners[vertex].X, corners[vertex].Y);
        }

        return new MenuPacket(words);
    }

    /// <summary>
    /// A block is chosen when it holds the chosen file; file value 255 matches only the block under
    /// the cursor.
    /// </summary>
    private static bool Chosen(FileSaveChoice save, int block)
    {
        var at = FileSaveChoice.Block(save.Position);
        var file = save.ChosenFile;
        return save.FileAt(block) == file && (file != 255 || block == at);
    }

    /// <summary>
    /// Each chosen block gets a grey flat quad, level 64 giving 0x404040, followed by draw mode 69.
    /// </summary>
    public static void Highlight(MenuProgram program, FileSaveChoice save, int level, Action<MenuPacket> add)
    {
        for (var block = 0; block < Blocks; block++)
        {
            if (!Chosen(save, block))
            {
                continue;
            }

            var (card, v) = BlockOrigin(program, block);
            add(MenuPacket.FlatQuad(
                new (int X, int Y)[] { (card, v), (card + BlocksPerCard, v), (card, v + BlocksPerCard), (card + BlocksPerCard, v + BlocksPerCard) },
                level * 0x010101,
                true));
            add(MenuPacket.DrawMode(69, false, false));
        }
    }

    /// <summary>
    /// True on ticks 4 and 5 of each six; negative ticks give a negative remainder and so false.
    /// </summary>
    public static bool Accessing(int ticks)
        => ticks % 6 >= 4;

    /// <summary>
    /// Glyph 352 is always drawn and 353 only while accessing or written; the bar starts at x 32,
    /// is 7 tall, and is forced to full width 256 with colour 0xa000 once written.
    /// </summary>
    public static void Progress(MenuProgram program, bool written, Action<MenuPacket> add, int fill = 256, bool accessing = true)
    {
        if (accessing || written)
        {
            program.Glyphs.Emit(add, 353, 160, 100);
        }

        program.Glyphs.Emit(add, 352, 160, 100);
        if (written)
        {
            fill = 256;
        }

        add(MenuPacket.FlatQuad(
            new (int X, int Y)[] { (32, 97), (32 + fill, 97), (32, 104), (32 + fill, 104) },
            written ? 0xa000 : 0xa0a0));
    }

    /// <summary>
    /// Each present card gets glyph 354 or 355, and a second glyph, 290 when it is the chosen card
    /// and 277 otherwise, with x stepping 144 per card.
    /// </summary>
    public static void CardLabels(MenuProgram program, ReadOnlySpan<bool> cards, Action<MenuPacket> add, int chosenCard = -1)
    {
        for (var card = 0; card < 2; card++)
        {
            if (!cards[card])
            {
                continue;
            }

            program.Glyphs.Emit(add, 354 + card, 27 + (144 * card), 54);
            program.Glyphs.Emit(add, card == chosenCard ? 290 : 277, 30 + (144 * card), 54);
        }
    }

    /// <summary>
    /// The step cycles through 1, 2 or 3 frames for types 11h, 12h and 13h; card 1, type 13h, step
    /// 5 gives 128 + 16 + 64 = 208.
    /// </summary>
    public static int IconV(int card, int type, int step)
        => type switch
        {
            0x11 => 128 + card * BlocksPerCard + ((step % 1) * 32),
            0x12 => 128 + card * BlocksPerCard + ((step % 2) * 32),
            0x13 => 128 + card * BlocksPerCard + ((step % 3) * 32),
            _ => throw new System.IO.InvalidDataException($"Card icon type {type:x2} is none of 11h..13h."),
        };

    /// <summary>
    /// File entry 2 is the icon type and entry 3 the number of blocks it covers; all of a file's
    /// blocks share one icon and the block counter runs on from card * 16. Card 1, file 2 gives
    /// column 288 &amp; 255 = 32. A null program throws only once a block is drawn.
    /// </summary>
    public static void Icons(MenuFileView view, int card, Action<MenuPacket> add, MenuProgram? program = null)
    {
        var block = card * BlocksPerCard;
        var files = view.Files[card];
        for (var file = 0; file < files.Length; file++)
        {
            var column = ((card * BlocksPerCard) + file) * BlocksPerCard & 255;
            var v = IconV(card, files[file][2], view.IconStep);
            for (var icon = 0; icon < files[file][3]; icon++)
            {
                var (ox, oy) = BlockOrigin(program ?? throw new ArgumentNullException(nameof(program)), block);
                add(MenuPacket.TexturedQuad(
                    new (int X, int Y)[] { (ox, oy), (ox + BlocksPerCard, oy), (ox, oy + BlocksPerCard), (ox + BlocksPerCard, oy + BlocksPerCard) },
                    new (int X, int Y)[] { (column, v), (column + BlocksPerCard, v), (column, v + BlocksPerCard), (column + BlocksPerCard, v + BlocksPerCard) },
                    MenuPacket.Clut((((card * BlocksPerCard) + file) * BlocksPerCard), 449 + card),
                    MenuPacket.Page(0, 0, 320),
                    8421504));
                block++;
            }
        }
    }

    /// <summary>
    /// Reads halfwords from two tables with a 4-byte stride per block, one for x and one for y.
    /// </summary>
    public static (int X, int Y) BlockOrigin(MenuProgram program, int block)
        => (program.Half(2149488788u + (uint)(block * 4)), program.Half(2149488916u + (uint)(block * 4)));

    /// <summary>
    /// Skips blocks of absent cards and the last block of each card; every other block gets two
    /// polylines meeting at opposite corners, using level 255 when chosen and 65280 otherwise.
    /// </summary>
    public static void BlockOutlines(MenuProgram program, ReadOnlySpan<bool> cards, Action<MenuPacket> add, FileSaveChoice? save = null)
    {
        for (var block = 0; block < 32; block++)
        {
            if (!cards[block / BlocksPerCard] || block % BlocksPerCard == 15)
            {
                continue;
            }

            var (card, v) = BlockOrigin(program!, block);
            var emphasized = save is not null && Chosen(save, block);
            var level = emphasized ? 255 : 65280;
            add(MenuPacket.PolyLine(new (int X, int Y)[]
            {
                (card, v),
                (card + BlocksPerCard, v),
                (card + BlocksPerCard, v + BlocksPerCard),
            }, level));
            add(MenuPacket.PolyLine(new (int X, int Y)[]
            {
                (card, v),
                (card, v + BlocksPerCard),
                (card + BlocksPerCard, v + BlocksPerCard),
            }, level));
        }
    }
}
