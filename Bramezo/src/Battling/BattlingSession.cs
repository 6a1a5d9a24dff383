/*
 * Runs one Battling session frame by frame. Start builds the menu and a match from a request, then
 * each Step derives the pad edges and hands the frame to StepProgram, which routes it by
 * Match.Program to the menu loop, pause, fight, tutorial, replay, victory, between-rounds or
 * result code. Loading frames counted by BeginLoading come before a queued first round starts, and
 * a fade then lowers in steps of 4. Menu and match trade settings through ToMenu and MenuEvents.
 * Every drawn frame ends in Present, which draws, notifies the host, drains the sound events and
 * clears them.
 */
using System;
using System.Linq;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo.Battling;

/// <summary>
/// The Battling minigame as one process: the menu, the practice and versus
/// programs and the result. The host pumps <see cref="Step"/> at 60 Hz.
/// </summary>
public sealed class BattlingSession
{
    public readonly BattlingProgram Program;
    public readonly BattlingContent Content;
    public readonly BattlingTerrain Terrain;
    public readonly BattlingEffectPools Effects = new();
    public readonly IFieldTextSource? Text;
    /// <summary>
    /// Begin replaces this on every start and every menu launch; it is null until Start runs, so
    /// Step must not be called before Start.
    /// </summary>
    public BattlingMatch Match { get; private set; } = null!;
    public readonly BattlingOverlay Overlay;
    public readonly IBattlingSoundOutput? SoundOutput;
    public BattlingRequest Request { get; private set; }
    public bool Finished { get; private set; }
    /// <summary>
    /// Counts the Step calls that get past the Finished check; VerticalBlanks turns it into the
    /// timing value passed to sounds and the menu.
    /// </summary>
    public int Frames { get; private set; }

    /// <summary>
    /// Maps the rule byte and the opponent gear to an index into the arena colour table that
    /// FightDraw and PauseDraw read through _palette.
    /// </summary>
    private readonly Func<int, int, int> _arenaPalette;

    /// <summary>
    /// Start clears this for every launch except the menu launch, so a match ending at program 3
    /// calls Finish instead of reopening the menu.
    /// </summary>
    private byte _launch;
    /// <summary>
    /// Only the first Begin uses this; later matches take their seed from the current match's
    /// random state.
    /// </summary>
    private uint _seed;

    /// <summary>
    /// While true, the menu owns each frame, ProgramState events are ignored, and MenuEvents does
    /// not write the menu's settings back to the match.
    /// </summary>
    public bool MenuLoop { get; private set; }

    /// <summary>
    /// The menu's option word: the value persists into the next battle.
    /// A host sets it before the launch.
    /// </summary>
    public static uint OptionWord;

    /// <summary>
    /// The Progress word the first step's menu opens from.
    /// </summary>
    public ushort Progress;

    /// <summary>
    /// Receives the palette index (0 on a menu launch) whenever loading begins or an arena round is
    /// set up.
    /// </summary>
    public Action<int>? GearsChanged;

    /// <summary>
    /// A frame reaching the host's panel: <c>cut</c> is the abrupt swap.
    /// </summary>
    public Action<bool>? Presented;

    /// <summary>The game's return - every launch's end.</summary>
    public Action? Left;

    /// <summary>The host's grab of the VRAM frame the menu saves.</summary>
    public Func<ushort[]>? FrameGrabber;

    /// <summary>
    /// When false, StepProgram gets an empty sample span, so ResultFrame reads zero for both
    /// pressed and held.
    /// </summary>
    public bool PadSamples = true;
    /// <summary>
    /// The pad types start at 4 and 0 and change only when a PadDriver is set; both go to the pause
    /// request and to MenuPad.
    /// </summary>
    private byte _type0 = 4;
    private byte _type1;
    /// <summary>
    /// When set, replaces the internal FieldInputState as the source of the first pad's pressed and
    /// repeat words and of the pad types.
    /// </summary>
    public Func<ushort, BattlingKernelPad>? PadDriver;
    private readonly FieldInputState _pad = new();
    /// <summary>
    /// Held words from the last Step, kept so the next Step can find the bits that rose.
    /// </summary>
    private ushort _previousFirst;
    private ushort _previousSecond;
    /// <summary>
    /// Edge words for the first pad only; the menu pad, the script's event frame and the tutorial
    /// read them.
    /// </summary>
    private int _pressed;
    private int _repeat;

    /// <summary>
    /// The default doubles the frame count, so at Frames 30 the sounds and the menu receive 60.
    /// </summary>
    public Func<int, int> VerticalBlanks = (frames) => frames * 2;

