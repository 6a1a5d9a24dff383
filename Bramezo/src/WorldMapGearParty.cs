namespace Bramezo;

/// The leader's Gear links to the party: its size, which slots are in their Gear, how a follower is entered, which of them are present,
/// and each slot's follower, the leader's Gear and each slot's member task.
public sealed record WorldMapGearParty(System.Func<int> Count, System.Func<int, bool> InGear, System.Action<int> Enter, System.Func<int, bool> Present,
    System.Func<int, WorldMapGearFollower> Follower, System.Func<WorldMapGear> LeaderGear, System.Func<int, WorldMapPartyMember> Member);
