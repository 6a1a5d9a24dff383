namespace Bramezo;

public static partial class WorldMapCutsceneRoutines
{
    /// <summary>
    /// A task whose routines the set-ups register but whose conversion this program lacks. It is
    /// known by its routine pair, so the set-up still registers it in order; running it fails as
    /// an unknown pair fails in <see cref="Task"/>.
    /// </summary>
    public abstract class UnconvertedTask(uint init, uint update) : IWorldMapTask
    {
        public uint InitRoutine { get; } = init;
        public uint UpdateRoutine { get; } = update;

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot) => throw Unconverted();

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot) => throw Unconverted();

        private NotSupportedException Unconverted() =>
            new($"World-map task {InitRoutine:x8}/{UpdateRoutine:x8} (registered by a cutscene set-up, 80097718) is not converted.");
    }

    /// <summary>The camera that follows the leading ship.</summary>
    public sealed class FollowingCamera() : UnconvertedTask(0x8007C724, 0x8007C7D8)
    {
        public static readonly FollowingCamera Instance = new();
    }

    /// <summary>The ship the others follow.</summary>
    public sealed class LeadShip() : UnconvertedTask(0x8007CC6C, 0x8007CD20)
    {
        public static readonly LeadShip Instance = new();
    }

    /// <summary>The ships riding the waves: the escort, the three sinking ones and the steady one,
    /// each its own routine pair.</summary>
    public sealed class WaveShip : UnconvertedTask
    {
        public static readonly WaveShip Escort = new(0x8007CE84, 0x8007CF18);
        public static readonly WaveShip Sinking1 = new(0x8007D078, 0x8007D110);
        public static readonly WaveShip Sinking2 = new(0x8007D228, 0x8007D2B8);
        public static readonly WaveShip Sinking3 = new(0x8007D414, 0x8007D4A4);
        public static readonly WaveShip Steady = new(0x8007D600, 0x8007D690);

        private WaveShip(uint init, uint update) : base(init, update) { }
    }

    /// <summary>The ship that rises out of the sea.</summary>
    public sealed class RisingShip() : UnconvertedTask(0x8007D774, 0x8007D7FC)
    {
        public static readonly RisingShip Instance = new();
    }

    /// <summary>The command sequencer of 8008032c.</summary>
    public sealed class Sequencer() : UnconvertedTask(0x8008032C, 0x80080370)
    {
        public static readonly Sequencer Instance = new();
    }

    /// <summary>A scripted body: each init names its own script, and all share <see cref="ScriptUpdate"/>.</summary>
    public sealed class Script : UnconvertedTask
    {
        private Script(uint init) : base(init, ScriptUpdate) { }

        public static Script Of(uint init) => new(init);
    }
}
