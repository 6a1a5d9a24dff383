/*
 * Drives a trail effect that tiles sixteen copies of a part set along X. Tick shrinks Length by
 * the task's 32-bit value at offset 24. Draw writes the stored start back into the task and
 * rebuilds its object matrix, which Matrix then reads, taking the upper halves of offsets 0/4/8 as
 * translation. Width and Offsets place the copies, and PartCorners clips each part at x = 0.
 */
using System;
using System.Numerics;
using Bramezo.Field;

namespace Bramezo.Battle;

/// <summary>C3 阶段 "trail" 绘制调制器：黑爆。
/// 沿条带长度方向堆叠多份拉伸部件；每帧把起点写回 task+0/+4/+8
/// 并重建对象矩阵。</summary>
public sealed class BattleTrailDrawing : BattleModuleDrawing
{
    public readonly BattleEffectTask Task;
    public readonly int StartX, StartY, StartZ;
    public int Length;

    public BattleTrailDrawing(BattleEffectTask task, int x, int y, int z)
    {
        Task = task;
        StartX = x;
        StartY = y;
        StartZ = z;
    }

    // 长度每帧递减 v16.16（task+24）。
    public override bool Tick()
    {
        Length -= Task.S32(24);
        return false;
    }

    // 重建对象矩阵，用 task+0/+4/+8 逐帧重写位置包。
    public override void Draw()
    {
        Task.Set32(0, StartX);
        Task.Set32(4, StartY);
        Task.Set32(8, StartZ);
        BattleEffectVm.RebuildObjectMatrix(Task);
    }

    /// <summary>对象矩阵与 view 的合成（平移取 task+2/+6/+10）。</summary>
    public GteMatrix Matrix(in GteMatrix view)
    {
        var obj = BattleEffectVm.ObjectMatrix(Task);
        obj.TX = Task.S16(2);
        obj.TY = Task.S16(6);
        obj.TZ = Task.S16(10);
        return PsxGte.CompMatrix(view, obj);
    }

    /// <summary>单份宽度：max(x+w) − min(x)，两端各截为 s16。</summary>
    public static int Width(byte[] parts, int count)
    {
        int min = 1024, max = -1024;
        for (int n = 0; n < count; n++)
        {
            int off = n * 24;
            int x = (short)(parts[off] | (parts[off + 1] << 8));
            min = Math.Min(min, x);
            max = Math.Max(max, x + parts[off + 6]);
        }
        // The bounds start at ±1024, and each end is truncated to s16; with count 0 the result is
        // -1024 - 1024 = -2048.
        return (short)max - (short)min;
    }

    /// <summary>16 份 X 平移：起于 Length≫16 模宽度再减宽度，
    /// 每份增 1 个宽度。</summary>
    public int[] Offsets(int width)
    {
        if (width == 0) return Array.Empty<int>();
        var result = new int[16];
        // C# % keeps the dividend's sign, so for a positive width rel starts between -2·width and
        // 0. Length's high half 70 with width 32 gives 6-32 = -26, and the copies fall at -26, 6,
        // 38 and so on.
        int rel = (short)(Length >> 16) % width - width;
        for (int c = 0; c < 16; c++)
        {
            result[c] = rel;
            rel += width;
        }
        return result;
    }

    /// <summary>顶点 x 加 dx 平移，y 不加；x1&lt;0 时整份不画，
    /// x0 钳到 0。x0/x1 按部件属性位段 4 择向。</summary>
    public static (short X, short Y)[]? PartCorners(byte[] parts, int n, int dx, int shift)
    {
        short X(int v) => (short)(((short)(v + dx)) << shift);
        short Y(int v) => (short)(((short)v) << shift);
        BattleStretchDrawing.PartBounds(parts, n, out int x0, out int x1, out int y0, out int y1);
        short sx0 = X(x0), sx1 = X(x1);
        if (sx1 < 0) return null;
        if (sx0 < 0) sx0 = 0;
        // Corners come in loop order x0y0, x1y0, x1y1, x0y1, unlike
        // BattleStretchDrawing.PartCorners, which puts x0y1 third.
        return new[] { (sx0, Y(y0)), (sx1, Y(y0)), (sx1, Y(y1)), (sx0, Y(y1)) };
    }
}
