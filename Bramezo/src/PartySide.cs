namespace Bramezo;

// The two rosters of one party menu (Equip sides the living active party;
// Status lists the whole roster the same way).
public enum PartySide : byte
{
    /// <summary>
    /// Party is zero, so a default side is the active party.
    /// </summary>
    Party,
    Reserve,
}
