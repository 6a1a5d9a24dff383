using System;

namespace Bramezo.Field;

public sealed partial class FieldInterpreter
{
    /// <summary>
    /// A pose with Flags4 bit 0x1000000 and Flags0 bit 0x10000 clear pins both clips to 2.
    /// Otherwise Flags4 bit 0x200000 restores the walk clip. A clip that already matches returns
    /// early, so the host hears of no change.
    /// </summary>
    private void StoppedAnimation(int index)
    {
        FieldScriptEntity e = Entities[index];
        FieldActor actor = Host.Actor(index);
        if ((e.Flags4 & 0x1000000) != 0 && (e.Flags0 & 0x10000) == 0)
        {
            if (actor.Animation == 2 && actor.WalkAnimation == 2)
                return;
            actor.WalkAnimation = 2;
            actor.Animation = 2;
            Host.ActorChanged(index, ActorChange.Animation);
            return;
        }
        if ((e.Flags4 & 0x200000) != 0 && actor.Animation != actor.WalkAnimation)
        {
            actor.Animation = actor.WalkAnimation;
            PlayAnimation(index);
        }
    }

    /// <summary>
    /// One locomotion tick. It picks the clip speed, builds the step from heading plus collision
    /// motion, then clips it to the zone and surface. A turned or idle frame drops the whole step.
    /// Motion40 is always consumed.
    /// </summary>
    private void Walk(int index)
    {
        FieldScriptEntity e = Entities[index];
        FieldActor actor = Host.Actor(index);

        // Settle the locomotion state the step consumes.
        if ((e.Flags0 & 0x1000000) != 0)
        {
            actor.Motion40 = default;
            return;
        }
        int direction = actor.Direction;
        int speed = 1;
        // The && terms bind looser than ^, so InvertRunButton flips the read button. With it set,
        // a released button runs, but only on a tick where player control ran.
        if ((e.Flags0 & 0x4000) != 0 && ((Host.Buttons & 0x00400000) != 0) ^ Host.InvertRunButton && Host.PlayerControlTicked)
            speed = 2;
        // With bits 0x1800 set, a current clip of 1 or 2 wins over the run choice.
        if ((e.Flags0 & 0x1800) != 0 && actor.Animation != speed && actor.Animation is 1 or 2)
            speed = actor.Animation;
        // This counts down only from 9 upward, so this path never takes it below 8.
        if (actor.Counter3 >= 9)
            actor.Counter3--;

        // Leftover collision motion, or StillCheck returning 0, keeps the idle branch from halting
        // the actor.
        bool blocked = actor.Motion40 != default || StillCheck(index) != -1;
        Fixed3 step = default;
        bool turned = false;
        // The idle heading plays no clip, so it halts before the step is built.
        bool idle = (direction & 0x8000) != 0 && !blocked
            && (e.Flags0 & (0x02000000 | 0x40000 | 0x1000)) == 0;
        if (!idle)
        {
            if ((direction & 0x8000) == 0)
            {
                Fixed3 raw = ModelVelocity(index, direction);
                actor.ObjectC = raw.X;
                actor.Object14 = raw.Z;
                Host.FaceDirection(index, direction);
                step = new Fixed3(raw.X + actor.Motion40.X, actor.Lift + actor.Motion40.Y, raw.Z + actor.Motion40.Z);
                actor.Direction106 = (ushort)direction;
            }
            else
            {
                step = actor.Motion40;
            }

            int heading = (direction & 0x8000) == 0 ? direction : actor.Direction106 & 0xFFF;
            // The || short-circuits, so SurfaceStep never sees, or rewrites, a step that already
            // left the zone.
            turned = !InsideZone(index, step) || SurfaceStep(index, ref step, heading) == -1;
        }

        if (idle)
        {
            speed = actor.IdleAnimation;
            actor.Direction |= 0x8000;
        }
        if (idle | turned)
        {
            // Stillness, a turn, or 8008c6a8 dropping the step into a hole:
            // the kernel zeroes the resident velocity 8008b9b4, only this
            // copy, so the turned or idle frame also discards the remainder
            // of its collision motion.
            actor.Fall = 65536;
            actor.Motion40 = default;
            step = default;
            actor.ObjectC = 0;
            actor.Object14 = 0;
            actor.Direction106 |= 0x8000;
        }
        e.Flags4 &= unchecked((uint)~0x5000);

        // ActorUpdate's closing clip-state choice.
        if ((e.Flags0 & 0x00000800) != 0)
        {
            if (Host.LaunchEnabled == 0)
            {
                Fixed3 position = actor.ModelPosition;
                // The integer part of the model's Y is compared with Ground; only an actor off the
                // ground gets a model speed.
                bool rising = (position.Y >> 16) != actor.Ground;
                // The kernel stores the product in a halfword.
                actor.ModelSpeed = rising ? (short)((short)(actor.Model82 * (speed == 2 ? 96 : 48))) : 0;
            }
            // LaunchAnimation replaces the clip whether or not the speed was written.
            speed = Host.LaunchAnimation;
        }
        else
        {
            if ((actor.Direction & 0x8000) != 0)
                speed = actor.IdleAnimation;
            if ((Material(index) & 0x00200000) != 0)
            {
                // An idle actor already on clip 6 over this material raises Flags4 bit 0x1000 for
                // this frame.
                if ((actor.Direction & 0x8000) != 0 && actor.Animation == 6)
                    e.Flags4 |= 0x1000;
                speed = 6;
            }
        }

        ApplyWalkAnimation(index, actor, e.Flags0, speed);
        // The arithmetic shift floors, so an X of -3 halves to -2. Y keeps its full value.
        if ((actor.Material & 0x100) != 0)
            step = step with { X = step.X >> 1, Z = step.Z >> 1 };
        actor.Velocity = step;
        actor.Motion40 = default;
        Host.ActorChanged(index, ActorChange.Direction);
    }

