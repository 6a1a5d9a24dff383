using System.Buffers.Binary;
using Bramezo.Battling;

namespace Bramezo.Tests;

public class BattlingMathTests
{
    [Fact]
    public void QuarterTurnsCarryEachAxisOntoTheNext()
    {
        var m = new BattlingMatrix();
        BattlingMath.RotMatrix(0, 0, 1024, ref m);
        Assert.Equal(new BattlingVector(0, 100, 0), BattlingMath.ApplyShort(m, 100, 0, 0));
        BattlingMath.RotMatrix(0, 1024, 0, ref m);
        Assert.Equal(new BattlingVector(0, 0, -100), BattlingMath.ApplyShort(m, 100, 0, 0));
        BattlingMath.RotMatrix(1024, 0, 0, ref m);
        Assert.Equal(new BattlingVector(0, 0, 100), BattlingMath.ApplyShort(m, 0, 100, 0));

        var turned = new BattlingMatrix { M00 = 4096, M11 = 4096, M22 = 4096, Tx = 7 };
        for (int i = 0; i < 4; i++) BattlingMath.RotMatrixY(1024, ref turned);
        Assert.Equal(new BattlingMatrix { M00 = 4096, M11 = 4096, M22 = 4096, Tx = 7 }, turned);
    }

    [Fact]
    public void SquareRootsComeFromTheRootTable()
    {
        Assert.Equal(new[] { 0, 1, 2, 7, 10, 32768 },
            new[] { 0, 1, 4, 50, 100, 1 << 30 }.Select(BattlingMath.SquareRoot0));
        Assert.Equal(5, BattlingMath.Length(new BattlingVector(3, 4, 0)));
        Assert.Equal(5, BattlingMath.DistanceXZ(new BattlingVector(3, 99, 4), default));
        Assert.InRange(BattlingMath.Length(new BattlingVector(30000, 0, 40000)), 49900, 50000); // past 32 bits
    }

    /// <summary>
    /// A boot executable loaded at 0x8004B000 whose ratan2 builds the table address 0x8004C000 with
    /// lui/addiu and reads it with lh; the table is the rounded arctangent of i/1024.
    /// </summary>
    private static byte[] Executable(bool table = true)
    {
        var exe = new byte[0x1800 + BattlingArctangent.Entries * 2];
        BinaryPrimitives.WriteUInt32LittleEndian(exe.AsSpan(24), 0x8004B000);
        uint[] code = [0x3C028005, 0x2442C000, 0x84430000, 0x03E00008];
        for (int i = 0; i < code.Length; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(exe.AsSpan(0x800 + 0x32C + i * 4), code[i]);
        for (int i = 0; table && i < BattlingArctangent.Entries; i++)
            BinaryPrimitives.WriteInt16LittleEndian(exe.AsSpan(0x1800 + i * 2), (short)Math.Round(Math.Atan(i / 1024.0) * 2048 / Math.PI));
        return exe;
    }

    [Fact]
    public void ArctangentFindsItsTableAndAnswersInEveryQuadrant()
    {
        var arctangent = BattlingArctangent.FromExecutable(Executable());
        Assert.Equal(302, arctangent.Atan2(100, 200));
        Assert.Equal(722, arctangent.Atan2(200, 100));
        Assert.Equal(1746, arctangent.Atan2(100, -200));
        Assert.Equal(-1746, arctangent.Atan2(-100, -200));
        Assert.Equal(-302, arctangent.Atan2(-100, 200));
        Assert.Equal(0, arctangent.Atan2(0, 0));
        Assert.Throws<InvalidDataException>(() => BattlingArctangent.FromExecutable(Executable(table: false)));
    }
}
