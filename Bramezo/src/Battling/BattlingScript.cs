/*
 * Runs a byte-coded battle script one frame at a time. Step reads opcodes at Pc from the program
 * image and executes them until one yields, driving the acting fighter's stick, queue, hit points
 * and heat, plus the message window, camera mode and event phase. Pc, the wait counter, the
 * message ids and the event phase live in the match state, so they persist between frames.
 * StartTutorial sets up the lesson list and calls StartLesson, then each TutorialFrame handles
 * list input, steps the script, eases the window pointer, shows a pending message, updates the
 * match and runs Camera. EventFrame drives the victory sequence through EventState phases before
 * stepping the script and camera.
 */
using System;
using Bramezo.Field;

namespace Bramezo.Battling;

// Battling's direct script interpreter.
public sealed class BattlingScript
{
    /// <summary>
    /// Step yields without advancing on any byte at or above this count, so the script stalls there
    /// every frame. The only bytes below it with no case are 0x10 and 0x11, and those throw.
    /// </summary>
    public const int Opcodes = 35;

    private readonly BattlingProgram _program;
    private readonly TextCursor _messages;
    /// <summary>
    /// Pc, Counter, Message, Shown and EventState forward to this shared state object rather than
    /// to fields of this class, so anything else holding the same state sees and changes the same
    /// values.
    /// </summary>
    private readonly BattlingMatchState _state;

    /// <summary>
    /// Zero selects match.First and any other value selects match.Second. Opcodes 0x02 and 0x03 set
    /// it, and it carries over to later frames.
    /// </summary>
    public int Actor;
    public uint Pc { get => _state.ScriptPc; set => _state.ScriptPc = value; }
    /// <summary>
    /// Wait counter shared by opcodes 0x01, 0x0e, 0x0f and 0x14. Zero means the wait has not been
    /// loaded yet, and Begin clears it so a half-finished wait cannot leak into a new script.
    /// </summary>
    public int Counter { get => _state.ScriptWait; set => _state.ScriptWait = value; }
    public bool WindowMoving;
    /// <summary>
    /// The pointer's current position and goal. TutorialFrame eases X and Y a quarter of the
    /// remaining distance toward the goal each frame, and 160,109 is the rest point restored by
    /// opcode 0x1b and StartLesson.
    /// </summary>
    public int WindowX = 160;
    public int WindowY = 109;
    public int WindowGoalX = 160;
    public int WindowGoalY = 109;
    public int Message { get => _state.Message; set => _state.Message = value; }
    /// <summary>
    /// After ProgramStart, -1 differs from Message 0, so the next ShowMessage enqueues message 0.
    /// </summary>
    public int Shown { get => _state.MessageShown; set => _state.MessageShown = value; }
    public int EventState { get => _state.EventPhase; set => _state.EventPhase = value; }
    public int CameraMode;
    /// <summary>
    /// When nonzero, Step raises the pin to the acting fighter's heat if the heat is higher, then
    /// writes the pin back. The heat therefore never drops below the pin, and the pin only rises
    /// until opcode 0x20 or StartLesson resets it.
    /// </summary>
    public short HeatPin;
    public readonly FieldTextWindow Window = new();
    /// <summary>
    /// -1 means no request. Opcode 0x1e sets 3 and the end of the victory fade sets 256.
    /// </summary>
    public int ProgramRequest = -1;
    /// <summary>
    /// TutorialFrame wraps this to the range 0..7, and confirming starts lesson cursor+1, so the
    /// list reaches lessons 1 to 8.
    /// </summary>
    public sbyte LessonCursor;
    public bool LessonList;
    public bool EventRunning => _state.EventRunning != 0;
    public readonly FieldTextWindow List = new();
    public int CameraLift;

    public const int TextVramX = 320;
    public const int TextPaletteX = 320;
    /// <summary>
    /// Besides its name, this value 255 is passed as the second argument of every sound and music
    /// record here, as the stick magnitude in Steer, and as Fade's starting value.
    /// </summary>
    public const int TextPaletteY = 255;
    public const ushort TextClutEven = 16340;
    public const ushort TextClutOdd = 16341;
    /// <summary>
    /// Volume level for the victory event. Worked example: phase 2 sets 255, phase 3 records 255
    /// and drops it to 247, and phase 4 records 250 and 253, then reaches 256, which resets it to
    /// 255 and raises the results request.
    /// </summary>
    public short Fade;

