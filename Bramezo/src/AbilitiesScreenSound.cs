namespace Bramezo;

// Sounds the abilities screen's own code queues: the scroll-arrow beep
// (battle_202 at 1792) and a device's command—an attached occupied slot
// plays the put-on sound instead of the beep.
public enum AbilitiesScreenSound : byte
{
    /// <summary>
    /// None is zero: nothing is queued.
    /// </summary>
    None,
    Used,
    Buzz,
}
