/*
 * Holds a Gear's live battle state and the battle camera. BattlingBody pairs shared
 * BattlingGearData with its own pose, hidden-part flags, animation slot and frame counter. Step
 * plays the selected slot's motion into the pose, either copying a frame or easing toward it.
 * Traverse sets the root facing and updates the pose, and Point maps a joint through a world
 * matrix. BattlingCamera eases its eye toward a spot beside the midpoint of two positions, keeping
 * to whichever side is nearer and staying under the terrain. BattlingEffectPools fills fixed-size
 * size tables from a random generator.
 */
using System;

namespace Bramezo.Battling;

public readonly record struct BattlingEventEntry(
    byte First, byte Last, BattlingEventRecord Record);

public sealed class BattlingEventRecord
{
    public BattlingEventKind Kind;
    public byte Value;
    public BattlingJoint A, B;
    public byte FirstSound, SecondSound;
}

public sealed class BattlingBody
{
    public readonly BattlingGearData Gear;
    public readonly BattlingPose Pose;
    /// <summary>
    /// One flag per rest bone, so any bone index valid for Gear.Rest is valid here.
    /// </summary>
    public readonly bool[] Hidden;
    /// <summary>
    /// Frames already played in the current motion; Rewind resets it to 0, so the next Step must
    /// advance at least one frame.
    /// </summary>
    public short Counter;
    public int Slot;

    public BattlingBody(BattlingGearData gear)
    {
        Gear = gear ?? throw new ArgumentNullException(nameof(gear));
        Pose = new BattlingPose(gear.Rest);
        Hidden = new bool[gear.Rest.Length];
    }

    public void ResetScale() =>
        Pose.ScaleX = Pose.ScaleY = Pose.ScaleZ = Gear.ModelScale;

    public void Rewind(int slot)
    {
        Slot = slot;
        Counter = 0;
    }

    /// <summary>
    /// Eases an angle on a 4096-unit circle (masked with 0xFFF) by 1/blend of the shorter arc.
    /// Example: current 100, target 4000 gives span 196, under 2048, so blend 2 returns 100 - 98 =
    /// 2, moving backward through 0. The result is not re-masked and may leave 0..4095; the next
    /// call masks it again.
    /// </summary>
    private static short AngleBlend(int current, int target, int blend)
    {
        current &= 0xFFF;
        int span = (current - target) & 0xFFF;
        if (span == 0) return (short)current;
        if (span >= 2048) return (short)(current + (0x1000 - span) / blend);
        return (short)(current - span / blend);
    }

    /// <summary>Advances one animation step. Returns true only when the motion reaches its
    /// final frame without blending.</summary>
    public bool Step(int frames, int blend)
    {
        // A zero-frame step changes nothing and never reports completion.
        if (frames == 0) return false;
        BattlingMotionClip clip = Gear.Motions[Gear.Animations[Slot].Motion];
        int clipFrames = clip.Frames;
        int counter = Counter;
        // Clamps the advance so the counter stops on the last frame. Example: a 30-frame clip at
        // counter 28 asked for 5 frames advances only 2.
        if (clipFrames < counter + frames) frames = clipFrames - counter;
        counter = (short)(counter + frames);
        Counter = (short)counter;
        // The blend here is a local copy, so the caller's value is unchanged. Once the frames
        // advanced use up the remaining blend, it becomes 1, which copies the frame exactly.
        blend -= frames;
        if (blend <= 0) blend = 1;
        if (counter < 1 || counter > clipFrames)
            throw new InvalidOperationException(
                "A Battling motion counter left its motion.");

        short[] values = clip.Values;
        // Values are laid out frame by frame, then bone by bone, with six channels each: three
        // rotations, then three translations. Frame 1 starts at index 0.
        int sample = (counter - 1) * Pose.Bones.Length * BattlingGearData.Channels;
        foreach (ref BattlingBone bone in Pose.Bones.AsSpan())
        {
            if (blend == 1)
            {
                bone.RotationX = values[sample]; bone.RotationY = values[sample + 1];
                bone.RotationZ = values[sample + 2]; bone.TranslationX = values[sample + 3];
                bone.TranslationY = values[sample + 4]; bone.TranslationZ = values[sample + 5];
            }
            else
            {
                bone.RotationX = AngleBlend(bone.RotationX, values[sample], blend);
                bone.RotationY = AngleBlend(bone.RotationY, values[sample + 1], blend);
                bone.RotationZ = AngleBlend(bone.RotationZ, values[sample + 2], blend);
                // Translations close 1/blend of the gap, with integer division truncating toward
                // zero, so small gaps may not move until blend reaches 1.
                bone.TranslationX = (short)(
                    bone.TranslationX + (values[sample + 3] - bone.TranslationX) / blend);
                bone.TranslationY = (short)(
                    bone.TranslationY + (values[sample + 4] - bone.TranslationY) / blend);
                bone.TranslationZ = (short)(
                    bone.TranslationZ + (values[sample + 5] - bone.TranslationZ) / blend);
            }
            sample += BattlingGearData.Channels;
        }
        // A clip that hits its last frame while still easing returns false. A later call with
        // frames clamped to 0 returns false early, so completion is reported only on the step that
        // lands unblended.
        return counter == clipFrames && blend == 1;
    }

