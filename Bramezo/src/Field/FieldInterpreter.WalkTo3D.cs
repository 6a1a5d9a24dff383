namespace Bramezo.Field;

public sealed partial class FieldInterpreter
{
    // -- the walk-to point beside the walk-to box at 0x97954 ----------------------------------

    /// <summary>
    /// The walk-to forms with a height: 0x4c/0x4d walk to an absolute point and 0x50/0x51 to a
    /// point offset from the recorded start cell, as 0x4a/0x4b and 0x4e/0x4f do in the plane. The
    /// operands are X at 1, Z at 3 and Y at 5 under the mode byte at 7 (masks 0x80, 0x40, 0x20),
    /// and the counted forms take their count at 8.
    /// </summary>
    private void RegisterWalkTo3D()
    {
        Register(0x4c, vm =>
        {
            vm.Entity.Current.Flags &= ~0x1800000u;
            vm.Entity.Current.State = 0xffff;
            if (vm.WalkTo3D(Unlimited))
                vm.Advance(8);
        });
        Register(0x4d, vm =>
        {
            vm.Entity.Current.Flags &= ~0x1800000u;
            if (vm.Entity.Current.State == 0xffff)
                vm.Entity.Current.State = (ushort)vm.ImmediateOrVariable(8);
            if (vm.WalkTo3D(vm.ImmediateOrVariable(8)))
                vm.Advance(10);
        });
        Register(0x50, vm =>
        {
            vm.WalkFrom(1);
            vm.Entity.Current.State = 0xffff;
            if (vm.WalkTo3D(Unlimited))
                vm.Advance(8);
        });
        Register(0x51, vm =>
        {
            vm.WalkFrom(1);
            if (vm.Entity.Current.State == 0xffff)
                vm.Entity.Current.State = (ushort)vm.ImmediateOrVariable(8);
            if (vm.WalkTo3D(vm.ImmediateOrVariable(8)))
                vm.Advance(10);
        });
    }

    /// <summary>
    /// WalkTo with the height taken into the distance: the actor heads for the point in the plane
    /// and arrives only once the point, height included, lies within the tolerance. Mode 1 (from
    /// WalkFrom) offsets the point from the recorded start cell.
    /// </summary>
    private bool WalkTo3D(int arrival)
    {
        FieldScriptEntity e = Entity;
        FieldActor actor = Host.Actor(Actor);
        FieldScriptSlot slot = e.Current;

        int tolerance = WalkTolerance(e, actor);

        Fixed3 here = Host.ActorPosition(Actor);
        int tx = (short)(here.X >> 16), ty = (short)(here.Y >> 16), tz = (short)(here.Z >> 16);
        int mode = U8(7);
        int x = Operand(1, mode, 0x80), z = Operand(3, mode, 0x40), y = Operand(5, mode, 0x20);
        if ((slot.Flags >> 23 & 3) == 1)
        {
            x += actor.Step.X;
            y += actor.Step.Y;
            z += actor.Step.Z;
        }

        int dx = x - tx, dy = y - ty, dz = z - tz;
        // The components are cut to 16 bits before squaring, as Root does in the plane.
        int distance = Battling.BattlingMath.SquareRoot0((short)dx * (short)dx + (short)dy * (short)dy + (short)dz * (short)dz);
        return WalkToward(e, actor, slot, dx, dz, tolerance < distance, arrival);
    }
}
