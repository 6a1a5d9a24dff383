namespace Bramezo;

// How a world-map field meets the ship locomotion (overlay 6 foot 0x8018ac00,
// BeginShipTransitionPhase): SavedPlace selects the pending field from the
// saved boarded-terrain whereabouts when the boarded one stays or none is
// saved, SavedYggdrasil names how the saved one arrives, and the rest are
// single-field behaviours. Unplaced covers the stay and approach entries the
// save data hands no terrain cell.
// BattleReturn and Entry are the field's first-dock arrivals (overlay 6 foot
// 0x801896ec), and Origin is the boarded terrain itself (overlay 6 foot
// 0x8018bdbc).
// SavedPlace's common path is ControlShipTransitionPlacement at 0x8018a990;
// SavedYggdrasil's is ControlYggdrasilLandArrival at 0x8018acf8 (overlay 6).
public enum WorldMapArrivalSource
{
    /// <summary>
    /// This enum is int-backed; SavedPlace is its zero value, so an unset source takes the
    /// saved-whereabouts path.
    /// </summary>
    SavedPlace,
    SavedYggdrasil,
    Unplaced,
    BattleReturn,
    Entry,
    Origin,
}