    // 80023e9c: the heading's step, sized by the clip speed (+0x76), by a
    // rig's nose, or in proportion to the model rate (+0xac).
    private Fixed3 ModelVelocity(int index, int direction)
    {
        FieldScriptEntity e = Entities[index];
        FieldActor actor = Host.Actor(index);
        int angle = direction & 0xFFF;
        int magnitude, vx, vz;
        // Three sizes of step. The base is 0x40000. With Flags4 bit 0x2000 it doubles to 0x80000,
        // or is taken from a rig. Otherwise it is paced by the model rate.
        if ((e.ObjectFlags & 0x40) == 0)
        {
            magnitude = 0x40000;
        }
        else if ((e.Flags4 & 0x2000) != 0)
        {
            if ((e.Flags4 & 0x20000) != 0)
            {
                // Bits 13..15 of +0x12c pick one of eight rigs, whose nose words give the step.
                int a = (int)(e.Flags12C >> 13) & 7;
                // The negated word moves to the high half. The mask then only clears bits the
                // shift already left zero, and Y stays 0.
                return new Fixed3(-Host.RigWord(a, 0x128) << 16 & unchecked((int)0xFFFFF000),
                    0, -Host.RigWord(a, 0x130) << 16 & unchecked((int)0xFFFFF000));
            }
            magnitude = 0x80000;
        }
        else
        {
            if ((e.Flags4 & 0x80000) != 0)
            {
                magnitude = 0x40000;
                // ModelSpeed is rewritten from the clip speed, for example 0x4000000 / 4 =
                // 0x1000000.
                actor.ModelSpeed = 0x4000000 / Speed(actor);
            }
            else if (actor.ModelRate == 0)
            {
                throw Error($"actor {index}: model walk divides by its rate (model +0xac bits 7..18), which is 0");
            }
            else
            {
                // The shifts clear ModelSpeed's low 4 bits and multiply by 16. With a ModelSpeed
                // of 0x1000000 and a rate of 16, target is 0x1000000.
                int target = (actor.ModelSpeed >> 4 << 8) / actor.ModelRate;
                int kx = Battling.BattlingMath.Cos(angle) >> 2;
                int kz = Battling.BattlingMath.Sin(angle) >> 2;
                // j = k * target per axis; x = j >> 6, masked to whole units on return.
                int jx = kx * target;
                int jz = kz * target;
                int x = jx >> 6;
                // Z negates the sine, so headings turn the same way as in the other branch.
                int z = -jz >> 6;
                // A turn's paced step is the full magnitude step facing the
                // new way: writing j32 (+0xb23c) and b40 first, before the
                // zone clip can spend the step on nothing.
                actor.ModelHeading = (short)direction;
                actor.ObjectC = x;
                actor.Object14 = z;
                // The masks floor to whole units, so a negative component rounds away from zero.
                return new Fixed3(x & unchecked((int)0xFFFFF000), 0, z & unchecked((int)0xFFFFF000));
            }
        }
        // This reads as (magnitude / speed) >> 8 << 5. For example, 0x40000 / 4 = 0x10000 gives a
        // step of 0x2000.
        int step = magnitude / Speed(actor) >> 8 << 5;
        int vx2 = Battling.BattlingMath.Cos(angle) * step >> 12;
        int vz2 = -(Battling.BattlingMath.Sin(angle) * step) >> 12;
        // A varying model scales its own motion, after the step is taken
        // and without readjusting it.
        vx = vx2 * actor.ScaleX;
        vz = vz2 * actor.ScaleZ;
        return new Fixed3(vx & unchecked((int)0xFFFFF000), 0, vz & unchecked((int)0xFFFFF000));
    }

