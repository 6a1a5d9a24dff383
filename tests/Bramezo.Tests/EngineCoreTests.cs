/*
 * Tests engine pieces one at a time, mostly CommandExecutor, plus sequences, rosters, rasters,
 * video frames, overlays and the install default. Rules records every command in Tally.Ran before
 * acting and nests child commands through the executor it is handed. The order and length of Ran
 * therefore show which commands reached the rules. Bindings maps flow JSON onto Tally fields for
 * the synchronous decision test.
 */
using System.Numerics;
using System.Text.Json;
using CalnoDex.Combat;
using CalnoDex.Display;
using CalnoDex.Flow;
using CalnoDex.Host;
using CalnoDex.Imaging;
using CalnoDex.Install;
using CalnoDex.Media;
using CalnoDex.Party;

namespace Bramezo.Tests;

public class EngineCoreTests
{
    private sealed class Tally
    {
        public readonly List<int> Ran = [];
        public int Value;
        public bool Eligible, Big;
    }

    /// <summary>Command n runs n children of command 0; a negative command fails.</summary>
    private sealed class Rules : ICombatRules<Tally, int>
    {
        /// <summary>
        /// A refused negative command still appears in Ran. A positive command runs that many
        /// children of command 0, which record themselves and nothing more. The first failing child
        /// result is returned as it is.
        /// </summary>
        public CommandResult Execute(Tally world, in int command, CommandExecutor<Tally, int> executor)
        {
            world.Ran.Add(command);
            if (command < 0) return new CommandResult(false, "refused");
            for (var i = 0; i < command; i++)
                if (executor.ExecuteChild(world, 0) is { Succeeded: false } failed) return failed;
            return CommandResult.Success;
        }
    }

    private sealed class Bindings : IFlowBindings<Tally, int>
    {
        public Action<Tally> BindEffect(JsonElement effect)
        {
            var add = effect.GetProperty("add").GetInt32();
            return world => world.Value += add;
        }

        /// <summary>
        /// A condition naming big reads Big; any other condition, such as the top-level ok check,
        /// reads Eligible.
        /// </summary>
        public Predicate<Tally> BindCondition(JsonElement condition) =>
            condition.TryGetProperty("big", out _) ? world => world.Big : world => world.Eligible;
    }

    // Job 63
    [Fact]
    public void StagedCommandRunsOnceCommittedAndAnInterruptedOneIsCancelled()
    {
        var executor = new CommandExecutor<Tally, int>(new Rules());
        var world = new Tally();

        Assert.Equal(1, executor.Stage(2));
        Assert.True(executor.HasPending);
        executor.CommitPending();
        Assert.True(executor.Execute(world).Succeeded);
        Assert.Equal([2, 0, 0], world.Ran);
        Assert.Throws<InvalidOperationException>(() => executor.Stage(1)); // not finished yet
        executor.Finish();
        Assert.Equal(CommandPhase.Resolved, executor.Phase);

        Assert.Equal(2, executor.Stage(5));
        // The first interrupt cancels the pending command, and a second call returns false. The
        // commit then marks it Cancelled, and Execute succeeds without calling the rules.
        Assert.True(executor.InterruptPending());
        Assert.False(executor.InterruptPending());
        executor.CommitPending();
        Assert.Equal(CommandPhase.Cancelled, executor.Phase);
        Assert.True(executor.Execute(world).Succeeded);
        Assert.Equal(3, world.Ran.Count); // the rules never saw command 5
        executor.Finish();

        // Rules refuses a negative command, so the executor ends Failed and keeps the rules'
        // message as Error.
        executor.Stage(-1);
        executor.CommitPending();
        Assert.False(executor.Execute(world).Succeeded);
        Assert.Equal((CommandPhase.Failed, "refused"), (executor.Phase, executor.Error));
    }

    [Fact]
    public void OneSequenceSharesABudgetOf256Steps()
    {
        var executor = new CommandExecutor<Tally, int>(new Rules());
        // Command 256 passes with its 256 child executions, but 257 fails, so the limit of the
        // shared budget lies between them.
        Assert.True(executor.ExecuteImmediate(new Tally(), 256).Succeeded);
        Assert.False(executor.ExecuteImmediate(new Tally(), 257).Succeeded);

        var world = new Tally();
        // The second step's predicate returns false, so command 7 is skipped. Command 1 records 1
        // and its child 0, then -1 is refused, which ends the list before command 3.
        CommandStep<Tally, int>[] steps = [new(1), new(7, _ => false), new(-1), new(3)];
        Assert.Equal("refused", executor.ExecuteSteps(world, steps).Error);
        Assert.Equal([1, 0, -1], world.Ran); // the skipped step never ran, and the failure ended the list
    }

