namespace Bramezo;

public static partial class WorldMapCutsceneRoutines
{
    /// <summary>
    /// The table director of 8007c36c: it plays the phases and frame counts of its two tables as
    /// the script and sequence directors play theirs. Phase 1 waits out the count and takes the
    /// next entry, phase 64 ends the map; the phases that act on other tasks are not converted.
    /// </summary>
    public sealed partial class Director : IWorldMapTask
    {
        public static readonly Director Instance = new();

        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            // Entry 0 is taken at once, so the first Update runs its phase.
            slot.Word(80, 0);
            Take(map, slot);
            return 1;
        }

        public short Update(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            switch (slot.Phase)
            {
                case 0:
                    return 1;
                case 1:
                    // A count of n returns for n updates and takes the next entry on the one after.
                    if (--slot.Frames >= 0) return 1;
                    Take(map, slot);
                    return 1;
                case 64:
                    map.Enabled = 0;
                    map.ExitCode = 0;
                    slot.Phase = 0;
                    return 1;
                default:
                    throw new NotSupportedException($"World-map director 8007c3b8 phase {slot.Phase} is not converted.");
            }
        }
    }
}