    public bool WideScreen { get; private set; }

    public BattlingSession(BattlingProgram program, BattlingContent content, BattlingTerrain terrain, PsxVram vram, Func<int, int, int>? arenaPalette, IFieldTextSource? text, IBattlingSoundOutput? sound)
    {
        Program = program ?? throw new ArgumentNullException(nameof(program));
        Content = content ?? throw new ArgumentNullException(nameof(content));
        Terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
        _arenaPalette = arenaPalette ?? throw new ArgumentNullException(nameof(arenaPalette));
        Text = text;
        SoundOutput = sound;
        Overlay = new BattlingOverlay(program, vram, program.Disc.Executable());
        // Sector count over 150 gives seconds, times 59.94 over 2 gives frames, rounded up plus
        // one: 300 sectors gives 59.94, then 60, then 61 frames. The 1e-9 keeps an exact result
        // from being pushed up a frame by float error.
        LoadFrames = (gear) => (int)System.Math.Ceiling(program.GearFileSectors(gear) / 150.0 * 59.94 / 2 - 1e-9) + 1;
    }

    public void Start(in BattlingRequest request, uint seed)
    {
        // Only rule bytes 0 to 2 reach the switch below; any other value throws before any session
        // state changes.
        if ((byte)request.Rule > 2)
        {
            throw new NotSupportedException($"Battling rule {(int)(byte)request.Rule} selects no mode (800856f8 falls through).");
        }
        Request = request;
        _seed = seed;
        _launch = (byte)request.Launch;
        Overlay.FireStart();
        if (SoundOutput != null)
        {
            Sounds = new BattlingSound(Program, SoundOutput);
            Sounds.Reset();
        }
        // The menu receives the launch, Progress and the stored option word before Initialise.
        // LoadOptions may change that word, and it is copied back to the static so the next battle
        // sees it.
        Menu = new BattlingMenu(Program)
        {
            Launch = _launch,
            Progress = Progress,
            OptionWord = OptionWord,
        };
        Menu.Initialise();
        Menu.BuildGearList();
        Menu.LoadOptions();
        OptionWord = Menu.OptionWord;
        if (request.Launch == BattlingLaunch.Menu)
        {
            // The menu opens first; the match behind it waits at program 0.
            Menu.Open();
            MenuLoop = true;
            // Builds a 1-round, level-1 match from the menu's current gears so that effects and
            // traversal have a scene behind the menu. Its program is then set to 0.
            Begin(Menu.PlayerGears[0], Menu.PlayerGears[1], 1, 1);
            Effects.Start(ref Match.State.Random);
            Match.Traverse();
            GearsChanged?.Invoke(0);
            Match.Program = 0;
            Match.State.ProgramState = 0;
            Present(cut: true);
            return;
        }
        // Cleared so the end of this match calls Finish rather than reopening the menu.
        _launch = 0;
        Begin(request.PlayerGear, request.OpponentGear, request.Rounds, request.Level);
        Effects.Start(ref Match.State.Random);
        Match.State.HpFloor = 0;
        // A scripted bout sets the HP floor to 1 and the tether to 0; every other launch leaves
        // the floor at 0.
        if (request.Launch == BattlingLaunch.ScriptedBout) { Match.State.HpFloor = 1; Match.State.Tether = 0; }
        Match.FirstComputer = 0;
        int tutorial = 0, palette;
        // Bout sets game kind 1 and practice sets 4; both run program 1 with the second side as
        // computer. The tutorial keeps both sides human, starts the script and runs program 7.
        switch (request.Rule)
        {
            case BattlingRule.Bout:
                Match.SecondComputer = 1;
                Match.State.GameKind = 1;
                tutorial = 1;
                break;
            case BattlingRule.Practice:
                Match.SecondComputer = 1;
                Match.State.GameKind = 4;
                tutorial = 1;
                break;
            default: // rule 0: the tutorial.
                Match.SecondComputer = 0;
                Script.StartTutorial(Match);
                tutorial = 7;
                break;
        }
        palette = _arenaPalette((byte)request.Rule, (int)request.OpponentGear);
        // Bout and practice skip loading: the fade is cleared and the first round starts and
        // presents at once with a cut.
        if ((byte)request.Rule != 0)
        {
            _fade = 0;
            FirstRound(tutorial, palette);
            return;
        }
        // Setting both cursors and start gears gives the versus screen drawn during loading the
        // two requested gears.
        Menu.FirstCursor = Menu.StartFirst = request.PlayerGear;
        Menu.SecondCursor = Menu.StartSecond = request.OpponentGear;
        Menu.Chosen = 3;
        Overlay.LoadPortraits(new int[] { request.PlayerGear, request.OpponentGear });
        // The tutorial's load frames behind the versus screen before the contents start.
        BeginLoading(tutorial, palette, versus: true);
    }