    /// <summary>
    /// Clears the hidden flag only on modelled parts; unmodelled parts keep their previous flag.
    /// The Gear's listed hidden parts are then forced on.
    /// </summary>
    public void ResetParts()
    {
        for (int part = 0; part < Hidden.Length; part++)
            if (Gear.Modelled[part]) Hidden[part] = false;
        foreach (byte part in Gear.HiddenParts) Hidden[part] = true;
    }

    public void Traverse(int facing)
    {
        Pose.RootRotationY = (short)facing;
        Pose.Update();
    }

    /// <summary>Returns a body-part position in the shared translated coordinate space.</summary>
    public void Point(in BattlingVector position, in BattlingJoint joint, out BattlingVector point)
    {
        if (joint.Bone >= Pose.World.Length)
            throw new InvalidOperationException(
                "A Battling joint names a bone outside the node array.");
        ref BattlingMatrix node = ref Pose.World[joint.Bone];
        if (joint.Vertex != 0 && Gear.Modelled[joint.Bone])
        {
            // The products are taken in long to avoid int overflow, and the translation is
            // pre-shifted by 12 to match them. Example: M00 = 4096 (1.0) and X = 100 add 409600,
            // which the shift by 12 brings back to 100.
            point = new BattlingVector(
                (int)((((long)node.Tx << 12) + (long)node.M00 * joint.X + (long)node.M01 * joint.Y +
                    (long)node.M02 * joint.Z) >> 12) + position.X,
                (int)((((long)node.Ty << 12) + (long)node.M10 * joint.X + (long)node.M11 * joint.Y +
                    (long)node.M12 * joint.Z) >> 12) + position.Y,
                (int)((((long)node.Tz << 12) + (long)node.M20 * joint.X + (long)node.M21 * joint.Y +
                    (long)node.M22 * joint.Z) >> 12) + position.Z);
            return;
        }
        point = new BattlingVector(node.Tx + position.X, node.Ty + position.Y,
            node.Tz + position.Z);
    }
}

public sealed class BattlingCamera
{
    public const int EyeRadius = 14848;
    public BattlingVector Eye;
    public BattlingVector Reference;
    public int Side = 1024;
    public byte Divisor = 100;
    public int Lift = 64;
    public bool Mirrored;
    public int Bearing;
    public int DistanceXZ;

    /// <summary>
    /// Finds the bearing between the two points and sets Reference to their midpoint, moved 160
    /// down on Y. It also picks Side by checking which of the two perpendicular eye spots is nearer
    /// the current Eye, so the camera does not swing across. A tie picks Side -1024. Reach is two
    /// thirds of the distance plus 192: 600 gives 592.
    /// </summary>
    private (int Angle, int Reach, int Lift) AimBetween(
        in BattlingVector first, in BattlingVector second, BattlingArctangent arctangent)
    {
        int angle = arctangent.Atan2(first.X - second.X, first.Z - second.Z);
        int distance = BattlingMath.Distance(first, second);
        Reference.X = Half(first.X + second.X);
        Reference.Y = Half(first.Y + second.Y) - 160;
        Reference.Z = Half(first.Z + second.Z);
        int reach = distance * 2 / 3 + 192;
        BattlingVector clockwise =
            new(Offset(Reference.X, BattlingMath.Sin(angle - 1024), reach) - Eye.X, 0,
                Offset(Reference.Z, BattlingMath.Cos(angle - 1024), reach) - Eye.Z);
        BattlingVector counter =
            new(Offset(Reference.X, BattlingMath.Sin(angle + 1024), reach) - Eye.X, 0,
                Offset(Reference.Z, BattlingMath.Cos(angle + 1024), reach) - Eye.Z);
        if (BattlingMath.LengthXZ(counter) < BattlingMath.LengthXZ(clockwise))
        {
            Side = 1024; Mirrored = false;
        }
        else
        {
            Side = -1024; Mirrored = true;
        }
        // The extra lift is a quarter of the distance, capped at 768; a distance of 4000 hits the
        // cap.
        return (angle, reach, Math.Min(distance / 4, 768));
    }

