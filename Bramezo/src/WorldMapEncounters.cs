using Bramezo.Field;

namespace Bramezo;

/// <summary>
/// The playable world map's tasks for one visit: the player task and its party on the trail, the
/// parked Yggdrasil they may board, the camera that follows them, and the random encounters their
/// steps draw. A drawn encounter leaves its formation, region and source for the stage.
/// </summary>
public sealed class WorldMapEncounters
{
    private readonly WorldMapPackage _map;
    private readonly bool _random;
    private readonly WorldMapCylinders _cylinders = new();
    private readonly WorldMapPartyMember?[] _members = new WorldMapPartyMember?[2];
    /// <summary>The step timers, armed as the field arms its own: the period, the count of
    /// encounters in it, and the steps they fall on.</summary>
    private readonly FieldEncounters _steps = new();
    private WorldMapPartyTrail? _trail;

    /// <param name="random">Whether steps draw random encounters.</param>
    public WorldMapEncounters(WorldMapPackage map, bool random)
    {
        _map = map;
        _random = random;
    }

    /// <summary>The player task, once <see cref="BeginFoot"/> has placed it.</summary>
    public WorldMapLeader? Leader { get; private set; }

    /// <summary>The Yggdrasil, where the travel words place it on the map.</summary>
    public WorldMapShip? Ship { get; private set; }

    /// <summary>The leader's map Gear; no converted entry starts the map mounted, so it stays
    /// unset and the party walks.</summary>
    public WorldMapGear? Gear { get; private set; }

    public WorldMapCamera? Camera { get; private set; }

    /// <summary>The travel mode the visit runs in: 1 on foot, the Yggdrasil form's mode aboard.</summary>
    public int TravelMode { get; private set; }

    /// <summary>The formation a step drew, or -1; the stage clears it when it starts the battle.</summary>
    public int Formation { get; set; } = -1;

    /// <summary>The encounter region the drawn formation came from, or -1.</summary>
    public int Region { get; private set; } = -1;

    /// <summary>The drawn region's packed source, or -1.</summary>
    public int Source { get; private set; } = -1;

    /// <summary>Starts a visit or resumes it after a battle: no encounter is pending, and the
    /// cylinder ring is empty until the tasks register again.</summary>
    public void Enter()
    {
        Formation = -1;
        Region = -1;
        Source = -1;
        _cylinders.Clear();
    }

    /// <summary>Places the player task on foot at the arrival, the present party members behind it
    /// on the trail and the Yggdrasil where the travel words park it, and arms the encounters.</summary>
    public void BeginFoot(BramezoWorld world, WorldMapArrivalPlace arrival)
    {
        var rules = _map.Controls;
        var travel = world.WorldMap;
        TravelMode = WorldMapScene.FootMode;
        _trail = new WorldMapPartyTrail(rules, arrival.X, arrival.Z, arrival.Heading);
        Leader = new WorldMapLeader(_map, rules, _trail, arrival.X, arrival.Z, arrival.Heading);
        for (int slot = 1; slot <= 2; slot++)
        {
            bool present = world.PartyIdentity(slot) != BramezoWorld.EmptyPartySlot;
            var member = WorldMapPartyMember.Start(_map, rules, _trail, slot, present, false, TravelMode,
                travel.Saved.AsSpan(0, 3), arrival, out _);
            if (member is not null) member.Leader = Leader;
            _members[slot - 1] = member;
        }
        Ship = null;
        // Only a Yggdrasil with a form, and not carrying the party, stands parked on the map.
        if (travel.YggdrasilType is >= 1 and <= 4 && !travel.Aboard)
        {
            int type = travel.YggdrasilType;
            var speeds = _map.Yggdrasil.Speeds;
            if (type >= speeds.Length || speeds[type] is not int speed)
                throw new InvalidOperationException($"Yggdrasil type {type} has no speed.");
            // The stored coordinates are whole units cut to 16 bits.
            Ship = new WorldMapShip(_map, rules, _cylinders, (short)travel.YggdrasilX << 12,
                (short)travel.YggdrasilZ << 12, travel.YggdrasilHeading, speed);
        }
        if (_random) _steps.Arm(_map.FootPeriod, _map.EncounterCount, world.NextRandom);
    }

    /// <summary>Starts the playable camera on what it follows.</summary>
    public void StartCamera(int travelMode, int heading)
    {
        Camera = new WorldMapCamera(_map);
        Camera.Start(travelMode, Followed(), heading);
    }

    /// <summary>One camera frame, following the player task or the ship it rides.</summary>
    public void CameraFrame(int held, int heading) => Camera?.Frame(held, Followed(), heading);

