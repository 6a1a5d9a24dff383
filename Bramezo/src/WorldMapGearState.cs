namespace Bramezo;

/// <summary>
/// The phases of the leader's own map Gear task (<see cref="WorldMapGear"/>), numbered as the
/// party Gear followers number theirs: walking out of the parked ship (48 to 50), on foot (0 and
/// 1), calling the party aboard (8 and 9, one per slot) and walking back in (10 to 12) to ride
/// (2), the vanish (24 to 26), and the party's gathering after the descent (43 to 45, then 64).
/// </summary>
public enum WorldMapGearState
{
    /// <summary>On foot, but frozen while slot 0's Gear is vacant.</summary>
    Pending = 0,
    /// <summary>On foot under the pad.</summary>
    Active = 1,
    /// <summary>Riding the ship, copying its place and heading each frame.</summary>
    Aboard = 2,
    /// <summary>Sends party slot 1 aboard; the next state sends slot 2.</summary>
    Boarding = 8,
    /// <summary>Aims at the ship; two past <see cref="Boarding"/>, where slot 2's send leaves it.</summary>
    Reboarding = 10,
    WalkingToShip = 11,
    /// <summary>At the ship, waiting for it to take message 4.</summary>
    Boarded = 12,
    /// <summary>The first of the three vanish phases that <see cref="WorldMapGearVanish"/> steps.</summary>
    Vanishing = 24,
    /// <summary>Landed: the party is counted in, slot by slot.</summary>
    Settled = 43,
    /// <summary>Calls slot 1 to walk in; must stay directly after <see cref="Settled"/>.</summary>
    MemberWalking = 44,
    /// <summary>Calls slot 2 to walk in; must stay two after <see cref="Settled"/>.</summary>
    MemberSettles = 45,
    Disembarking = 48,
    WalkingOut = 49,
    WalkedOut = 50,
    /// <summary>Waits for the party's message-7 arrivals.</summary>
    FollowerSettled = 64,
}