    [Fact]
    public void SynchronousDecisionTakesTheFirstMatchingEdge()
    {
        using var document = JsonDocument.Parse("""
            {"id":"d","entry":"a","when":{"ok":true},"enter":[{"add":1}],"on_end":[{"add":1000}],"nodes":{
              "a":{"transitions":[{"automatic":true,"when":{"big":true},"effects":[{"add":10}],"to":"b"},
                                  {"automatic":true,"end":"complete"}]},
              "b":{"transitions":[{"automatic":true,"effects":[{"add":100}],"end":"complete"}]}}}
            """);
        // Compiles the flow into a function that runs it to completion in one call. The top-level
        // when gates entry, enter runs first, and on_end runs once an end is reached.
        var decide = CommandExecutor<Tally, int>.CompileSynchronous(document.RootElement, new Bindings());

        var ineligible = new Tally();
        Assert.False(decide(ineligible).Succeeded);
        Assert.Equal(0, ineligible.Value);
        var plain = new Tally { Eligible = true };
        Assert.True(decide(plain).Succeeded);
        // Plain: enter adds 1, the big edge is passed over for the direct end, and on_end adds
        // 1000, giving 1001.
        Assert.Equal(1001, plain.Value);
        var big = new Tally { Eligible = true, Big = true };
        Assert.True(decide(big).Succeeded);
        // Big: 1 + 10 on the edge to b + 100 in b + 1000 at the end = 1111. The first matching
        // edge wins over the later unconditional one.
        Assert.Equal(1111, big.Value);

        using var loop = JsonDocument.Parse("""{"id":"l","entry":"a","nodes":{"a":{"transitions":[{"automatic":true,"to":"a"}]}}}""");
        // A node that loops to itself never ends, so the call returns a failure mentioning the
        // budget instead of hanging.
        Assert.Contains("budget", CommandExecutor<Tally, int>.CompileSynchronous(loop.RootElement, new Bindings())(new Tally()).Error);
        using var waiting = JsonDocument.Parse("""{"id":"w","entry":"a","nodes":{"a":{"transitions":[{"automatic":false,"end":"complete"}]}}}""");
        // A transition that is not automatic cannot be taken within one call, so compiling it
        // throws.
        Assert.Throws<ArgumentException>(() => CommandExecutor<Tally, int>.CompileSynchronous(waiting.RootElement, new Bindings()));
    }

    [Fact]
    public void CommandSequencePlaysOneActionPerAcknowledgedReceipt()
    {
        var sequence = new CommandSequence<int>();
        var plan = new List<int> { 4, 9 };
        sequence.Begin(ref plan);
        Assert.Empty(plan); // the caller gets the old, cleared list back

        Assert.True(sequence.Advance());
        Assert.Equal(4, sequence.Current);
        Assert.False(sequence.Advance()); // held until played
        // Acknowledge accepts only a receipt equal to Requested; one off is refused and the action
        // stays unplayed.
        Assert.False(sequence.Acknowledge(sequence.Requested + 1));
        Assert.True(sequence.Acknowledge(sequence.Requested));
        Assert.True(sequence.Advance());
        Assert.Equal(9, sequence.Current);
        sequence.Acknowledge(sequence.Requested);
        Assert.False(sequence.Advance());
        Assert.Equal(SequencePhase.Complete, sequence.Phase);
    }

    private sealed record Member(string Id);

    // Job 64
    [Fact]
    public void RosterMovesMembersBetweenActiveAndInactive()
    {
        // At most two members can be active. Members are keyed by Id, so a second member with Id b
        // is refused.
        var roster = new Roster<string, Member>(2, member => member.Id);
        foreach (var id in new[] { "a", "b", "c" }) roster.AddInactive(new Member(id));
        Assert.Throws<InvalidOperationException>(() => roster.AddInactive(new Member("b")));

        roster.SetActive(["a", "b"]);
        // SetActive replaces the whole active list in the given order. Member b, left out of the
        // new list, goes back to the inactive list.
        roster.SetActive(["c", "a"]);
        Assert.Equal(["c", "a"], roster.Active.Select(member => member.Id));
        Assert.Equal(["b"], roster.Inactive.Select(member => member.Id));

        Assert.Throws<ArgumentException>(() => roster.SetActive(["b", "b"]));
        Assert.Equal(2, roster.Active.Count); // a refused party changes nothing
        // Activating a member that is already active returns false. Activating b while both active
        // places are taken throws.
        Assert.False(roster.Activate("a"));
        Assert.Throws<InvalidOperationException>(() => roster.Activate("b"));
        Assert.True(roster.Deactivate("c"));
        Assert.True(roster.Activate("b"));
        Assert.Throws<KeyNotFoundException>(() => roster.Deactivate("z"));
    }

