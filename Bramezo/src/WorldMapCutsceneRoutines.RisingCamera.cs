namespace Bramezo;

public static partial class WorldMapCutsceneRoutines
{
    public sealed partial class RisingCamera : IWorldMapTask
    {
        /// <summary>
        /// Starts the camera as the storm camera starts its own, whose update this one's mirrors:
        /// the draw form that lets the look follow, a shake range whose whole part Tremble divides
        /// by, the target on the focus, and message 1 queued so the first update sets the view.
        /// </summary>
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot) => StormCamera.Start(map, slot);
    }
}
