using Bramezo.Battling;

namespace Bramezo;

/// <summary>
/// The Yggdrasil on the world map (task 7). Parked, it stands on the ground, keeps its cylinder in
/// the map's ring so a mover walking into it can board, and names the heading a Gear walks out of
/// it along. Boarding counts the riders that take message 4 until the player task is aboard; then
/// the player drives it under the pad.
/// </summary>
public sealed class WorldMapShip : IWorldMapTaskTarget
{
    /// <summary>The task number the ship's cylinders carry as their owner.</summary>
    public const int Task = 7;

    private readonly WorldMapPackage _map;
    private readonly WorldMapControlRules _rules;
    private readonly int _speed;
    private int _message;

    /// <summary>A ship parked at a place (whole-unit coordinates shifted by 12) and heading.</summary>
    /// <param name="speed">The form's driving speed, from the Yggdrasil rules' speed table.</param>
    public WorldMapShip(WorldMapPackage map, WorldMapControlRules rules, WorldMapCylinders cylinders,
        int x, int z, int heading, int speed)
    {
        _map = map;
        _rules = rules;
        _speed = speed;
        Cylinders = cylinders;
        X = x;
        Z = z;
        // Headings keep 16 bits, as every map task keeps them.
        Heading = heading & 0xffff;
        Park();
    }

    public int X { get; private set; }
    public int Y { get; private set; }
    public int Z { get; private set; }
    public int Heading { get; private set; }

    /// <summary>A <see cref="WorldMapShipState"/>, as an int.</summary>
    public int State { get; private set; }

    /// <summary>The heading a Gear walks out along, or -1 where every heading is blocked.</summary>
    public int DisembarkHeading { get; private set; } = -1;

    /// <summary>The riders taken aboard since the ship was parked.</summary>
    public int Riders { get; private set; }

    /// <summary>The map's cylinder ring, which the ship registers in and its riders test.</summary>
    public WorldMapCylinders Cylinders { get; }

    /// <summary>Takes a message while none is pending; 4 is a rider stepping aboard.</summary>
    public bool Send(int message)
    {
        if (_message != 0) return false;
        _message = message;
        return true;
    }

    /// <summary>Stands the ship on the ground at its place and finds its disembark heading.</summary>
    private void Park()
    {
        State = (int)WorldMapShipState.Parked;
        Riders = 0;
        Y = _map.GroundHeight(X, Z) - _rules.ParkedLift;
        DisembarkHeading = -1;
        // The headings are tried from the ship's own round the circle, one step apart; the first
        // whose point at the disembark distance the disembark mover may enter is taken.
        for (int turn = 0; turn < 0x1000; turn += _rules.DisembarkStep)
        {
            int heading = (Heading + turn) & 0xfff;
            int x = X + BattlingMath.Sin(heading) * _rules.DisembarkDistance;
            int z = Z - BattlingMath.Cos(heading) * _rules.DisembarkDistance;
            WorldMapMover.Wrap(ref x, ref z, _map);
            if (_map.MayEnter(_rules.DisembarkMover, _map.TerrainType(x, z)))
            {
                DisembarkHeading = heading;
                break;
            }
            // A step of 0 would try the same heading forever.
            if (_rules.DisembarkStep <= 0) break;
        }
    }

    /// <summary>Marks the boarding done: the player task rides, and the pad drives.</summary>
    public void Depart()
    {
        if (State != (int)WorldMapShipState.Boarding)
            throw new InvalidOperationException($"The Yggdrasil departs from state {State}, not while boarding.");
        State = (int)WorldMapShipState.Aboard;
        Y = _map.GroundHeight(X, Z) - _rules.BoardLift;
    }

    /// <summary>
    /// One frame of the ship. Parked and boarding, it takes a pending rider and registers its
    /// cylinder; aboard, it turns toward the held direction by at most <see cref="WorldMapControlRules.ShipTurn"/>
    /// and moves on its driving terrain. Returns true on a frame that moved.
    /// </summary>
    public bool Frame(int held, int camera)
    {
        if (_message == 4)
        {
            _message = 0;
            Riders++;
            if (State == (int)WorldMapShipState.Parked) State = (int)WorldMapShipState.Boarding;
        }
        if (State != (int)WorldMapShipState.Aboard)
        {
            // The cylinder stands on the ship's place, raised by the parked lift like the ship.
            Cylinders.Register(Task, X, Y, Z, _rules.ShipRadius, _rules.ShipHeight);
            return false;
        }
        int wanted = Heading;
        if (!_rules.Steer(held, camera, ref wanted, out _, out _)) return false;
        // The turn goes the short way round the 4096-step circle.
        int difference = (wanted - Heading) & 0xfff;
        if (difference > 2048) difference -= 4096;
        difference = Math.Clamp(difference, -_rules.ShipTurn, _rules.ShipTurn);
        Heading = (Heading + difference) & 0xfff;
        int vx = BattlingMath.Sin(Heading), vz = -BattlingMath.Cos(Heading);
        if (!WorldMapMover.Step(_map, _rules.ShipTerrain, X, Z, ref vx, ref vz, _speed << 12, out int x, out int z))
            return false;
        X = x;
        Z = z;
        Y = _map.GroundHeight(X, Z) - _rules.DrivingLift;
        return true;
    }
}
