/*
 * Stores a shatter effect as Count fixed 84-byte fragment records in one byte array, read and
 * written through little-endian 16- and 32-bit helpers at fragment-relative offsets. Each Tick
 * advances every record's positions and angles by their rates, then counts Life down. For drawing,
 * FragmentMatrix composes the view, the model matrix read from Matrix, and a per-fragment rotation
 * and translation. FragmentCorners returns three or four vertices, chosen by the fragment's mode
 * bit.
 */
using System.Buffers.Binary;
using Bramezo.Field;

namespace Bramezo.Battle;

/// <summary>碎散爆：以世界坐标碎散的碎片，每片 84 字节，
/// 带方向、速度与生命期。</summary>
public sealed class BattleShatterDrawing : BattleModuleDrawing
{
    public const int FragmentSize = 84;
    public readonly BattleEffectTask Source;
    public readonly byte[] Model;             // 24B 表头 + 部件区
    public readonly int ModelAt;              // 模块 24 视角下的起始字节偏移
    public readonly byte[] Matrix;            // 模型矩阵原始字节
    public readonly byte[] Fragments;         // Count × 84 字节共栈布局
    public readonly int Count;
    public int Life;
    public readonly byte[] Modes;             // 每片：bit 3＝四角（否则三角）

    /// <summary>碎片颜色数据（默认为空）。</summary>
    public byte[] Colours = System.Array.Empty<byte>();

    /// <summary>颜色数据未知的标记。</summary>
    public bool ColoursUnknown;
    public bool BuffersDiffer;

    public BattleShatterDrawing(BattleEffectTask source, byte[] model, int modelAt,
        byte[] matrix, int count, int life)
    {
        Source = source;
        Model = model;
        ModelAt = modelAt;
        Matrix = matrix;
        Count = count;
        Life = life;
        // Records start all-zero and Modes all clear, so every fragment counts as a triangle until
        // its mode bit 3 is set.
        Fragments = new byte[count * FragmentSize];
        Modes = new byte[count];
    }

    /// <summary>九个 s16 旋转分量与三个 s32 平移（偏移 20/24/28）。</summary>
    public GteMatrix ModelMatrix()
    {
        short S(int at) => BinaryPrimitives.ReadInt16LittleEndian(Matrix.AsSpan(at));
        int I(int at) => BinaryPrimitives.ReadInt32LittleEndian(Matrix.AsSpan(at));
        return new GteMatrix(S(0), S(2), S(4), S(6), S(8), S(10), S(12), S(14), S(16), I(20), I(24), I(28));
    }

    /// <summary>单碎片对象帧：view × 模型矩阵 × 碎片矩阵。</summary>
    public GteMatrix FragmentMatrix(in GteMatrix view, int n)
    {
        var frag = PsxGte.RotMatrix(S16(n, 0), S16(n, 2), S16(n, 4));
        // Offsets 18/22/26 are the upper halves of the little-endian 32-bit slots at 16/20/24, so
        // the translation uses the integer part of each position.
        frag.TX = S16(n, 18);
        frag.TY = S16(n, 22);
        frag.TZ = S16(n, 26);
        return PsxGte.CompMatrix(PsxGte.CompMatrix(view, ModelMatrix()), frag);
    }

    public (int X, int Y, int Z)[] FragmentCorners(int n)
    {
        int count = (Modes[n] & 8) != 0 ? 4 : 3;
        var r = new (int, int, int)[count];
        // Vertices sit 8 bytes apart from offset 52, three s16 values each; a fourth vertex reads
        // offsets 76–81, still inside the record.
        for (int i = 0; i < count; i++)
            r[i] = (S16(n, 52 + i * 8), S16(n, 54 + i * 8), S16(n, 56 + i * 8));
        return r;
    }

    public int S32(int fragment, int at) => BinaryPrimitives.ReadInt32LittleEndian(
        Fragments.AsSpan(fragment * FragmentSize + at));
    public short S16(int fragment, int at) => BinaryPrimitives.ReadInt16LittleEndian(
        Fragments.AsSpan(fragment * FragmentSize + at));
    internal void Set32(int fragment, int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(
        Fragments.AsSpan(fragment * FragmentSize + at), value);
    internal void Set16(int fragment, int at, int value) => BinaryPrimitives.WriteInt16LittleEndian(
        Fragments.AsSpan(fragment * FragmentSize + at), (short)value);

    public override bool Tick()
    {
        // 每帧各碎片：P16+=V32、P20+=V36、P24+=V40，
        // 以及 S0/S2/S4 += S8/S10/S12。
        for (int n = 0; n < Count; n++)
        {
            Set32(n, 16, S32(n, 16) + S32(n, 32));
            Set32(n, 20, S32(n, 20) + S32(n, 36));
            Set32(n, 24, S32(n, 24) + S32(n, 40));
            Set16(n, 0, S16(n, 0) + S16(n, 8));
            Set16(n, 2, S16(n, 2) + S16(n, 10));
            Set16(n, 4, S16(n, 4) + S16(n, 12));
            // This runs after offset 36 has already been added to offset 20, so the change from
            // offset 48 reaches that position only on the next tick.
            Set32(n, 36, S32(n, 36) + S32(n, 48));
        }
        // Life is decremented before the test, so a life of 0 finishes on the first tick and a
        // life of 2 on the third.
        return --Life < 0;
    }
}
