/*
 * Builds a five-point ribbon from five subgroup positions in the owner's frame bank, scaled in
 * 13-bit fixed point. The constructor snapshots the points into both Drawn and Current, so the
 * first tick starts settled. Each Tick re-snapshots Current when the owner frame changes and moves
 * Drawn halfway toward it, with point 0 pinned. Quad turns two neighbouring points into the
 * corners of one strip segment, and Texture and Entry supply draw parameters.
 */
using System;
using System.Numerics;
using Bramezo.Battling;
using Bramezo.Disc;
using Bramezo.Field;

namespace Bramezo.Battle;

/// <summary>特效 Ribbon：跟随 owner 子群组（1/2/3/5/6）的五点动态条带。
/// 宽度操作数为零时取 4；owner 动画改变或 VM 状态为 0/1 时结束。</summary>
public sealed class BattleRibbonDrawing : BattleModuleDrawing
{
    public static readonly int[] Subgroups = { 1, 2, 3, 5, 6 };
    public readonly BattleEffectTask Owner;
    public readonly BattleEffectTask OperandTask;
    public readonly (bool Direct, int Value) Operand;
    public int OwnerFrame;
    public readonly int Animation;
    public readonly int SemiTransparency;
    public readonly int Width;
    public readonly (int X, int Y)[] Current = new (int, int)[5];
    public readonly (int X, int Y)[] Drawn = new (int, int)[5];

    public BattleRibbonDrawing(BattleEffectTask owner, BattleEffectTask operandTask,
        (bool Direct, int Value) operand)
    {
        Owner = owner;
        OperandTask = operandTask;
        Operand = operand;
        OwnerFrame = owner.Frame;
        Animation = (sbyte)owner.U8(175);
        SemiTransparency = owner.U8(60) >> 5;
        int operandWidth = BattleEffectVm.ReadLocal(operandTask, operand);
        Width = operandWidth == 0 ? 4 : operandWidth;
        Snapshot(Drawn);
        Snapshot(Current);
    }

    public int OperandByte(int index) => BattleEffectVm.ReadLocal(
        OperandTask, (Operand.Direct, Operand.Value + index));

    private void Snapshot((int X, int Y)[] points)
    {
        // Points are left untouched unless the owner's low two bits at offset 60 equal 1 and a
        // frame bank exists; at construction that leaves both arrays at zero.
        if ((Owner.U32(60) & 3) != 1 || Owner.FrameSet is not { } bank) return;
        var groups = bank.Subgroups(Owner.Frame);
        int scale = Owner.S16(44);
        for (int i = 0; i < 5; i++)
        {
            var group = groups[Subgroups[i]];
            int x = group.Item1;
            if ((Owner.SpeedWord & 4) != 0) x = -x;
            // Adding 8191 before the 13-bit shift makes negatives truncate toward zero: x=-3 and
            // scale=4096 give -12288, then -4097, then -1 rather than -2.
            int fixedX = x * scale; if (fixedX < 0) fixedX += 8191;
            int fixedY = group.Item2 * scale; if (fixedY < 0) fixedY += 8191;
            points[i] = ((int)(short)(fixedX >> 13), (int)(short)(fixedY >> 13));
        }
    }

    /// <summary>以 from→to 的角度加 1024 求半宽偏移；previous 为空时
    /// 以 from 两侧为前两点，后两点取 to 两侧。</summary>
    public static ((int X, int Y), (int X, int Y),
        (int X, int Y), (int X, int Y)) Quad(BattlingArctangent arctangent,
        (int X, int Y) from, (int X, int Y) to, int width,
        ((int X, int Y), (int X, int Y))? previous)
    {
        int Half(int value)
        {
            int fixedHalf = value * width;
            if (fixedHalf < 0) fixedHalf += 8191;
            return fixedHalf >> 13;
        }
        // The half-width offsets come from the heading plus 1024 units, scaled by width in 13-bit
        // fixed point. Passing the previous segment's far pair as previous makes neighbouring
        // quads share that edge.
        int angle = arctangent.Atan2(to.Y - from.Y, to.X - from.X) + 1024;
        int c = Half(BattlingMath.Cos(angle));
        int s = Half(BattlingMath.Sin(angle));
        var reusedPrevious = previous ?? (
            (from.X - c, from.Y - s), (from.X + c, from.Y + s));
        return (reusedPrevious.Item1, reusedPrevious.Item2,
            (to.X - c, to.Y - s), (to.X + c, to.Y + s));
    }

    /// <summary>纹理参数：混合模式进入属性位 5–6，低五位固定。</summary>
    public static (int A, int B, int Page, int Effect2, int Window, int Base0) Texture(
        int n, int semi)
    {
        // Semi values 0 and 1 both give blend bits 0. For example, semi=3 gives (2<<5)|31 = 95.
        int attr = (((semi == 0 ? 0 : semi - 1) & 3) << 5) | 16 | 15;
        // n is masked to 0–7, so the first value lies in 192–199 and the second in 193–200.
        return ((n & 7) + 192, (n & 7) + 193, 240, 247, attr, 31679);
    }

    /// <summary>
    /// The owner entry is truncated to s16, then moved by -2 when the layer byte is zero and by +2
    /// otherwise; 100 with layer 0 gives 98.
    /// </summary>
    public static int Entry(int ownerEntry, int layerByte)
        => (short)ownerEntry + (layerByte == 0 ? -2 : 2);

    public override bool Tick()
    {
        if (Owner.Frame != OwnerFrame) { OwnerFrame = Owner.Frame; Snapshot(Current); }
        for (int i = 1; i < 5; i++)
        {
            // Each point covers half the remaining gap per tick, and integer division truncates
            // toward zero, so a gap of ±1 never closes.
            Drawn[i] = ((short)(Drawn[i].X + (Current[i].X - Drawn[i].X) / 2),
                (short)(Drawn[i].Y + (Current[i].Y - Drawn[i].Y) / 2));
        }
        Drawn[0] = Current[0];
        // Finishes once the owner's signed byte at 175 differs from the value captured at
        // construction, or once bits 28–29 of VmWord read 0 or 1.
        return (sbyte)Owner.U8(175) != Animation
            || ((Owner.VmWord >>> 28) & 3) is 0 or 1;
    }
}