    /// <summary>
    /// StepProgram checks this before anything else, so no match frame runs while either counter is
    /// positive.
    /// </summary>
    public bool Loading => _loadingFrames > 0 || _afterLoad > 0;

    private void BeginLoading(int program, int palette, bool versus)
    {
        _pendingProgram = program;
        _pendingPalette = palette;
        _versus = versus;
        // The load time comes from the second fighter's gear file.
        _loadingFrames = LoadFrames((int)Match.Second.Gear.Id);
        if (!versus) _fade = 0;
        // Four extra frames follow only while the fade is still running. That can only happen on a
        // versus load, because a non-versus load clears the fade first.
        _afterLoad = _fade != 0 ? 4 : 0;
        GearsChanged?.Invoke(palette);
    }

    private int _loadingFrames, _afterLoad, _pendingProgram, _pendingPalette;
    private bool _versus;
    private bool _roundPending;
    public Func<int, int> LoadFrames;

    /// <summary>
    /// Counts _loadingFrames down first, drawing the versus screen only for versus loads, then
    /// counts _afterLoad down with the versus screen and a fire overlay. After the last counted
    /// frame it sets _roundPending, so the next StepProgram starts the queued round.
    /// </summary>
    private void LoadingFrame()
    {
        if (_loadingFrames > 0)
        {
            _loadingFrames--;
            if (_versus)
            {
                Overlay.FireStep(ref Match.State.Random);
                Menu!.VersusScreen();
                Overlay.Portraits(Menu.Portraits);
            }
            Overlay.MenuLoop(Menu!);
            Menu!.ClearGlyphs();
        }
        else
        {
            _afterLoad--;
            Overlay.FireStep(ref Match.State.Random);
            Menu!.VersusScreen();
            Overlay.Portraits(Menu.Portraits);
            Overlay.MenuDraw(Menu);
            Menu.ClearGlyphs();
            Overlay.Fire(192, 1);
            Overlay.ClearTile();
        }
        Presented?.Invoke(false);
        Sounds?.Refresh();
        if (!Loading) _roundPending = true;
    }

    /// <summary>
    /// Starts at 255; the paths that need no fade set it to 0 before their round begins.
    /// </summary>
    private int _fade = 255;

    /// <summary>
    /// Each fight frame lowers the fade by 4. From 255 the 63rd step leaves 3 and is still drawn.
    /// The 64th reaches -1, which is clamped to 0, resets motion speed to 256 and ends the fire.
    /// </summary>
    private void FadeStep()
    {
        if (_fade == 0) return;
        _fade -= 4;
        if (_fade > 0) Overlay.Fire(_fade, 1);
        else
        {
            _fade = 0;
            Match.State.MotionSpeed = 256;
            Overlay.FireEnd();
        }
    }

    private void Begin(int first, int second, byte rounds, byte level)
    {
        // Reuses the random seed of the match being replaced, so the random sequence continues
        // across matches; _seed applies only when no match exists yet.
        Match = new BattlingMatch(Content, Terrain, first, second, Match?.State.Random.Seed ?? _seed)
        {
            Rounds = rounds,
            Level = level,
        };
        Overlay.GearHud(new BattlingGearFile(first, Program.GearFile(first)), new BattlingGearFile(second, Program.GearFile(second)));
        Script = new BattlingScript(Program, Match);
        Script.ProgramStart();
        // The lambda reads _pressed each time it is called, so the script sees the current frame's
        // edges, not those present at Begin.
        Match.Sequence = () => Script.EventFrame(Match, _pressed);
        Match.PauseTest = PauseTest;
    }

    /// <summary>
    /// Stores the palette the draws use, resets the sounds, and sets Program and ProgramState to
    /// the same value before traversing. present is false when StepProgram starts a queued round,
    /// because that frame then continues and presents on its own.
    /// </summary>
    private void FirstRound(int program, int palette, bool present = true)
    {
        _palette = palette;
        Match.StartRound();
        Sounds?.Reset();
        Match.Program = program;
        Match.State.ProgramState = program;
        Match.Traverse();
        GearsChanged?.Invoke(palette);
        if (present) Present(cut: true);
    }

