namespace Bramezo;

// Sounds the item screen's own code queues: the scroll-arrow beep (battle_202
// at 1792) and a healing item—battle_207 when anyone needed it, battle_202
// otherwise.
public enum ItemsScreenSound : byte
{
    /// <summary>
    /// None is zero: nothing is queued.
    /// </summary>
    None,
    Used,
    Buzz,
}
