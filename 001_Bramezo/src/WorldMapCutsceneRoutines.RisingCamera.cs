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
        public short Init(WorldMapCutscene map, WorldMapTaskSlot slot)
        {
            map.DrawForm = 0;
            // 4096 is a whole unit of shake range, which shakes by random % 1 - 0, not at all.
            slot.Word(124, 4096);
            map.CentreY = 120;
            for (int axis = 0; axis < 3; axis++) map.Target[axis] = map.Position[axis] = map.Focus[axis];
            slot.Message = 1;
            slot.Phase = 0;
            return 1;
        }
    }
}
