namespace Bramezo;

// A task driven by the world-map task tick. The slot loop (OverlayTaskServices.TickSlots) supplies its
// state, scratch, owner and children on the slot; a target supplies its
// world position and takes messages.
public interface IWorldMapTask
{
    /// <summary>
    /// Both methods return a short to the slot loop.
    /// </summary>
    short Init(WorldMapCutscene map, WorldMapTaskSlot slot);
    short Update(WorldMapCutscene map, WorldMapTaskSlot slot);
}

/// <summary>
/// A target exposes only X and Z, with no height; Send reports back with a bool.
/// </summary>
public interface IWorldMapTaskTarget
{
    int X { get; }
    int Z { get; }
    bool Send(int message);
}