    // 80023dfc. With bit 12 of +0x12c set the actor is held to a quad zone:
    // a step whose ground point leaves it is no motion at all.
    private bool InsideZone(int index, Fixed3 step)
    {
        if ((Entities[index].Flags12C & 0x1000) == 0)
            return true;
        Fixed3 position = Host.ActorPosition(index);
        short[] zone = Host.Actor(index).Zone;
        // The point packs whole X above whole Z, the same way the corners are packed, so a
        // negative Z borrows from X in both alike.
        int point = ((position.X + step.X >> 16) << 16) + (position.Z + step.Z >> 16);
        return PointInQuad(point, i => (zone[2 * i] << 16) + zone[2 * i + 1]);
    }

    private static bool PointInQuad(int point, Func<int, int> corner)
    {
        for (int i = 0; i < 4; i++)
            if (Battling.BattlingMath.NormalClip(corner(i), corner(i + 1 & 3), point) < 0)
                return false;
        return true;
    }

    // Actor_MoveState (0x800245f8).
    private int StillCheck(int index)
    {
        FieldScriptEntity e = Entities[index];
        FieldActor actor = Host.Actor(index);
        bool penalised = (actor.Material & 0x42_0000) != 0;
        bool motion = actor.Velocity != default;
        if (penalised || motion || !ActorsSettled || actor.Carrier != 0xFF
            || (e.Flags0 & (0x40_0000 | 0x1800)) != 0)
            return -1;
        int layer = Host.ActorLayer(index);
        if ((e.Flags4 & 1) != 0 && layer == 0)
            return -1;
        if ((e.Flags4 & 2) != 0 && layer == 1)
            return -1;
        if ((e.Flags4 & 4) != 0 && layer == 2)
            return -1;
        return 0;
    }

    // -- sec19: walk-to box at 0x50a64 ----------------------------------------

