using System;
using System.Collections.Generic;
using System.Numerics;

namespace Bramezo.Battle;

/// <summary>C3 阶段 "extends" 绘制调制器：DNAS 与扩展白爆。
/// X 平铺到屏幕边缘为止：从起始偏移（X16）开始，每份按部件包围盒宽度
/// 向两侧走。Tick 把 task+12/+16/+20 的位移叠进 X/Y/Z，
/// 并从 task+0/+4/+8 中减去。</summary>
public sealed class BattleStretchDrawing : BattleModuleDrawing
{
    public readonly BattleEffectTask Task;

    /// <summary>偏移包（task+0/+4/+8）：逐帧叠加的 ⟨位移 × +12 .. +20⟩。</summary>
    public int X;
    public int Y;
    public int Z;

    public BattleStretchDrawing(BattleEffectTask task) => Task = task;

    /// <summary>部件包围盒 ⟨X 最小, Y 最小, X 最大, Y 最大⟩——X 最大/Y 最大
    /// 取 X16+W / Y16+H，结果截为 s16。</summary>
    public static (int X0, int Y0, int X1, int Y1) Bounds(byte[] parts, int count)
    {
        // Bounds start inverted so the first part sets all four; with count 0 they stay inverted
        // and the width is -2048.
        int x0 = 1024, y0 = 1024, x1 = -1024, y1 = -1024;
        for (int n = 0; n < count; n++)
        {
            // Each part record is 24 bytes: s16 X at 0, s16 Y at 2, width byte at 6, height byte
            // at 7.
            int offset = n * 24;
            int x = BramezoBinary.S16(parts, offset), y = BramezoBinary.S16(parts, offset + 2);
            if (y < y0) y0 = y;
            if (x < x0) x0 = x;
            if (y + parts[offset + 7] > y1) y1 = y + parts[offset + 7];
            if (x + parts[offset + 6] > x1) x1 = x + parts[offset + 6];
        }
        return ((short)x0, (short)y0, (short)x1, (short)y1);
    }

    /// <summary>部件 n 的四角：顶点顺序 ⟨x0,y0⟩ ⟨x1,y0⟩ ⟨x0,y1⟩ ⟨x1,y1⟩，
    /// x0/x1 由部件属性 bit 4 交换，y0/y1 由 bit 5 交换。</summary>
    public static (int X, int Y)[] PartCorners(byte[] parts, int n, int dx, int dy, int shift)
    {
        PartBounds(parts, n, out int x0, out int x1, out int y0, out int y1);
        // The offset is added and truncated to s16 before the shift, and the result is truncated
        // again; 3000 shifted by 4 becomes -17536.
        int Bx(int v) => (short)(((short)(v + dx)) << shift);
        int By(int v) => (short)(((short)(v + dy)) << shift);
        return new[] { (Bx(x0), By(y0)), (Bx(x1), By(y0)), (Bx(x0), By(y1)), (Bx(x1), By(y1)) };
    }

    /// <summary>部件 n 的实际轮廓 ⟨x0, x1, y0, y1⟩：属性位段 4 交换 X、
    /// 位段 5 交换 Y。</summary>
    internal static void PartBounds(byte[] parts, int n, out int x0, out int x1, out int y0, out int y1)
    {
        int off = n * 24;
        int x = BramezoBinary.S16(parts, off), y = BramezoBinary.S16(parts, off + 2);
        int w = parts[off + 6], h = parts[off + 7];
        uint attr = BramezoBinary.U32(parts, off + 20);
        // Bit 4 swaps the edges, so x0 can be greater than x1; bit 5 does the same for Y.
        x0 = (attr & 0x10) != 0 ? x + w : x;
        x1 = (attr & 0x10) != 0 ? x : x + w;
        y0 = (attr & 0x20) != 0 ? y + h : y;
        y1 = (attr & 0x20) != 0 ? y : y + h;
    }

    /// <summary>屏幕相对 X 的每份列表（≤limit）：从起始偏移先向右走到屏幕
    /// 右缘之外，再向左走到左缘之外。</summary>
    public List<int> Copies(byte[] parts, int count, Func<int, int, int> screenX, int limit = 256)
    {
        var b = Bounds(parts, count);
        int width = b.X1 - b.X0;
        var list = new List<int>();
        // The start offset is the upper 16 bits of X; X = 0x00280000 gives 40.
        int rel = (short)(X >> 16);
        // Limit caps both walks; with zero width rel never moves, so the list fills to limit.
        while (list.Count < limit && screenX((short)(b.X0 + rel), b.Y0) < 321)
        {
            list.Add(rel);
            rel = (short)(rel + width);
        }
        rel = (short)(X >> 16);
        while (list.Count < limit && screenX((short)(b.X1 + rel), b.Y0) >= 0)
        {
            list.Add(rel);
            rel = (short)(rel - width);
        }
        return list;
    }

    public override bool Tick()
    {
        int sx = Task.S32(12), sy = Task.S32(16), sz = Task.S32(20);
        // The step is added here and taken off task+0/+4/+8, so each pair's sum stays constant.
        X += sx; Y += sy; Z += sz;
        Task.Set32(0, Task.S32(0) - sx);
        Task.Set32(4, Task.S32(4) - sy);
        Task.Set32(8, Task.S32(8) - sz);
        // Always returns false, so this drawing never finishes by itself.
        return false;
    }
}