    public void Update(in BattlingVector first, in BattlingVector second,
        BattlingTerrain terrain, BattlingArctangent arctangent, int staleY)
    {
        if (Divisor == 0)
            throw new InvalidOperationException("The camera easing divisor is zero.");
        DistanceXZ = BattlingMath.DistanceXZ(first, second);
        (int angle, int reach, int eyeLift) = AimBetween(first, second, arctangent);
        Bearing = angle;
        // Update uses a fixed 64 above the extra lift where Follow uses the Lift field.
        int eyeY = Reference.Y - (eyeLift + 64);
        int divisor = Divisor;
        // The target is already divided into one easing step. The wall slide therefore limits only
        // this step's movement, not the whole way to the destination.
        BattlingVector target = new(
            (Offset(Reference.X, BattlingMath.Sin(angle + Side), reach) - Eye.X) / divisor, 0,
            (Offset(Reference.Z, BattlingMath.Cos(angle + Side), reach) - Eye.Z) / divisor);
        BattlingTerrain.WallSlide(Eye, ref target, EyeRadius, staleY);
        Eye.X += target.X; Eye.Z += target.Z;
        // The eye height is capped at 256 below the terrain height sampled at the eye's new X and
        // Z.
        int ceiling = terrain.Height(Eye, false, out _) - 256;
        if (ceiling < eyeY) eyeY = ceiling;
        Eye.Y += (eyeY - Eye.Y) / divisor;
        // A custom divisor lasts for one call only; both update methods reset it to 100.
        Divisor = 100;
    }

    public void Follow(in BattlingVector first, in BattlingVector second,
        BattlingTerrain terrain, BattlingArctangent arctangent, int staleY)
    {
        if (Divisor == 0)
            throw new InvalidOperationException("The camera easing divisor is zero.");
        (int angle, int reach, int eyeLift) = AimBetween(first, second, arctangent);
        BattlingVector destination = new(
            Offset(Reference.X, BattlingMath.Sin(angle + Side), reach),
            Reference.Y - Lift - eyeLift,
            Offset(Reference.Z, BattlingMath.Cos(angle + Side), reach));
        // Follow caps the height at the destination rather than at the eye, and moves Y through
        // the wall slide together with X and Z.
        int ceiling = terrain.Height(destination, false, out _) - 256;
        if (ceiling < destination.Y) destination.Y = ceiling;
        int divisor = Divisor;
        BattlingVector delta = new((destination.X - Eye.X) / divisor,
            (destination.Y - Eye.Y) / divisor, (destination.Z - Eye.Z) / divisor);
        Bearing = angle;
        BattlingTerrain.WallSlide(Eye, ref delta, 0x3D00, staleY);
        Divisor = 100;
        Eye.X += delta.X; Eye.Y += delta.Y; Eye.Z += delta.Z;
    }

    private static int Half(int sum) => PsxMath.Half(sum);
    /// <summary>
    /// Scales a 4.12 unit value by reach; for example, a unit of 2048 with a reach of 592 adds 296
    /// to origin.
    /// </summary>
    private static int Offset(int origin, int unit, int reach) => origin + ((unit * reach) >> 12);
}

public sealed class BattlingEffectPools
{
    public const int SparkCount = 96;
    public const int ParticleCount = 540;
    public readonly short[] SparkSizes = new short[SparkCount];
    public readonly short[] ParticleWidths = new short[ParticleCount];
    public readonly short[] ParticleHeights = new short[ParticleCount];

    /// <summary>
    /// Takes 96 draws for sparks, then two per particle (width, then height), for 1176 draws in
    /// total. Changing this order shifts every later value from the generator. For non-negative
    /// draws, sparks get 2 or 3 and particle sides get 2 to 4.
    /// </summary>
    public void Start(ref BattlingRandom random)
    {
        for (int slot = 0; slot < SparkCount; slot++) SparkSizes[slot] = (short)((random.Next() % 2) + 2);
        for (int slot = 0; slot < ParticleCount; slot++)
        {
            ParticleWidths[slot] = (short)((random.Next() % 3) + 2);
            ParticleHeights[slot] = (short)((random.Next() % 3) + 2);
        }
    }
}
