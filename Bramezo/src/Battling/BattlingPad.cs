/*
 * Stores one pad's held and pressed button words, an analog flag and two axis bytes, together with
 * the button bit masks that those words are tested against.
 */
namespace Bramezo.Battling;

/// <summary>One pad's six-byte record at <c>0x8007C502</c>.</summary>
public struct BattlingPad
{
    public const ushort Guard = 0x0004;
    public const ushort Shot = 0x0008;
    public const ushort AttackA = 0x0010;
    public const ushort AttackB = 0x0020;
    public const ushort Boost = 0x0040;
    public const ushort Jump = 0x0080;
    public const ushort Up = 0x1000;
    public const ushort Right = 0x2000;
    public const ushort Down = 0x4000;
    public const ushort Left = 0x8000;
    /// <summary>
    /// Directions ORs the four direction bits into 0xF000, so a single mask test catches any
    /// direction.
    /// </summary>
    public const ushort Directions = Up | Right | Down | Left;

    public ushort Held;
    public ushort Pressed;
    public bool Analog;
    public byte AxisX;
    public byte AxisY;
}