    // Job 65
    [Fact]
    public void RasterCopiesClipAndSurviveOverlap()
    {
        var image = new RasterImage(3, 3);
        for (var y = 0; y < 3; y++)
            for (var x = 0; x < 3; x++)
                image.SetPixel(x, y, new Rgba32((byte)(10 * y + x), 0, 0));

        // Copying downward within one image must read each row before it is overwritten.
        image.CopyFrom(image, 0, 0, 3, 2, 0, 1);
        // Red is 10y + x, and rows 0 and 1 move to rows 1 and 2, so column 0 reads 0, 0, 10.
        // Copying from the top down would have overwritten row 1 first and left row 2 at 0.
        Assert.Equal([0, 0, 10], Enumerable.Range(0, 3).Select(y => (int)image.Pixel(0, y).Red));

        var piece = image.Region(2, 1, 2, 2); // the right half lies outside and stays zero
        Assert.Equal(new Rgba32(2, 0, 0), piece.Pixel(0, 0));
        Assert.Equal(default, piece.Pixel(1, 0));
        Assert.Throws<ArgumentException>(() => image.CopyFrom(new RasterImage(1, 1, RasterFormat.Luminance8), 0, 0, 1, 1));

        var grey = new RasterImage(1, 1, RasterFormat.Luminance8);
        grey.SetPixel(0, 0, new Rgba32(5, 90, 40));
        // The grey format stores one value, here taken from the green channel, and reads it back
        // in all three colour channels.
        Assert.Equal(new Rgba32(90, 90, 90), grey.Pixel(0, 0));
    }

    [Fact]
    public void VideoFrameConvertsBt601ToRgb()
    {
        var frame = new Mpeg2VideoFrame(2, 2);
        frame.Luma[1] = 235;
        frame.ChromaBlue[0] = frame.ChromaRed[0] = 128;
        var rgb = new byte[12];
        // Two by two pixels at three bytes each fill the 12-byte buffer. The second pixel's luma
        // of 235 with neutral chroma 128 comes out white, 235 being the BT.601 white level.
        frame.WriteRgb(rgb);
        Assert.Equal([130, 130, 130, 255, 255, 255], rgb[..6]);
    }

    // Job 66
    [Fact]
    public void OverlayLayerRecordsItsCommandsInOrder()
    {
        var layer = new OverlayLayer();
        var red = new Rgba32(255, 0, 0);
        layer.Rect(1, 2, 3, 4, red);
        layer.Sprite("atlas", 0, 0, 8, 8, 10, 10, 16, 16);
        layer.TexturedQuad("atlas", new Vector2[4], new Vector2[4], new Vector4(0.5f));
        layer.Text("font", "Hi", 5, 6, 8, red, centerAlign: true);

        Assert.Equal(new OverlayRectCommand(1, 2, 3, 4, red), layer.Commands[0]);
        // A sprite drawn without a tint records Vector4.One. The quad's single colour argument is
        // copied to each of its four corners.
        Assert.Equal(Vector4.One, Assert.IsType<OverlaySpriteCommand>(layer.Commands[1]).Tint);
        Assert.All(Assert.IsType<OverlayQuadCommand>(layer.Commands[2]).Colours, colour => Assert.Equal(new Vector4(0.5f), colour));
        Assert.True(Assert.IsType<OverlayTextCommand>(layer.Commands[3]).CenterAlign);
        layer.Clear();
        Assert.Empty(layer.Commands);
    }

    /// <summary>A title that installs from one disc only, taking the interface's multi-disc default.</summary>
    private sealed class SingleDiscApp : IGameApp
    {
        public readonly List<string> Installed = [];
        public GameAppDescriptor Descriptor => null!;
        public bool IsInstalled(string installRoot, string cliDiscPath, out string failure) { failure = ""; return false; }
        public string InstallFromDisc(string installRoot, string discPath, IInstallHost host, Action<string>? progress)
        {
            Installed.Add(discPath);
            return installRoot;
        }
        public void Start(IGameHost host, string installRoot, string cliDiscPath) { }
        public void Process(double delta) { }
        public void PhysicsProcess(double delta) { }
        public bool HandleInputAction(string action) => false;
        public bool HandleRawKey(int key) => false;
        public void Dispose() { }
    }

    // Job 68
    [Fact]
    public void MultiDiscInstallDefaultsToTheFirstDisc()
    {
        var app = new SingleDiscApp();
        // SingleDiscApp does not declare InstallFromDiscs, so the interface's default member is
        // reachable only through this IGameApp-typed variable.
        IGameApp title = app;
        Assert.Equal("root", title.InstallFromDiscs("root", ["one.bin", "two.bin"], null!, null));
        // An empty disc list still installs, passing an empty disc path.
        title.InstallFromDiscs("root", [], null!, null);
        Assert.Equal(["one.bin", ""], app.Installed);
    }
}
