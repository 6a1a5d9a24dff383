/*
 * Builds a four-bit TIM image byte by byte, runs it through Ps1Tim.Parse and Decode, and checks
 * each pixel's palette lookup. It then compiles small JSON flows into FlowProgram instructions and
 * steps through them with a local interpreter. Walk keeps the program counter in the caller. A
 * test can therefore stop at a wait, change the World that the bound effects and conditions share,
 * and resume from the same place.
 */
using System.Buffers.Binary;
using System.Text.Json;
using CalnoDex.Flow;
using CalnoDex.Imaging;
using CalnoDex.PS1;

namespace Bramezo.Tests;

public class CoreTests
{
    [Fact]
    public void FourBitTimDecodesThroughItsClut()
    {
        // Header, a 16-entry CLUT block, then a 4x1 pixel block (one 16-bit word = four nibbles).
        var data = new byte[8 + 12 + 32 + 12 + 2];
        // The CLUT block starts after the eight-byte header. Its 32-bit length counts the 12-byte
        // block header plus 16 two-byte entries.
        BinaryPrimitives.WriteUInt32LittleEndian(data, 0x10);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), 8); // 4 bpp with a CLUT
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(8), 12 + 32);
        // The CLUT is 16 entries wide and one row tall. Its colour data begins at offset 20, so
        // entry n sits at 20 + 2n.
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(18), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(20 + 2), 0x001F); // entry 1: red
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(20 + 4), 0x7C00); // entry 2: blue
        // The pixel block follows at 8 + 44 = 52. Its width counts 16-bit words, so a width of 1
        // holds four 4-bit pixels, which is why the decoded image is 4 wide.
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(52), 12 + 2);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(60), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(62), 1);
        data[64] = 0x21; // pixel 0 -> entry 1, pixel 1 -> entry 2
        // The second byte supplies pixels 2 and 3, both index 0.
        data[65] = 0x00;

        RasterImage image = Ps1Tim.Parse(data).Decode();

        Assert.Equal((4, 1), (image.Width, image.Height));
        Assert.Equal(new Rgba32(255, 0, 0), image.Pixel(0, 0));
        Assert.Equal(new Rgba32(0, 0, 255), image.Pixel(1, 0));
        Assert.Equal(default, image.Pixel(2, 0)); // colour 0 is transparent
    }

    /// <summary>
    /// These eight bytes hold only a header with no blocks after it, so parsing runs out of data.
    /// </summary>
    [Fact]
    public void TruncatedTimIsRejected() =>
        Assert.Throws<InvalidDataException>(() => Ps1Tim.Parse(new byte[] { 0x10, 0, 0, 0, 0, 0, 0, 0 }));

    private sealed class World
    {
        public int Value;
        public bool Ready;
    }

    private sealed class Bindings : IFlowBindings<World, int>
    {
        public Action<World> BindEffect(JsonElement effect)
        {
            var add = effect.GetProperty("add").GetInt32();
            return world => world.Value += add;
        }

        /// <summary>
        /// The condition JSON is ignored; every bound condition just reads Ready.
        /// </summary>
        public Predicate<World> BindCondition(JsonElement condition) => world => world.Ready;
    }

    private const string Waiting = """
        {"id":"e","entry":"a","nodes":{
          "a":{"transitions":[{"automatic":true,"when":{"ready":true},"effects":[{"add":5}],"to":"b"}]},
          "b":{"transitions":[{"automatic":true,"effects":[{"add":1}],"end":"done"}]}}}
        """;

    /// <summary>Walks a compiled program the way its encoding reads, until it ends or waits.</summary>
    private static FlowOperation Walk(FlowProgram<World, int> program, World world, ref int pc)
    {
        // Jumps and effects loop without returning. A wait moves pc past itself before returning,
        // so pc - 1 names the wait and the next call resumes after it. Any other operation returns
        // with pc still on it.
        while (true)
        {
            var instruction = program[pc];
            switch (instruction.Operation)
            {
                case FlowOperation.Jump: pc = instruction.Argument; break;
                // A true condition falls through to the next instruction; a false one jumps to the
                // argument.
                case FlowOperation.Branch: pc = instruction.Condition!(world) ? pc + 1 : instruction.Argument; break;
                case FlowOperation.Effect: instruction.Effect!(world); pc++; break;
                case FlowOperation.Wait: pc++; return FlowOperation.Wait;
                default: return instruction.Operation;
            }
        }
    }

    [Fact]
    public void ConditionalNodeWaitsOnItsSignalThenRunsToItsEnd()
    {
        using var document = JsonDocument.Parse(Waiting);
        var program = FlowProgram<World, int>.Compile(document.RootElement, new Bindings(), waitSignal: 2);
        var world = new World();
        var pc = 0;

        // Ready is false, so the guarded transition cannot fire and the walk stops at the wait.
        // That wait's argument is the signal passed to Compile.
        Assert.Equal(FlowOperation.Wait, Walk(program, world, ref pc));
        Assert.Equal(2, program[pc - 1].Argument);
        Assert.Equal(0, world.Value);

        world.Ready = true;
        // With Ready set, the resumed walk adds 5 on the way to b and 1 before ending, giving 6.
        Assert.Equal(FlowOperation.End, Walk(program, world, ref pc));
        Assert.Equal(6, world.Value);
        Assert.Equal(new FlowEndReason("done"), program[pc].EndReason);
        Assert.Equal(3, program.SignalCount);
    }

    [Fact]
    public void FlowCompileRejectsWhatWouldBlockForever()
    {
        using var document = JsonDocument.Parse(Waiting);
        // A conditional node needs the state-change signal to wait on.
        Assert.Throws<ArgumentException>(() => FlowProgram<World, int>.Compile(document.RootElement, new Bindings()));
        // A transition to a node missing from the nodes map is also refused at compile time.
        using var unknown = JsonDocument.Parse("""{"entry":"a","nodes":{"a":{"transitions":[{"automatic":true,"to":"z"}]}}}""");
        Assert.Throws<ArgumentException>(() => FlowProgram<World, int>.Compile(unknown.RootElement, new Bindings()));
    }
}
