namespace Bramezo;

/// <summary>
/// The phases of the Yggdrasil's own world-map task. A map Gear walks out of, and back into, only
/// a Parked ship; Boarding counts the party in, Aboard carries the party while the player drives.
/// </summary>
public enum WorldMapShipState
{
    Parked,
    Boarding,
    Aboard,
}