    /// <summary>
    /// Pause: the menu's pause request on the pads, then its events.
    /// </summary>
    private void PauseTest(ushort first, ushort second)
    {
        // Copies the match settings into the menu first, so the pause request judges the current
        // level, kind and computer sides. An option of 0 means no pause was requested.
        ToMenu();
        int option = Menu!.PauseRequest(first, second, Match.Countdown, _type0, _type1, Match.SecondComputer != 0, Match.State.HpFloor, Match.State.GameKind);
        if (option == 0) return;
        Menu.Pause(option);
        MenuEvents();
    }

    /// <summary>
    /// Handles the menu's events in order. Exit sets Finished and returns at once, skipping the
    /// rest of the events and the write-back. Outside the menu loop, the write-back then mirrors
    /// ToMenu, copying level, rounds, speed, practice behaviour and started rounds back into the
    /// match.
    /// </summary>
    private void MenuEvents()
    {
        foreach (BattlingMenuEvent ev in Menu!.Events)
        {
            switch (ev.Kind)
            {
                case BattlingMenuEventKind.Sound:
                    Sounds?.Effect(ev.A, VerticalBlanks(Frames));
                    break;
                case BattlingMenuEventKind.Help:
                    if (Text != null) Overlay.Help(ev.A, ev.B, Text);
                    break;
                case BattlingMenuEventKind.StopSounds:
                    SoundOutput?.StopAllSounds();
                    break;
                case BattlingMenuEventKind.ProgramState:
                    // In the menu loop the match behind the menu stays at program 0, so menu
                    // program changes are dropped.
                    if (!MenuLoop) Match.Program = ev.A;
                    break;
                case BattlingMenuEventKind.Marks:
                    // Marks are ORed into both fighters; nothing here clears them.
                    Match.First.Marks |= (BattlingFighterMarks)ev.A;
                    Match.Second.Marks |= (BattlingFighterMarks)ev.A;
                    break;
                case BattlingMenuEventKind.Capture:
                    ushort[]? frame = FrameGrabber?.Invoke();
                    if (frame != null) Overlay.Capture(frame);
                    break;
                case BattlingMenuEventKind.Backdrop:
                    Overlay.BlurBackdrop();
                    break;
                case BattlingMenuEventKind.Versus:
                    Menu.VersusScreen();
                    Overlay.Portraits(Menu.Portraits);
                    break;
                case BattlingMenuEventKind.Pictures:
                    // Loads portraits 0 to 48, 49 in all.
                    Overlay.LoadPortraits(Enumerable.Range(0, 49));
                    break;
                case BattlingMenuEventKind.Exit:
                    OptionWord = Menu.OptionWord;
                    Match.Result = 0;
                    Finish();
                    return;
            }
        }
        if (!MenuLoop)
        {
            Match.Level = Menu.Level;
            Match.Rounds = Menu.Rounds;
            Match.State.MotionSpeed = Menu.MotionSpeed;
            Match.Computer.PracticeBehaviour = Menu.Practice;
            Match.RoundNumber = Menu.RoundsStarted;
        }
    }

    private void ToMenu()
    {
        // The menu already owns its settings during the menu loop, so nothing is copied then.
        if (MenuLoop) return;
        Menu!.Level = Match.Level;
        Menu.Rounds = Match.Rounds;
        Menu.RoundsStarted = Match.RoundNumber;
        Menu.GameKind = Match.State.GameKind;
        Menu.FirstComputer = Match.FirstComputer;
        Menu.SecondComputer = Match.SecondComputer;
        Menu.Practice = Match.Computer.PracticeBehaviour;
        Menu.MotionSpeed = Match.State.MotionSpeed;
    }

    /// <summary>
    /// A Tutorial event anywhere in the list selects program 7 and starts the tutorial script,
    /// loading without a versus screen and with no fade. Otherwise program 1 loads behind the
    /// versus screen. The palette is always 0 here. Menu.Start is cleared so the next menu frame
    /// does not launch again.
    /// </summary>
    private void BeginFromMenu()
    {
        bool tutorial = false;
        foreach (BattlingMenuEvent ev in Menu!.Events)
            if (ev.Kind == BattlingMenuEventKind.Tutorial) tutorial = true;
        // The menu's fighters and rule fields.
        Begin(Menu.PlayerGears[0], Menu.PlayerGears[1], Menu.Rounds, Menu.Level);
        Match.FirstComputer = Menu.FirstComputer;
        Match.SecondComputer = Menu.SecondComputer;
        Match.State.GameKind = Menu.GameKind;
        Match.State.Tether = Menu.Tether;
        Match.State.MotionSpeed = Menu.MotionSpeed;
        Match.Computer.PracticeBehaviour = Menu.Practice;
        int program = tutorial ? 7 : 1;
        if (tutorial) Script.StartTutorial(Match);
        Menu.Start = 0;
        MenuLoop = false;
        BeginLoading(program, 0, versus: !tutorial);
    }