    public BattlingScript(BattlingProgram program, BattlingMatch match)
    {
        // A null program throws at once. The window set up here is the same one ProgramStart
        // rebuilds.
        _program = program ?? throw new ArgumentNullException(nameof(program));
        _state = match.State;
        // Message texts are read from the program by index; StartTutorial uses 66 and Action uses
        // 67 and 68.
        _messages = new TextCursor(program.Messages(), 0);
        Window.Initialise(48, 28, 154, 64, 4, TextVramX,
            TextClutEven, TextClutOdd, true);
    }

    // 800699c0 entry 80070b4c: new program starts the 154x64 message
    // window at 48,28.
    public void ProgramStart()
    {
        // The same window setup as the constructor, so each new program starts from a fresh
        // window. Resetting Shown to -1 forces message 0 to be shown again.
        Window.Initialise(48, 28, 154, 64, 4, TextVramX,
            TextClutEven, TextClutOdd, true);
        Shown = -1;
        Message = 0;
    }

    /// <summary>
    /// Reads one byte at address+offset from the program image. The offset is how opcodes read
    /// their operands at Pc+1 and Pc+2.
    /// </summary>
    private byte At(uint address, int offset = 0) => _program.Bytes(address + (uint)offset, 1)[0];

    /// <summary>
    /// Points the script at a new address and zeroes the wait counter. It also stills both
    /// fighters' sticks and clears InputClearStrike on both, so neither keeps input left over from
    /// the previous script.
    /// </summary>
    public void Begin(uint address, BattlingMatch match)
    {
        Pc = address;
        Counter = 0;
        match.First.StickMagnitude = 0;
        match.Second.StickMagnitude = 0;
        match.First.Flags &= ~BattlingFighterFlags.InputClearStrike;
        match.Second.Flags &= ~BattlingFighterFlags.InputClearStrike;
    }

    private BattlingFighter ActorOf(BattlingMatch match)
    {
        return Actor == 0 ? match.First : match.Second;
    }

