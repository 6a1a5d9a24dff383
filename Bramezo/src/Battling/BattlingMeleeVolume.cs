namespace Bramezo.Battling;

/// <summary>One published melee volume, cleared at init and at free
/// (<c>FUN_8001BD20</c>).</summary>
public struct BattlingMeleeVolume
{
    public BattlingVector Start, PreviousStart, End, PreviousEnd;
    public short Sound;
    public byte Bone;
    public byte Shape;
    public byte State;
    public byte Kind;
    public byte Damage;
    /// <summary>Alternates over body parity at publish
    /// (<c>FUN_80024B00</c>).</summary>
    public byte Parity;
    /// <summary>
    /// An int, wider than the byte fields around it.
    /// </summary>
    public int Owner;
    /// <summary>
    /// Signed byte, unlike the other byte fields: range -128 to 127.
    /// </summary>
    public sbyte ComboEntry;
}