    /// <summary>True when the last frame's draw walked the arena lists: a fight,
    /// not the menu or a pause draw.</summary>
    public bool ArenaDrawn { get; private set; }

    /// <summary>
    /// Outside the menu loop, program state 0 gets the pause draw. Fight frames get the arena draw,
    /// and menu-loop frames draw nothing here because Overlay.MenuLoop has already run. Events are
    /// cleared after the sounds play, so each event is played once.
    /// </summary>
    private void Present(bool cut, bool fight = false)
    {
        if (!MenuLoop && Match.State.ProgramState == 0) PauseDraw();
        else if (fight) FightDraw();
        Presented?.Invoke(cut);
        PlaySounds();
        Match.State.ClearEvents();
    }

    private void FightDraw()
    {
        ArenaDrawn = true;
        BattlingMatchState s = Match.State;
        // Practice (kind 4) shows the menu readout instead of the HUD, and program states 4 and 8
        // show neither.
        if (s.GameKind == 4) Menu!.Readout(in s.Readouts[0], false, true);
        else if (s.ProgramState != 4 && s.ProgramState != 8)
            Overlay.Hud(Match.First, Match.Second, Match.FirstWins, Match.SecondWins, VerticalBlanks(Frames));
        Overlay.MenuDraw(Menu!);
        Menu!.ClearGlyphs();
        if (s.DrawnLines.Count != 0)
            Overlay.Lines(s.DrawnLines, new(in Match.Camera.Eye, in Match.Camera.Reference));
        Overlay.Splice();
        // Colours load once. The horizon is asked for again on every frame while it is still 0.
        _colours ??= Program.ArenaColours();
        if (_horizon == 0) _horizon = Program.Horizon();
        Overlay.FrameStart(in _colours[_palette], _horizon);
    }

    private void PauseDraw()
    {
        Overlay.Entry = 1;
        Overlay.MenuDraw(Menu!);
        Overlay.Entry = -1;
        Overlay.Splice();
        _colours ??= Program.ArenaColours();
        if (_horizon == 0) _horizon = Program.Horizon();
        Overlay.PauseStart(in _colours[_palette], _horizon);
    }

    private int _palette;
    private BattlingArenaColours[]? _colours;
    private int _horizon;

    private BattlingFighter? _resultWinner;
    private int _resultText;
    /// <summary>
    /// The host reads these; this class uses only ResultSpin, ResultTurn and ResultScale and only
    /// assigns the rest.
    /// </summary>
    public int ResultTilt, ResultSpin, ResultY, ResultZ, ResultScale;
    public ushort ResultTurn;
    public BattlingFighter? ResultWinner => _resultWinner;

    /// <summary>
    /// The winner's body on the result screen: left and right spin its turn
    /// word (clamped ±128), with a static action at the unit motion speed.
    /// </summary>
    private void ResultModel(ushort held)
    {
        BattlingFighter f = _resultWinner!;

        // Gear 7 ignores the spin bits but still turns by its existing ResultSpin.
        if (f.Body.Gear.Id != 7)
        {
            if ((held & 0x2000) != 0) ResultSpin--;
            if ((held & 0x8000) != 0) ResultSpin++;
        }
        ResultSpin = System.Math.Clamp(ResultSpin, -128, 128);
        // The turn word wraps in 16 bits: 65500 plus a spin of 100 gives 64.
        ResultTurn = (ushort)(ResultTurn + ResultSpin);
        // Clearing the action and animation on every frame holds the winner in one static pose
        // instead of letting an action play out.
        f.Current = f.Next = 0;
        f.AnimationRate = 16;
        f.Animation = 0;
        f.WalkRate = 0;
        Match.State.MotionSpeed = 256;
        BattlingAttackRules.AnimationClock(f, Content, Match.State.AnimationTypes);
        BattlingAttackRules.Events(f, Match.State, Content, f.AnimationFrame, f.FramesAdvanced);
        BattlingPose p = f.Body.Pose;
        p.ScaleX = p.ScaleY = p.ScaleZ = (short)ResultScale;
        f.Body.Traverse(0);
    }