    private void RegisterWalkTo()
    {
        // Mode bits 23..24 pick the destination. 0x4a/0x4b use 0, 0x52/0x53 use 2, 0x4e/0x4f use
        // 1, and 0x44 uses 3. The unlimited forms reset State every tick. The counted forms seed
        // State only when it reads 0xffff, so the count lasts across yields.
        Register(0x4a, vm =>
        {
            vm.Entity.Current.Flags = vm.Entity.Current.Flags & ~0x1800000u;
            vm.Entity.Current.State = 0xffff;
            // Only arrival advances. Otherwise the same instruction runs again next tick.
            if (vm.WalkTo(Unlimited))
                vm.Advance(6);
        });
        Register(0x4b, vm =>
        {
            vm.Entity.Current.Flags &= ~0x1800000u;
            if (vm.Entity.Current.State == 0xffff)
                vm.Entity.Current.State = (ushort)vm.ImmediateOrVariable(6);
            if (vm.WalkTo(vm.ImmediateOrVariable(6)))
                vm.Advance(8);
        });
        Register(0x52, vm =>
        {
            vm.Entity.Current.Flags = vm.Entity.Current.Flags & ~0x1800000u | 0x1000000;
            vm.Entity.Current.State = 0xffff;
            if (vm.WalkTo(Unlimited))
                vm.Advance(2);
        });
        Register(0x53, vm =>
        {
            vm.Entity.Current.Flags = vm.Entity.Current.Flags & ~0x1800000u | 0x1000000;
            if (vm.Entity.Current.State == 0xffff)
                vm.Entity.Current.State = (ushort)vm.ImmediateOrVariable(2);
            if (vm.WalkTo(vm.ImmediateOrVariable(2)))
                vm.Advance(4);
        });
        Register(0x4e, vm =>
        {
            vm.WalkFrom(1);
            vm.Entity.Current.State = 0xffff;
            if (vm.WalkTo(Unlimited))
                vm.Advance(6);
        });
        Register(0x4f, vm =>
        {
            vm.WalkFrom(1);
            if (vm.Entity.Current.State == 0xffff)
                vm.Entity.Current.State = (ushort)vm.ImmediateOrVariable(6);
            if (vm.WalkTo(vm.ImmediateOrVariable(6)))
                vm.Advance(8);
        });
        Register(0x44, vm =>
        {
            vm.WalkFrom(3);
            if (vm.Entity.Current.State == 0xffff)
                vm.Entity.Current.State = (ushort)vm.ImmediateOrVariable(3);
            if (vm.WalkTo(vm.ImmediateOrVariable(3)))
                vm.Advance(5);
        });
    }

    // Field_SetWalkMode (0x801040c4): a second request in one run is ignored.
    private void WalkFrom(int mode)
    {
        FieldScriptSlot slot = Entity.Current;
        // A mode already set means this walk is in progress. Re-recording here would move the
        // start cell every tick.
        if ((slot.Flags >> 23 & 3) != 0)
            return;
        slot.Flags = slot.Flags & ~0x1800000u | (uint)(mode << 23);
        Fixed3 p = Host.ActorPosition(Actor);
        // The start cell is kept in whole units, the same scale the destination cases add to.
        Host.Actor(Actor).Step = new Fixed3((short)(p.X >> 16), (short)(p.Y >> 16), (short)(p.Z >> 16));
    }

    // 0x233b8's square root over halfword components.
    private static int Root(int a) => Battling.BattlingMath.SquareRoot0((short)a * (short)a);
    /// <summary>
    /// The short casts truncate each component to 16 bits before squaring.
    /// </summary>
    private static int Root(int a, int b) => Battling.BattlingMath.SquareRoot0((short)a * (short)a + (short)b * (short)b);

