/*
 * Builds every piece of battle content from a BattlingProgram. The constructor loads the shared
 * tables first, then decodes all 49 Gears. Each Gear combines its own file with a 32-byte slice of
 * the rule records, its name and its class bits. Gear reads the file's parameter block at fixed
 * offsets, reads the combos, skeleton and hidden-part list, and builds the 48-slot motion table.
 * Slots that point at the same motion data share one decoded clip. Malformed data raises
 * InvalidDataException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace Bramezo.Battling;

public sealed class BattlingContent
{
    public readonly BattlingArctangent Arctangent;
    public readonly BattlingFighterTables Tables;
    public readonly BattlingAnimationType[] AnimationTypes;
    public readonly BattlingProjectileType[] ProjectileTypes;
    public readonly BattlingGearData[] Gears;
    public readonly byte[] ComputerSequences;

    public BattlingContent(BattlingProgram program)
    {
        Arctangent = BattlingArctangent.FromExecutable(program.Executable);
        (byte[] Cost, byte[] Range) = program.PadAxes();
        Tables = new BattlingFighterTables(Arctangent, Cost, Range, program.ComboTree());
        ComputerSequences = program.ComputerSequences();
        AnimationTypes = program.AnimationTypes();
        ProjectileTypes = program.ProjectileTypes();
        byte[] ruleRecords = program.RuleRecords();
        string[] names = program.GearNames();
        byte[] classes = program.ClassBits();
        (int ExtraCharacter, int ExtraHidden) = program.ExtraHiddenPart();

        // The rule records must cover 49 × 32 bytes, and the name and class tables need 49 entries
        // each; shorter inputs throw when sliced or indexed.
        Gears = new BattlingGearData[49];
        for (int gear = 0; gear < Gears.Length; gear++)
        {
            Gears[gear] = Gear(new BattlingGearFile(gear, program.GearFile(gear)),
                ruleRecords.AsSpan(gear * 32, 32), names[gear], classes[gear],
                (ExtraCharacter, ExtraHidden));
            // A nonzero combo attack selects animation type 18 + attack, so attack 14 needs at
            // least 33 types. Attack 0 is skipped.
            foreach (BattlingComboEntry combo in Gears[gear].Rules.Combos)
                if (combo.Attack != 0 && 18 + combo.Attack >=
                    AnimationTypes.Length)
                    throw new InvalidDataException(
                        $"Battling Gear {gear}: a combo animation has no type.");
        }
    }

    private static BattlingGearData Gear(BattlingGearFile file, ReadOnlySpan<byte> record,
        string name, byte classBits, (int Character, int Hidden) extra)
    {
        int gearId = file.Gear;
        // Copied to an array so the local S16 reader can slice it.
        byte[] block = file.ParameterBlock.ToArray();
        short S16(int at) =>
            BinaryPrimitives.ReadInt16LittleEndian(block.AsSpan(at));
        // Every fixed-offset read below lies within the first 52 bytes, so this check keeps them
        // in range.
        if (block.Length < 148)
            throw new InvalidDataException(
                $"Battling Gear {gearId}: truncated parameter block.");

        BattlingGearData data = new() { Id = gearId, Name = name };
        BattlingGearRules rules = new()
        {
            Id = (byte)gearId, ClassBits = classBits,
            PowerPercent = BinaryPrimitives.ReadInt16LittleEndian(record),
            ShotPower = record[24], BodyRadius = block[3]
        };
        // ComputerParameters takes record bytes 6–9. The weights reuse bytes 6–8, and MoveDamage
        // starts at byte 9, so these fields overlap.
        data.ComputerParameters = record.Slice(6, 4).ToArray();
        for (int weight = 0; weight < 3; weight++)
            rules.ComputerWeights[weight] = record[6 + weight];
        for (int move = 0; move < BattlingGearRules.ComboStates; move++)
            rules.MoveDamage[move] = record[9 + move];
        for (int combo = 0; combo < BattlingGearRules.ComboStates; combo++)
        {
            ReadOnlySpan<byte> entry = file.Combo(combo);
            // Only attacks 0 to 14 are accepted.
            if (entry[0] > 14)
                throw new InvalidDataException(
                    $"Battling Gear {gearId}: a combo names an unknown attack.");
            rules.Combos[combo] = new BattlingComboEntry
            {
                Attack = entry[0], Lunge = entry[1],
                Trail = entry[2], Class = entry[3]
            };
        }
        data.Rules = rules;
        data.Rest = file.Bones;
        data.Modelled = new bool[file.Bones.Length];
        for (int bone = 0; bone < data.Rest.Length; bone++)
            data.Modelled[bone] = file.BoneModels[bone] >= 0;
        data.Bottom = file.Joint(block[0], S16(8));
        data.TopA = file.Joint(block[1], S16(4));
        data.TopB = file.Joint(block[2], S16(6));
        data.HurtRadius = block[19];
        data.ResultTilt = S16(20); data.ResultSpin = S16(22); data.ResultY = S16(24);
        data.ResultZ = S16(26); data.ResultScale = S16(28); data.ResultTurn = S16(30);
        data.VictoryAngle = S16(36); data.VictoryCameraLift = S16(38);
        data.VictoryReferenceLift = S16(40); data.VictoryDistance = S16(42);
        data.VictoryLoop = S16(44);
        data.AnimationSpeed = S16(12);
        data.MoveSpeed = block[15];
        data.ModelScale = S16(32);
        // ModelScale must be positive; BattlingBody.ResetScale copies it into all three pose
        // scales.
        if (data.ModelScale <= 0)
            throw new InvalidDataException($"Battling Gear {gearId}: invalid model scale.");

        int hiddenCount = block[14];
        // Read as an unsigned offset and cast to int, so values above int.MaxValue turn negative
        // and fail the at-least-52 test, which also keeps the list past the offset field itself.
        int hiddenOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(48));
        if (hiddenCount != 0 &&
            (hiddenOffset < 52 || hiddenOffset + hiddenCount > block.Length))
            throw new InvalidDataException(
                $"Battling Gear {gearId}: the hidden-part list lies outside the parameter block.");
        List<byte> hidden = new(hiddenCount == 0
            ? Array.Empty<byte>()
            : block.AsSpan(hiddenOffset, hiddenCount).ToArray());
        // One configured Gear gets an extra hidden part, which is then range-checked with the
        // rest.
        if (gearId == extra.Character)
            hidden.Add((byte)extra.Hidden);
        data.HiddenParts = hidden.ToArray();
        foreach (byte part in data.HiddenParts)
            if (part >= data.Rest.Length)
                throw new InvalidDataException(
                    $"Battling Gear {gearId}: a hidden part names a missing bone.");

        data.FlashColour = block.AsSpan(16, 3).ToArray();
        List<BattlingMotionClip> motions = new();
        // Maps a motion's file offset to its index in motions. Example: if slots 0 and 5 both
        // point at the same offset, that motion is decoded once and both slots get the same index.
        Dictionary<int, int> seen = new();
        for (int slot = 0; slot < BattlingGearData.Slots; slot++)
        {
            int offset = file.MotionOffset(slot);
            if (!seen.TryGetValue(offset, out int motion))
            {
                motion = motions.Count;
                seen.Add(offset, motion);
                motions.Add(file.Motion(offset));
            }
            // The low byte becomes BlendFrames and the high byte Rate: 0x0304 gives blend 4 and
            // rate 3.
            ushort timing = file.SlotWord(slot);
            data.Animations[slot] = new BattlingAnimationSlot
            {
                Motion = motion, BlendFrames = (byte)timing,
                Rate = (byte)(timing >> 8), Events = file.Events(slot)
            };
        }
        data.Motions = motions.ToArray();
        return data;
    }
}