    private void ResultFrame(System.Span<BattlingPadSample> samples)
    {
        BattlingFighter f = _resultWinner ?? Match.First;
        // Presses come from the human winner's pad (the second pad when HumanWinner is 1). Held
        // spin input always comes from the first pad.
        ushort pressed = samples.IsEmpty ? (ushort)0 : Match.HumanWinner == 1 ? samples[0].Second.Pressed : samples[0].First.Pressed;
        // Bit 32 leaves the result: the wide screen goes off, the text scale returns to 256, and
        // program 3 ends the match next frame.
        if ((pressed & 32) != 0)
        {
            WideScreen = false;
            Menu!.TextScale = 256;
            Menu.ClearGlyphs();
            Match.Program = 3;
            Present(cut: false);
            return;
        }
        // Bit 1 flips the count, and the text block is drawn only while the count is odd;
        // ResultStart sets it to 1, so the text shows first.
        if ((pressed & 1) != 0) _resultText++;
        ResultModel(samples.IsEmpty ? (ushort)0 : samples[0].First.Held);
        if ((_resultText & 1) != 0)
        {
            int kind = Match.State.GameKind;
            bool practiceKind = kind == 2 || kind == 3;
            // Kinds 2 and 3 drop the LEVEL line, and their block starts 20 lower, at 154.
            short y = (short)(practiceKind ? 134 + 20 : 134);
            Menu!.TextScale = 448;
            Menu.PrintLeft(24, y, practiceKind
                ? ["WINNER", "MATCHES", "TIME"] : ["WINNER", "LEVEL", "MATCHES", "TIME"]);
            // The clock is split at 30 ticks a second: 3725 ticks give 2 minutes, 125 % 1800 / 30
            // = 4 seconds and 5 * 99 / 30 = 16, so "02'04''16".
            int seconds = Match.MatchClock;
            string time = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:00}'{1:00}''{2:00}", seconds / 1800, seconds % 1800 / 30, seconds % 30 * 99 / 30);
            int wins = ReferenceEquals(f, Match.First) ? Match.FirstWins : Match.SecondWins;
            string matches = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}/{1} VS {2}", wins, Match.RoundNumber, f.Opponent.Body.Gear.Name);
            Menu.PrintLeft(168, y, practiceKind
                ? [f.Body.Gear.Name, matches, time]
                : [f.Body.Gear.Name, Menu.LevelName(Match.Level), matches, time]);
        }
        Overlay.MenuDraw(Menu!);
        Menu!.ClearGlyphs();
        Present(cut: false);
    }

    /// <summary>
    /// The results' entry: program 6, the winner picked, the wide screen on,
    /// and the winner's result placement from its gear data.
    /// </summary>
    private void ResultStart()
    {
        // The winner is the side with more wins, and a tie goes to First. ResetFighter runs before
        // the placement is read from the winner's gear.
        Match.Program = 6; // HalfTimeResult
        _resultWinner = Match.FirstWins < Match.SecondWins ? Match.Second : Match.First;
        _resultText = 1;
        WideScreen = true;
        BattlingGearData resultGear = _resultWinner.Body.Gear;
        Match.ResetFighter(_resultWinner);
        ResultTilt = resultGear.ResultTilt;
        ResultSpin = resultGear.ResultSpin;
        ResultY = resultGear.ResultY;
        ResultZ = resultGear.ResultZ;
        ResultScale = resultGear.ResultScale;
        ResultTurn = (ushort)resultGear.ResultTurn;
    }

    /// <summary>
    /// The match's exit. A host then starts the gear menu again.
    /// </summary>
    private void Finish()
    {
        Finished = true;
        Left?.Invoke();
    }

    /// <summary>
    /// Between rounds: a side that has won all its rounds ends the match
    /// (the result for a human winner), otherwise the next round starts.
    /// </summary>
    private void Between()
    {
        // A Rounds of 0 means no win limit, so the next round always starts. A side reaching
        // Rounds wins: a computer winner goes straight to program 3, and a human winner gets the
        // result screen.
        int rounds = Match.Rounds;
        if (rounds != 0 && Match.FirstWins == rounds)
        {
            if (Match.FirstComputer != 0) { Match.Program = 3; return; }
            ResultStart();
            return;
        }
        if (rounds != 0 && Match.SecondWins == rounds)
        {
            if (Match.SecondComputer != 0) { Match.Program = 3; return; }
            ResultStart();
            return;
        }
        Match.StartRound();
        Sounds?.Reset();
        Match.Program = 1;
        Match.State.ProgramState = 1;
        Match.Traverse();
        Present(cut: true);
    }

    private void Announcer()
    {
        // With the tether on, the opening announcements add a rubber-band line whose wording
        // depends on whether the game kind is 4.
        if (Match.Announcement is not { } ann) return;
        string text = BattlingAnnouncements.Text(ann, Match.RoundNumber);
        bool rubber = Match.State.Tether != 0 && ann is BattlingAnnouncement.Ready or BattlingAnnouncement.Round or BattlingAnnouncement.Practice or BattlingAnnouncement.Start;
        if (rubber) Menu!.PrintCentred(160, 100, [text, "", Match.State.GameKind == 4 ? "RUBBER BAND MODE" : "RUBBER BAND BATTLE"]);
        else Menu!.PrintCentred(160, 100, [text]);
    }

    /// <summary>
    /// The event-sound draining: the sfx, the gear sounds and cues by
    /// fighter and anchor, and the listener's update during a fight.
    /// </summary>
    
    private void PlaySounds()
    {
        // Fighter byte 255 means no fighter, 0 the first fighter and any other value the second.
        // Position and BodyTop anchors pass closures that read the fighter's live position
        // whenever the sound asks; Point copies a fixed point.
        if (Sounds == null) return;
        BattlingMatchState s = Match.State;
        for (int i = 0; i < s.EventCount; i++)
        {
            ref BattlingPresentationEvent ev = ref s.Events[i];
            BattlingFighter? f = ev.Fighter == 255 ? null : ev.Fighter == 0 ? Match.First : Match.Second;
            BattlingVector? point = null;
            Func<BattlingVector>? source = null;
            switch (ev.Anchor)
            {
                case BattlingAnchor.Point: point = ev.Point; break;
                case BattlingAnchor.Position: source = () => f!.Position; break;
                case BattlingAnchor.BodyTop: source = () => f!.BodyTop; break;
            }
            switch (ev.Kind)
            {
                case BattlingPresentationKind.Sound:
                    Sounds.Effect(ev.Parameter, VerticalBlanks(Frames));
                    break;
                case BattlingPresentationKind.GearSound:
                    // A parameter of 0 picks a random gear sound from 1 to 6 using the cosmetic
                    // random stream.
                    Sounds.GearSound(f!, ev.Parameter != 0 ? ev.Parameter : s.CosmeticRandom.Next() % 6 + 1, ev.Flag, point, source);
                    break;
                case BattlingPresentationKind.GearCue:
                    Sounds.Cue(f!, ev.Parameter, ev.Flag, point, source);
                    break;
                case BattlingPresentationKind.StopGearSound:
                    Sounds.StopGearSound(f!, ev.Parameter);
                    break;
                case BattlingPresentationKind.StopSounds:
                    SoundOutput!.StopAllSounds();
                    break;
            }
        }
        // The listener follows the camera only in programs 1 and 7.
        if (Match.Program is 1 or 7) Sounds!.Update(new(in Match.Camera.Eye, in Match.Camera.Reference));
        Sounds.Refresh();
    }
    public BattlingScript Script { get; private set; } = null!;
    public BattlingSound? Sounds { get; private set; }
    public BattlingMenu? Menu { get; private set; }

    /// <summary>Advance one 60 Hz frame.</summary>
    public void Step(ushort first, ushort second)
    {
        if (Finished) return;
        Span<BattlingPadSample> samples = stackalloc BattlingPadSample[2];
        // Pressed holds the bits held now but not last frame: a previous 0x0005 and a current
        // 0x0007 give 0x0002. Sample 1 carries held words only.
        samples[0].First = new() { Held = first, Pressed = (ushort)(first & ~_previousFirst) };
        samples[0].Second = new() { Held = second, Pressed = (ushort)(second & ~_previousSecond) };
        samples[1].First = new() { Held = first };
        samples[1].Second = new() { Held = second };
        _previousFirst = first;
        _previousSecond = second;
        if (PadDriver != null)
        {
            BattlingKernelPad kp = PadDriver(first);
            _pressed = kp.Pressed;
            _repeat = kp.Repeat;
            _type0 = kp.Type0;
            _type1 = kp.Type1;
        }
        else
        {
            // The port's frame editing: two polls, then the frame's edges.
            _pad.Poll(first);
            _pad.Poll(first);
            _pad.BeginFrame();
            _pressed = _pad.FramePressed;
            _repeat = _pad.FrameRepeat;
        }

        Frames++;
        Overlay.BeginFrame();
        // The overlay buffer alternates with FrameCounter's parity; the finally below advances the
        // counter even if StepProgram throws.
        Overlay.Buffer = FrameCounter & 1;
        ArenaDrawn = false;
        if (!PadSamples) samples = samples.Slice(0, 0);
        try { StepProgram(first, second, samples); }
        finally { FrameCounter++; }
    }

    /// <summary>
    /// The order matters: loading frames first, then the pending round, then the menu loop, then
    /// the match program.
    /// </summary>
    private void StepProgram(ushort first, ushort second, Span<BattlingPadSample> samples)
    {
        if (Loading) { LoadingFrame(); return; }
        if (_roundPending)
        {
            _roundPending = false;
            FirstRound(_pendingProgram, _pendingPalette, present: false);
            // Motion speed runs at 512 while the fade is on; FadeStep sets it back to 256 when the
            // fade ends.
            if (_fade != 0) Match.State.MotionSpeed = 512;
        }
            if (MenuLoop)
            {
                Menu!.Frame(MenuPad(first));
                MenuEvents();
                if (Finished) return;
                // A nonzero Start launches a match from the menu. The fire otherwise steps on
                // every other frame.
                if (Menu.Start != 0) { BeginFromMenu(); return; }
                if ((FrameCounter & 1) == 0) Overlay.FireStep(ref Match.State.Random);
                Overlay.MenuLoop(Menu);
                Present(cut: false);
                return;
            }
            // ProgramState catches up with Program at the start of each match frame, so a program
            // change made during a frame shows in ProgramState only on the next one.
            Match.State.ProgramState = Match.Program;
            FadeStep();
            if (Text != null) Overlay.Text(Script.Window, Text);
            switch (Match.Program)
            {
                case 0: // the pause
                    ToMenu();
                    Menu!.Frame(MenuPad(first));
                    MenuEvents();
                    if (Finished) return;
                    Present(cut: false);
                    return;
                case 1:
                    Match.Frame(samples);
                    Announcer();
                    // Script request 256 ends the match; this frame is not presented.
                    if (Script.ProgramRequest == 256)
                    {
                        Match.Program = 3; return;
                    }
                    Present(cut: false, fight: true);
                    return;
                case 7: // the tutorial's state
                    if (Text == null) throw new InvalidOperationException("The Battling tutorial needs the kernel text source.");
                    Match.State.FrameCounter += 1;
                    Script.TutorialFrame(Match, samples, _pressed, _repeat, Text, Overlay, Overlay.Buffer);
                    Match.Traverse();
                    Announcer();
                    if (Script.ProgramRequest == 3)
                    {
                        // The request is reset to -1 so it is used only once.
                        Match.Program = 3; Script.ProgramRequest = -1;
                    }
                    Present(cut: false, fight: true);
                    return;
                case 4: // replay: REPLAY blinking
                    Match.ReplayFrame(samples);
                    // Bit 8 of the frame counter shows REPLAY for 8 frames and hides it for 8.
                    if ((Match.State.FrameCounter & 8) != 0) Menu!.PrintLeft(16, 16, ["REPLAY"]);
                    Present(cut: false, fight: true);
                    return;
                case 8: // victory: centred lines
                    if (Match.ReplayTimer == 149) Sounds?.Reset();
                    Match.VictoryFrame(samples);
                    Menu!.PrintCentred(160, 160, Match.VictoryLines());
                    Present(cut: false, fight: true);
                    return;
                case 2: // between rounds: win test, result or next round
                    Between();
                    return;
                case 6: // the result screen
                    ResultFrame(samples);
                    return;
                // Program 3 falls through to the match-end code below. Program 5 and unknown
                // programs do nothing and present nothing.
                case 3:
                    break;
                case 5:
                    return;
                default:
                    return;
            }

            // The match's end: back to the menu, or out where the launch had none.
            if (_launch == 0) { Finish(); return; }
            // The menu's opening events run while MenuLoop is still false, so their program
            // changes and the settings write-back reach the ended match before the menu loop takes
            // over.
            Menu!.Open();
            MenuEvents();
            MenuLoop = true;
            Present(cut: false);
    }

    /// <summary>
    /// Only the first pad's words are passed on; both sticks report the centre value 128.
    /// </summary>
    private BattlingMenuPad MenuPad(ushort held) => new()
        {
            Held0 = held, Repeat0 = (ushort)_repeat, Pressed0 = (ushort)_pressed,
            StickX0 = 128, StickY0 = 128, StickX1 = 128, StickY1 = 128,
            Type0 = _type0, Type1 = _type1, Vsync = VerticalBlanks(Frames),
        };

    /// <summary>
    /// Counts frames at the end of each Step. Its parity selects the overlay buffer and the menu
    /// loop's fire cadence.
    /// </summary>
    public int FrameCounter { get; private set; }
}