    public bool WalkTo(int arrival)
    {
        FieldScriptEntity e = Entity;
        FieldActor actor = Host.Actor(Actor);
        FieldScriptSlot slot = e.Current;

        int tolerance = WalkTolerance(e, actor);

        int arrive = 0;
        Fixed3 here = Host.ActorPosition(Actor);
        int tx = (short)(here.X >> 16), tz = (short)(here.Z >> 16);

        // Resolve the destination: 0 an absolute cell, 1 an offset from the
        // recorded start cell, 2 another actor, 3 a heading from the recorded
        // start cell.
        int x, z;
        switch ((int)(slot.Flags >> 23 & 3))
        {
        case 0:
        {
            int mode = U8(5);
            x = Operand(1, mode, 0x80);
            z = Operand(3, mode, 0x40);
            break;
        }
        case 1:
        {
            int mode = U8(5);
            x = Operand(1, mode, 0x80) + actor.Step.X;
            z = Operand(3, mode, 0x40) + actor.Step.Z;
            break;
        }
        case 2:
        {
            int other = ActorOperand(1);
            // An absent actor counts as arrival at once. State, mode bits and heading are left as
            // they were.
            if (other == 0xff)
                return true;
            Target(other, "walk to actor");
            arrive = Root(Host.Actor(other).Radius + actor.Radius);
            Fixed3 o = Host.ActorPosition(other);
            x = (short)(o.X >> 16);
            z = (short)(o.Z >> 16);
            // Walking to the controlled actor adapts the walk to the player's pace.
            if (U8(1) == Host.ControlledActor)
                e.Flags0 |= 0x00200000;
            break;
        }
        default:
        {
            int angle = ImmediateOrVariable(1) & 0xFFF;
            // The shift pair keeps the low 20 bits sign-extended.
            x = actor.Step.X + (Battling.BattlingMath.Cos(angle) << 12 >> 12);
            z = actor.Step.Z + (-(Battling.BattlingMath.Sin(angle) << 12) >> 12);
            break;
        }
        }

        int dx = x - tx, dz = z - tz;
        int distance = Root(dx, dz);
        return WalkToward(e, actor, slot, dx, dz, tolerance + arrive < distance, arrival);
    }

    // The arrival tolerance, from the walk speed.
    private int WalkTolerance(FieldScriptEntity e, FieldActor actor)
    {
        // Flags4 bit 0x2000 always overrides ModelSpeed. Otherwise only a zero is filled in.
        if ((e.Flags4 & 0x00002000) != 0)
            actor.ModelSpeed = 0x08000000 / Speed(actor);
        else if (actor.ModelSpeed == 0)
            actor.ModelSpeed = 0x04000000 / Speed(actor);
        // With ModelSpeed 0x4000000, the shift gives 0x800, and an integer root gives a tolerance
        // of 2049.
        return Root(actor.ModelSpeed >> 15) + 1;
    }

    // One walk tick toward the goal at (dx, dz) from the actor: far (outside the tolerance)
    // yields and heads for it, otherwise the walk arrives.
    private bool WalkToward(FieldScriptEntity e, FieldActor actor, FieldScriptSlot slot, int dx, int dz, bool far, int arrival)
    {
        e.Flags0 |= 0x00400000;
        // PsyQ's ratan2 argument order: (z, x).
        ushort heading = (ushort)(-Host.Ratan2(dz, dx) & 0xFFF);

        // A State of 0 ends the walk even while far away. For example, State 3 allows at most
        // three yielded ticks.
        if (slot.State != 0 && far)
        {
            // Yield one tick and head for the goal.
            --slot.State;
            Yielded = true;
            actor.Direction = heading;
            actor.Direction106 = heading;
            Host.ActorChanged(Actor, ActorChange.Direction);
            return false;
        }

        // A nonzero arrival leaves the actor standing (bit 15) on its kept heading. Zero faces the
        // goal.
        ushort final = arrival != 0
            ? (ushort)(((e.Flags0 & 0x8000) != 0 ? actor.Direction11C : actor.Direction106) | 0x8000)
            : heading;
        actor.Direction = final; actor.Direction106 = final;
        Host.ActorChanged(Actor, ActorChange.Direction);
        slot.State = Unlimited;
        slot.Flags &= ~0x1800000u;
        // This clears the player-pace bit set for a walk to the controlled actor, along with bits
        // 0x800 and 0x2000000.
        e.Flags0 &= ~0x02200800u;
        return true;
    }

    // The speed divides with no guard on the shipped path (0x23cd0); here a
    // zero is reported instead of dividing by it.
    private int Speed(FieldActor actor)
    {
        if (actor.AnimationSpeed == 0)
            throw Error("walk-to divides by the animation speed +0x76, which is 0");
        return actor.AnimationSpeed;
    }

}