    /// <summary>
    /// Ops that break keep executing in the same frame, and ops that return yield until the next
    /// call. Only the fighter that is acting on entry has its stick zeroed and its heat pinned, so
    /// it stands still unless a walk op runs this frame.
    /// </summary>
    public void Step(BattlingMatch match, int pressed)
    {
        var fighter = ActorOf(match);
        fighter.StickMagnitude = 0;
        if (HeatPin != 0)
        {
            if (HeatPin < fighter.Heat) HeatPin = fighter.Heat;
            fighter.Heat = HeatPin;
        }
        var state = match.State;
        // Bounds a frame at 65536 ops, so a run of non-yielding ops that never returns throws
        // below instead of hanging.
        for (var guard = 0; guard < 65536; guard++)
        {
            var op = At(Pc);
            if (op >= Opcodes) return;
            switch (op)
            {
                // Yields without advancing. TutorialFrame reads a zero at Pc as the end of a
                // lesson and returns to the list.
                case 0x00:
                    return;
                case 0x01:
                    // Wait op with operand n: the first frame loads n and yields, and each later
                    // frame decrements. On zero the op advances and execution continues in that
                    // frame. For n=3 that is load, 2, 1, then advance on the fourth frame.
                    if (Counter == 0) { Counter = At(Pc, 1); return; }
                    if (--Counter != 0) return;
                    Pc += 2;
                    break;
                case 0x02:
                    // Retargets the local fighter as well as Actor, so later ops in this same
                    // frame act on the newly chosen fighter.
                    Actor = 0; fighter = match.First; Pc++;
                    break;
                case 0x03:
                    Actor = 1; fighter = match.Second; Pc++;
                    break;
                case 0x04:
                    fighter.ClearQueue();
                    Pc++;
                    break;
                case 0x05:
                    fighter.Push(1); Pc++;
                    break;
                case 0x06:
                    fighter.Push(2); Pc++;
                    break;
                case 0x07:
                    fighter.Push(4); Pc++;
                    break;
                case 0x08:
                    fighter.Push(3); Pc++;
                    break;
                case 0x09:
                // 0x09 and 0x0a push the same value.
                case 0x0a:
                    fighter.Push(5); Pc++;
                    break;
                case 0x0b:
                    // Walks in direction 0, yielding each frame, until the XZ distance drops below
                    // 256; after that it falls through to the next op.
                    if (state.DistanceXZ < 256) Pc++;
                    else { Walk(fighter, 0); return; }
                    break;
                case 0x0c:
                    // Walks in direction 2048 until the XZ distance exceeds 1024.
                    if (state.DistanceXZ > 1024) Pc++;
                    else { Walk(fighter, 2048); return; }
                    break;
                case 0x0d:
                    // Steers for as long as the opponent zone check holds. Otherwise it walks in
                    // direction 2048 until the distance exceeds 2048.
                    if (BattlingOpponent.InZone(fighter, state)) { Steer(fighter, match); return; }
                    if (state.DistanceXZ > 2048) Pc++;
                    else { Walk(fighter, 2048); return; }
                    break;
                case 0x0e:
                case 0x0f:
                case 0x14:
                    // Timed walk. The loading frame does not walk, so operand n gives n-1 walking
                    // frames; for example, n=3 walks on two frames and advances on the fourth.
                    // 0x0f walks at 1024, and 0x0e and 0x14 walk at -1024.
                    if (Counter == 0) { Counter = At(Pc, 1); return; }
                    if (--Counter == 0) { Pc += 2; break; }
                    Walk(fighter, op == 0x0f ? 1024 : -1024);
                    if (op == 0x14) fighter.Flags |= BattlingFighterFlags.BoostRequested;
                    return;
                case 0x12:
                    // Only records the id. ShowMessage or EventFrame enqueues it once it differs
                    // from Shown.
                    Message = At(Pc, 1); Pc += 2;
                    break;
                case 0x13:
                    Window.Confirm(); Pc++;
                    break;
                case 0x15:
                    // The X operand is doubled, so X goals reach 0..510 while Y goals reach
                    // 0..255. WindowMoving enables the pointer blink in TutorialFrame.
                    WindowGoalX = At(Pc, 1) * 2;
                    WindowMoving = true;
                    WindowGoalY = At(Pc, 2);
                    Pc += 3;
                    break;
                case 0x16:
                    Action(At(Pc, 1), match);
                    Pc += 2;
                    break;
                case 0x17:
                    CameraMode = At(Pc, 1); Pc += 2;
                    break;
                case 0x18:
                    EventState = At(Pc, 1); Pc += 2;
                    break;
                case 0x19:
                    // Waits for a stopped window and bit 0x20 in pressed, then confirms. It
                    // advances only when Stopped is 1; for other nonzero values Pc stays here and
                    // the op is read again in the same loop after Confirm.
                    if (Window.Stopped == 0 || (pressed & 0x20) == 0) return;
                    if (Window.Stopped == 1) Pc++;
                    Window.Confirm();
                    break;
                case 0x1a:
                    var stopped = Window.Stopped;
                    // Advances only when Stopped is 2 or 3 and bit 0x20 is pressed, and it yields
                    // in every case, even after advancing.
                    if (stopped == 0 || (pressed & 0x20) == 0
                        || stopped >= 4 || stopped < 2) return;
                    Window.Confirm(); Pc++;
                    return;
                case 0x1b:
                    // Snaps the pointer straight to its rest point instead of easing, and stops
                    // the blink.
                    WindowX = WindowGoalX = 160;
                    WindowMoving = false;
                    WindowY = WindowGoalY = 109;
                    Pc++;
                    break;
                case 0x1c:
                {
                    // Operand 0 targets the acting fighter and any other value its opponent. 0x1c
                    // refills to MaxHp and 0x1d leaves one HP.
                    var target = At(Pc, 1) == 0 ? fighter : fighter.Opponent;
                    target.Hp = target.MaxHp;
                    Pc += 2;
                    break;
                }
                case 0x1d:
                {
                    var target = At(Pc, 1) == 0 ? fighter : fighter.Opponent;
                    target.Hp = 1;
                    Pc += 2;
                    break;
                }
                case 0x1e:
                    // Sets both the match program and the request to 3, then ends the list window
                    // if it is idle.
                    match.Program = 3; ProgramRequest = 3;
                    List.EndIfIdle();
                    Pc++;
                    break;
                case 0x1f:
                    // Operand times 16, so 0x10 gives 256 and 255 gives 4080.
                    fighter.Heat = (short)(At(Pc, 1) << 4);
                    Pc += 2;
                    break;
                case 0x20:
                    HeatPin = (short)(At(Pc, 1) << 4);
                    Pc += 2;
                    break;
                case 0x21:
                    Reposition(At(Pc, 1), match);
                    Pc += 2;
                    break;
                case 0x22:
                    // A nonzero operand sets GuardRequested, while zero clears Guarding, which is
                    // a different flag from the one set.
                    if (At(Pc, 1) != 0) fighter.Flags |= BattlingFighterFlags.GuardRequested;
                    else fighter.Flags &= ~BattlingFighterFlags.Guarding;
                    Pc += 2;
                    break;
                default:
                    // Reached only for 0x10 and 0x11.
                    throw new InvalidOperationException(
                        $"Battling script op {op:x2} at {Pc:x8} loops in place " +
                        $"forever (8006fb0c entry 800710e4).");
            }
        }
        throw new InvalidOperationException($"Battling script at {Pc:x8} did not yield.");
    }

