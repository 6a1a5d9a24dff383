namespace Bramezo;

// Outcomes of ControlShipOnWorldMap's state-zero walk (overlay 5 foot
// 0x8020578c). The ShipTransition exit row runs it toward the boarded vessel
// while no transition is pending; the four transition cases are its outcomes
// while a world-map field's confirmation is pending (overlay 6 foot
// 0x80189934). Exit, Dock and Bridge are the ship's events while the walk may
// contact a field or the terrain. Disembarked, Dismounted, Boarded and Docked
// are the continuations: leaving on foot or mounted, raising the moored
// vessel over its preview, and stepping back on deck (overlay 6 foot
// 0x8018b898, the walk's table 0x801933a8).
public enum WorldMapShipEvent
{
    /// <summary>
    /// None is the zero value. This enum is int-backed, unlike the byte-backed enums beside it, so
    /// values cast from int need no narrowing.
    /// </summary>
    None,
    Exit,
    Dock,
    Bridge,
    Disembarked,
    Dismounted,
    Boarded,
    Docked,
}