    /// <summary>The followed place: x, y and z, then an unused fourth word.</summary>
    private int[] Followed()
    {
        if (Ship is { State: (int)WorldMapShipState.Aboard } ship) return [ship.X, ship.Y, ship.Z, 0];
        if (Leader is { } leader) return [leader.X, leader.Y, leader.Z, 0];
        if (Gear is { } gear) return [gear.X, gear.Y, gear.Z, 0];
        return [0, 0, 0, 0];
    }

    /// <summary>
    /// One frame on foot: the ship registers its cylinder or, once the player task is aboard,
    /// drives; then the player task and the party members step, and a step draws the encounters.
    /// </summary>
    public void AdvanceFoot(BramezoWorld world, int held, int pressed, int camera)
    {
        var leader = Leader ?? throw new InvalidOperationException("The world map steps on foot before BeginFoot placed the player task.");
        var travel = world.WorldMap;
        if (Ship is { State: (int)WorldMapShipState.Boarding } boarding && leader.State == 2)
        {
            // The player task hides aboard last, so the party is in: the Yggdrasil carries it, the
            // camera takes the ship's views, and the steps count at the aboard period.
            boarding.Depart();
            travel.Flags = (ushort)(travel.Flags | 0x4000);
            TravelMode = travel.TravelMode(false);
            Camera?.MessageCamera(9);
            if (_random) _steps.Arm(_map.AboardPeriod, _map.EncounterCount, world.NextRandom);
        }
        bool sailed = Ship?.Frame(held, camera) ?? false;
        // Bit 0 is slot 0's own Gear on the map, bits 1 and 2 the members present.
        int present = Gear is null ? 0 : 1, count = 1;
        for (int slot = 1; slot <= 2; slot++)
            if (_members[slot - 1] is not null) { present |= 1 << slot; count++; }
        var party = new WorldMapLeader.Party(_members!, NoGearTask, NoOwnGear, present, 0, Ship!) { Count = count };
        bool stepped = leader.Frame(held, pressed, camera, WorldMapScene.FootMode, _cylinders, in party);
        foreach (var member in _members) member?.Frame(false, null, Ship!);
        if (Ship is { State: (int)WorldMapShipState.Aboard } ship)
        {
            // The travel words keep the ship's place in whole units, as a save reads them back.
            travel.YggdrasilX = (ushort)(ship.X >> 12);
            travel.YggdrasilY = (ushort)(ship.Y >> 12);
            travel.YggdrasilZ = (ushort)(ship.Z >> 12);
            travel.YggdrasilHeading = (ushort)ship.Heading;
            if (sailed) Step(world, ship.X, ship.Z);
        }
        else if (stepped) Step(world, leader.X, leader.Z);
    }

    /// <summary>One frame with no player task on foot: the Gear or the ship under the pad.</summary>
    public void AdvanceControl(BramezoWorld world, int held, int pressed, int camera)
    {
        if (Gear is { } gear)
        {
            if (gear.Frame(held, pressed, camera, world.WorldMap, out _)) Step(world, gear.X, gear.Z);
        }
        else if (Ship is { } ship && ship.Frame(held, camera)) Step(world, ship.X, ship.Z);
    }

    private static WorldMapGearFollower NoGearTask(int slot) =>
        throw new InvalidOperationException($"Party slot {slot} walks with no Gear task on the map.");

    private static WorldMapGear NoOwnGear() =>
        throw new InvalidOperationException("The player task walks with no map Gear of its own.");

    /// <summary>
    /// Counts one step against the armed timers. A step that falls on a timer draws a formation
    /// from the region under the place: the story progress picks the row of sixteen weights, and
    /// a random entry of the row names the formation.
    /// </summary>
    private void Step(BramezoWorld world, int x, int z)
    {
        if (!_random || _steps.Period == 0) return;
        // The timers hold steps 1 to Period + 1; the countdown runs from Period to 0 over them.
        int step = _steps.Period + 1 - _steps.Countdown;
        bool fires = Array.IndexOf(_steps.Timers, (ushort)step) >= 0;
        if (--_steps.Countdown < 0) _steps.Refill(world.NextRandom);
        // Metadata without the sixteen regions has no formations to draw.
        if (!fires || !_map.HasRegions) return;
        int region = _map.EncounterRegion(x, z);
        var table = _map.Regions[region];
        int row = _map.EncounterRow(world.Variables.Read(0, false));
        int formation = table.Weights[row * 16 + (world.NextRandom() * 16 >> 15)];
        // An entry past the sixteen formations of the region's block draws no battle.
        if (formation >= 16) return;
        Formation = formation;
        Region = region;
        Source = table.Source;
    }
}