    private static void Walk(BattlingFighter actor, int direction)
    {
        // Full stick in an absolute direction. Angles wrap at 4096 here (Steer masks with 0xfff),
        // so 1024 is a quarter turn and 2048 a half.
        actor.StickMagnitude = 240;
        actor.MoveDirection = direction;
        actor.ControlAngle = 0;
    }

    // 800695f8 entry 8006c0a4 / 8006c9a0.
    private static void Steer(BattlingFighter actor, BattlingMatch match)
    {
        // Angle of the actor from the point 0x3f80,0x3f80, wrapped to 0..4095. Angles up to 0x200
        // pick 0xc00 and larger ones pick 0x800. Subtracting the bearing makes the heading
        // relative to it, and the stick is 255 here rather than Walk's 240.
        var betweenAxes = match.Content.Arctangent.Atan2(
            actor.Position.X - 0x3f80,
            actor.Position.Z - 0x3f80) & 0xfff;
        actor.MoveDirection = (betweenAxes <= 0x200 ? 0xc00 : 0x800)
                              - match.State.Bearing;
        actor.StickMagnitude = TextPaletteY;
        actor.ControlAngle = 0;
    }

    /// <summary>
    /// Values other than 0 to 3 do nothing.
    /// </summary>
    private void Action(int action, BattlingMatch match)
    {
        switch (action)
        {
            case 0:
                match.State.Record(BattlingPresentationKind.StopSounds,
                    TextPaletteY, BattlingAnchor.None);
                break;
            case 1:
            {
                Settle(match.First, match);
                // HP fractions are scaled by 256 before dividing. A tie picks 68; for example,
                // 50/100 and 30/60 both give 128.
                var first = (match.First.Hp << 8) / match.First.MaxHp;
                var second = (match.Second.Hp << 8) / match.Second.MaxHp;
                Message = second < first ? 67 : 68;
                break;
            }
            case 2:
                Settle(match.Second, match);
                break;
            case 3:
                // The eye rises with distance but is capped: distance 1000 gives -1000, and
                // distance 2000 gives -1536.
                match.Camera.Eye.Y = Math.Max(-match.State.DistanceXZ, -1536);
                break;
        }
    }

    /// <summary>
    /// Runs up to 20 rounds: snap Y to the terrain, then probe eight offsets from a table of x,z
    /// word pairs at stride 8, each scaled by 192.
    /// </summary>
    private void Settle(BattlingFighter fighter, BattlingMatch match)
    {
        var terrain = match.State.Terrain;
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var height = terrain.Height(fighter.Position, true, out _);
            fighter.Position.Y = height;
            var lowest = height;
            var direction = -1;
            for (var candidate = 0; candidate < 8; candidate++)
            {
                var x = (int)_program.Word(
                    (uint)(0x80091084u + candidate * 8));
                var z = (int)_program.Word(
                    (uint)(0x80091088u + candidate * 8));
                var probe = fighter.Position;
                probe.X += x * 192;
                probe.Z += z * 192;
                var probeHeight = terrain.Height(probe, true, out _);
                // A candidate wins only if its height is more than 64 below the best so far, so
                // small dips are ignored.
                if (probeHeight < lowest - 64)
                {
                    direction = candidate;
                    lowest = probeHeight;
                }
            }
            // Y was just set to height, so this holds exactly when no candidate won. This is why
            // direction is never -1 when it is used below.
            if (lowest >= fighter.Position.Y - 64)
            {
                fighter.Position.Y = terrain.Height(fighter.Position, true, out _);
                break;
            }
            // Moves by the negative of the chosen table offset, then probes again on the next
            // round.
            fighter.Position.X -= (int)_program.Word(
                (uint)(0x80091084u + direction * 8)) * 192;
            fighter.Position.Z -= (int)_program.Word(
                (uint)(0x80091088u + direction * 8)) * 192;
        }
        fighter.GroundHeight = terrain.Height(fighter.Position, true, out _);
        var surface = (uint)terrain.SurfaceClass(fighter.Position.X,
            fighter.Position.Z);
        // The surface class replaces bits 29 and 30 of Flags and leaves the other bits as they
        // were.
        fighter.Flags = (BattlingFighterFlags)(
            ((uint)fighter.Flags & ~(3u << 29)) | (surface << 29));
    }

    // Opcode 0x21. Centre the actors on their one-half point, then move
    // that common pair of positions to the selected Garden spawn.
    private static void Reposition(int spot, BattlingMatch match)
    {
        // Both fighters and the camera eye are shifted by the same spawn-minus-midpoint vector, so
        // their relative XZ layout is kept. For example, X 100 and 300 with spot 0 become
        // 0x4000-100 and 0x4000+100.
        var first = match.First.Position;
        var second = match.Second.Position;
        var camera = match.Camera.Eye;
        var cx = Half(first.X + second.X);
        var cy = Half(first.Y + second.Y);
        var cz = Half(first.Z + second.Z);
        var spawnX = cx;
        var spawnZ = cz;
        // A spot outside 0..3 keeps the midpoint, so only the Y values change.
        switch (spot)
        {
            case 0:
                spawnX = 0x4000;
                spawnZ = 0x4000;
                break;
            case 1:
                spawnX = 0x6000;
                spawnZ = 0x6000;
                break;
            case 2:
                spawnX = 0x2000;
                spawnZ = 0x2000;
                break;
            case 3:
                spawnX = 0x4000;
                spawnZ = 0x2400;
                break;
        }
        // Fighters are placed at Y 0 and the eye at -768. The camera reference is not moved.
        match.First.Position = new BattlingVector(
            first.X - cx + spawnX, 0, first.Z - cz + spawnZ);
        match.Second.Position = new BattlingVector(
            second.X - cx + spawnX, 0, second.Z - cz + spawnZ);
        match.Camera.Eye = new BattlingVector(
            camera.X - cx + spawnX, -768, camera.Z - cz + spawnZ);
    }

    /// <summary>
    /// Integer division truncates toward zero, so -3 gives -1.
    /// </summary>
    private static int Half(int value) => value / 2;

    // 800545f0 entry 80080b18. Moves one divisor-th of the way, rounding
    // the step away from zero.
    public static int Approach(int target, int current, int divisor)
    {
        // Adds divisor-1 in the direction of travel before the truncating divide, so any nonzero
        // distance yields at least one unit and the value reaches the target. For example, 10/4
        // gives 3, 1/4 gives 1 and -10/4 gives -3. A divisor of 1 returns the whole distance.
        var distance = target - current;
        distance = distance >= 0
            ? distance - 1 + divisor
            : distance + 1 - divisor;
        return distance / divisor;
    }

    // 80070e98 entry 8008044c. Clears both computer selectors, sets
    // tutorial mode 7, game kind 5 and no tether; the list is text 66
    // at 112,162 size 42x28 speed 30.
    public void StartTutorial(BattlingMatch match)
    {
        // Clearing both computer selectors leaves neither fighter under computer control during
        // the tutorial.
        match.FirstComputer = match.SecondComputer = 0;
        match.Program = 7;
        match.State.ProgramState = 7;
        match.State.GameKind = 5;
        match.State.Tether = 0;
        List.Initialise(112, 162, 42, 28, 8, TextVramX,
            TextClutEven, TextClutOdd, true);
        List.Enqueue(_messages.Message(66));
        List.Speed = 30;
        // StartLesson, called below, runs Begin again at lesson 9's address, so Pc ends up there.
        Begin(2148077368u, match);
        LessonCursor = 0;
        CameraMode = 0;
        EventState = 0;
        StartLesson(9, match);
    }

    // Lesson 0 is the lesson list with two window rows at y 180; all other
    // lessons use four rows at y 154.
    public void StartLesson(int lesson, BattlingMatch match)
    {
        // Lesson 9 is started by StartTutorial and cannot be reached from the list, which offers
        // lessons 1 to 8.
        LessonList = lesson == 0;
        if (lesson == 0)
        {
            // Only the list plays sound 55 when it starts.
            match.State.Record(BattlingPresentationKind.Sound,
                TextPaletteY, BattlingAnchor.None, 55);
            Window.Lines = 2;
            Window.Y = 180;
        }
        else
        {
            Window.Lines = 4;
            Window.Y = 154;
        }
        // Each lesson restarts from a clean state: the wait is cleared, the pointer is reset, the
        // heat pin is cleared and both fighters are at full HP.
        Begin(_program.Lesson(lesson), match);
        WindowGoalX = WindowX = 160;
        WindowGoalY = WindowY = 109;
        HeatPin = 0;
        match.First.Hp = match.First.MaxHp;
        match.Second.Hp = match.Second.MaxHp;
    }

    public void TutorialFrame(BattlingMatch match, ReadOnlySpan<BattlingPadSample> samples,
        int pressed, int repeat, IFieldTextSource text,
        IFieldWindowSink? sink = null, int buffer = 0)
    {
        // The pointer draws only while moving, on frames where bit 2 of the counter is set (four
        // on, four off), and only when the sink is an overlay.
        if (WindowMoving && (match.State.FrameCounter & 4) != 0 &&
            sink is BattlingOverlay overlay)
            overlay.Pointer(WindowX, WindowY);
        if (LessonList)
        {
            // Repeat bit 0x1000 moves up and 0x4000 moves down, each with sound 30. The cursor
            // wraps between 0 and 7.
            if ((repeat & 0x1000) != 0)
            {
                match.State.Record(BattlingPresentationKind.Sound,
                    TextPaletteY, BattlingAnchor.None, 30);
                LessonCursor--;
            }
            if ((repeat & 0x4000) != 0)
            {
                match.State.Record(BattlingPresentationKind.Sound,
                    TextPaletteY, BattlingAnchor.None, 30);
                LessonCursor++;
            }
            if (LessonCursor >= 8) LessonCursor = 0;
            if (LessonCursor < 0) LessonCursor = 7;
            // The colour cycles through 0..63 in steps of 7 per frame, and the highlight follows
            // the cursor.
            List.Colour((byte)((match.State.FrameCounter * 7) & 63), 192, 16);
            List.SetHighlight(LessonCursor);
            // Confirming starts the chosen lesson and aborts the window before the end-of-lesson
            // check below, so the new script runs this same frame.
            if ((pressed & 0x20) != 0)
            {
                match.State.Record(BattlingPresentationKind.Sound,
                    TextPaletteY, BattlingAnchor.None, 33);
                StartLesson(LessonCursor + 1, match);
                Window.Abort();
            }
        }
        // A zero opcode at Pc sends the script back to the list.
        if (At(Pc) == 0) StartLesson(0, match);
        Step(match, pressed);
        WindowX += Approach(WindowGoalX, WindowX, 4);
        WindowY += Approach(WindowGoalY, WindowY, 4);
        if (LessonList) List.Frame(text, sink, buffer);
        ShowMessage(3);
        // The match update runs after the script, so stick and queue writes made by Step take
        // effect this frame. Camera runs after that so it sees the new positions.
        match.Update(samples);
        Camera(match);
    }

    private void ShowMessage(byte speed)
    {
        // Nothing changes until Message differs from Shown. The window is then aborted and
        // refilled, so a new message replaces any text still being shown.
        if (Message == Shown) return;
        Window.Speed = speed;
        Window.Abort();
        Window.Enqueue(_messages.Message(Message));
        Shown = Message;
    }

    // Victory event: the first fighter is held at one HP and disintegrates
    // while the fade runs, then the results program is requested.
    public void EventFrame(BattlingMatch match, int pressed)
    {
        // Does nothing unless the match state marks an event as running.
        if (!EventRunning) return;
        var first = match.First;
        var state = match.State;
        switch (EventState)
        {
            // Phase 1 keeps emitting sparks every frame until a script op 0x18 moves EventState
            // on.
            case 1:
                Sparks(match);
                break;
            case 2:
                first.Hp = 1;
                Fade = TextPaletteY;
                EventState = 3;
                // Phase 2 pins the first fighter at one HP and starts the fade, then falls into
                // phase 3 in the same frame.
                goto case 3;
            case 3:
                // Phase 3 lasts one frame: it records the volume, then lowers it by 8 before phase
                // 4 raises it by 3 per frame.
                EventState++;
                state.Record(BattlingPresentationKind.MusicVolume, TextPaletteY,
                    BattlingAnchor.None, Fade);
                if (Fade < 0) Fade = 0;
                Fade -= 8;
                Explode(match);
                break;
            case 4:
                Fade += 3;
                // At 256 the fade ends: Fade returns to 255, the result is set to 127 and the
                // results program is requested.
                if (Fade >= 0x100)
                {
                    Fade = TextPaletteY;
                    match.Result = 127; ProgramRequest = 256;
                }
                state.Record(BattlingPresentationKind.MusicVolume, TextPaletteY,
                    BattlingAnchor.None,
                    Fade, 1);
                Explode(match);
                break;
            case 11:
                // Phase 11 records sounds 42, 43 and 44, then drops into the spark loop of phase
                // 1.
                int[] messages = [42, 43, 44];
                foreach (var message in messages)
                    state.Record(BattlingPresentationKind.Sound,
                        TextPaletteY, BattlingAnchor.None, message);
                EventState = 1;
                Sparks(match);
                break;
        }
        // The script steps after the phase logic, so an op 0x18 here overrides the phase chosen
        // above for the next frame.
        Step(match, pressed);
        if (Message != Shown)
        {
            // Unlike ShowMessage, this ends an idle window instead of aborting it. It shows text
            // at speed 1 with two rows at y 180.
            Window.Speed = 1;
            Window.EndIfIdle();
            Window.Enqueue(_messages.Message(Message));
            Window.Lines = 2;
            Window.Y = 180;
            Shown = Message;
        }
        Camera(match);
        // Cancels any walk the script gave the first fighter this frame.
        first.StickMagnitude = 0;
    }

    // The victory event asks the overlay to draw native spark entries
    // later at 800c5d84/800c6188.
    private void Sparks(BattlingMatch match)
    {
        // Three independent timers. Each one counts down per frame and is reloaded with 8 to 23
        // for a non-negative draw once it passes zero. Effect 9 with the timer index is recorded
        // on frames where the timer is odd.
        for (var i = 0; i < 3; i++)
        {
            ref var counter = ref _state.EventTimers[i];
            if (--counter == -1)
                _state.EventTimers[i] =
                    match.State.CosmeticRandom.Next() % 16 + 8;
            if ((_state.EventTimers[i] & 1) != 0)
                match.State.Record(BattlingPresentationKind.Effect, 0,
                    BattlingAnchor.Position, 9, i);
        }
    }

    // Disintegration process 800c5c40 animation/heat writes plus the random
    // overlay at 800c6188.
    private void Explode(BattlingMatch match)
    {
        // Repeats every frame of phases 3 and 4: animation 10 at rate 16, no walking and heat
        // 4096.
        var first = match.First;
        first.AnimationRate = 16;
        first.Animation = 10;
        first.WalkRate = 0;
        first.Heat = 4096;
        first.Flags |= BattlingFighterFlags.LeaveAnimation;
        // On about half the frames, judged by the low bit of a cosmetic draw, effects 11 and 8 are
        // recorded together.
        if ((match.State.CosmeticRandom.Next() & 1) != 0)
        {
            match.State.Record(BattlingPresentationKind.Effect, 0,
                BattlingAnchor.Position, 11);
            match.State.Record(BattlingPresentationKind.Effect, 0,
                BattlingAnchor.Position, 8);
        }
    }

    // 800699c0 entry 8007ffa4: each of the six camera modes rewrites the
    // reference point and eye.
    public void Camera(BattlingMatch match)
    {
        var camera = match.Camera;
        var first = match.First;
        var second = match.Second;
        switch (CameraMode)
        {
            // Mode 0 follows both fighters and records which side the camera ended up on.
            case 0:
                camera.Follow(first.Position, second.Position, match.State.Terrain,
                    match.Content.Arctangent, match.State.StaleWord);
                match.State.CameraSide = camera.Mirrored ? (byte)1 : (byte)0;
                break;
            case 1:
            case 2:
            {
                // Modes 1 and 2 ease the reference toward the first or second fighter, 160 up the
                // Y axis, moving a quarter of the way each frame, with no lift.
                var target = (CameraMode == 1 ? first : second).Position;
                target.Y -= 160;
                CameraLift = 0;
                EaseReference(camera, target, 4);
                break;
            }
            case 3:
            case 4:
            {
                // In modes 3 and 4 the lift is added to the target here and also to the reference
                // inside EaseReference, so it cancels on Y. The reference Y eases toward the body
                // centre itself.
                CameraLift = CameraMode == 3 ? 160 : 128;
                var target = first.BodyCentre;
                target.Y += CameraLift;
                EaseReference(camera, target, 16);
                var lookAngle = first.Facing + 2688;
                // The eye sits 208 units out at facing+2688. The >> 12 divides by 4096, so a sine
                // of 4096 gives the full 208.
                var desiredEye = new BattlingVector(
                    first.Position.X +
                    (BattlingMath.Sin(lookAngle) * 208 >> 12),
                    first.Position.Y - 32 - CameraLift,
                    first.Position.Z +
                    (BattlingMath.Cos(lookAngle) * 208 >> 12));
                EaseEye(camera, desiredEye, 70, match.State);
                // Keep the eye at least 64 units plus the lift above the ground.
                var floor = match.State.Terrain.Height(camera.Eye, false, out _) - 64 - CameraLift;
                // Y is clamped, not eased, so the eye can snap to the floor in one frame.
                if (floor < camera.Eye.Y) camera.Eye.Y = floor;
                break;
            }
            case 5:
            {
                // Mode 5 places reference and eye directly with no easing: 192 and 208 up the Y
                // axis from the second fighter, with the eye 224 out at facing+2304. Modes above 5
                // leave the camera untouched.
                camera.Reference = new BattlingVector(second.Position.X,
                    second.Position.Y - 192, second.Position.Z);
                var angle = second.Facing + 2304;
                camera.Eye = new BattlingVector(
                    camera.Reference.X + (BattlingMath.Sin(angle) * 224 >> 12),
                    second.Position.Y - 208,
                    camera.Reference.Z + (BattlingMath.Cos(angle) * 224 >> 12));
                break;
            }
        }
    }

    /// <summary>
    /// Passes the current CameraLift, which is zero in modes 1 and 2.
    /// </summary>
    private void EaseReference(BattlingCamera camera, BattlingVector target, int divisor)
        => EaseReference(camera, target, divisor, CameraLift);

    // The subtract-one remainder arithmetic is retained on every axis.
    public static void EaseReference(BattlingCamera camera, BattlingVector target,
        int divisor, int lift)
    {
        // Y is compared against the reference plus the lift, so the lift shifts where the
        // reference settles on Y. X and Z ignore it.
        camera.Reference.X += Approach(target.X, camera.Reference.X, divisor);
        camera.Reference.Z += Approach(target.Z, camera.Reference.Z, divisor);
        camera.Reference.Y += Approach(target.Y,
            camera.Reference.Y + lift, divisor);
    }

    // 800c44c8 / 800c4d08: eases the eye toward the target and slides the
    // step along walls.
    public static void EaseEye(BattlingCamera camera, BattlingVector target,
        int divisor, BattlingMatchState state)
    {
        // The per-axis steps are computed first. WallSlide may rewrite the step through ref before
        // it is added, so the eye slides along walls instead of passing through them.
        var proposed = new BattlingVector(
            Approach(target.X, camera.Eye.X, divisor),
            Approach(target.Y, camera.Eye.Y, divisor),
            Approach(target.Z, camera.Eye.Z, divisor));
        BattlingTerrain.WallSlide(camera.Eye, ref proposed,
            0x3d00, state.StaleWord);
        camera.Eye.X += proposed.X;
        camera.Eye.Y += proposed.Y;
        camera.Eye.Z += proposed.Z;
    }
}
