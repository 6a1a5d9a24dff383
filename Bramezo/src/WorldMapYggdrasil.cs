/*
 * Plays the Yggdrasil rider's scripted world-map departure one frame at a time. The constructor
 * takes a departure from the rules, or builds a sea departure for modes 4 and 5 from the map
 * program, and sets the speed, the start position (whole units shifted left by 12) and the
 * heading. Each Advance runs either the land waypoint machine (states 40–42) or the sea machine
 * (48–57). Both steer with AimAt, Move or Step, and Turn, which share the previous heading in
 * _saved. After each frame the caller reads Calls, Messages, Turned and Hull. Store copies the
 * position into a travel state.
 */
using System;
using System.Collections.Generic;
using Bramezo.Battling;

namespace Bramezo;

public sealed class WorldMapYggdrasil
{
	/// <summary>
	/// Address and word pairs passed to Program.Expect before the constructor reads ground height;
	/// the check runs only when a map is given.
	/// </summary>
	private static readonly (long Address, uint Word)[] HeightWords =
	{
		(0x8008E2D4, 0x0C024E5E), (0x8008E2DC, 0x3C03FFFC), (0x8008E2F0, 0x00431021), (0x8008E2F4, 0xAE22002C),
		(0x8008E39C, 0xAE24002C), (0x8008FC9C, 0x0C024E5E), (0x8008FCA4, 0x3C050001), (0x8008FCA8, 0x34A58000),
		(0x8008FCB4, 0x00451021), (0x8008FCB8, 0xAE42002C), (0x8008BFAC, 0x0C024E5E), (0x8008BFB4, 0xAE02002C),
		(0x8008E044, 0xA422EE60), (0x8008E058, 0xA422EE62),
	};

	/// <summary>
	/// Checked by SeaDeparture every time it builds a sea departure, so SeaDestinations runs this
	/// check once for each of the two modes.
	/// </summary>
	private static readonly (long Address, uint Word)[] SeaWords =
	{
		(0x8008E4C4, 0x24020030), (0x8008E4A8, 0x24020034), (0x8008FF54, 0x0C024E97), (0x8008FF60, 0x34A58000),
		(0x8008FF80, 0x8422B1D4), (0x8008FFA4, 0x8422B1D8), (0x8008FFE4, 0x14500004), (0x8008FFEC, 0x24040009),
		(0x8008FFF4, 0x24050010), (0x8008FFFC, 0x24020007), (0x80090010, 0x24030040), (0x800900F0, 0x0C024E97),
		(0x800900F8, 0x3C040001), (0x800900FC, 0x34848000), (0x80090128, 0x24040004), (0x80090160, 0x0C022458),
		(0x800901D0, 0x24020120), (0x800901E4, 0x24020006), (0x8009021C, 0x2404000A), (0x80090224, 0x24050011),
		(0x80090238, 0x3C02FFF0), (0x80090240, 0x24020200), (0x80090274, 0x2403005A), (0x800902D8, 0x24040009),
		(0x800902DC, 0x24050011), (0x800902E4, 0x240300B4), (0x80090318, 0x24020078), (0x80090340, 0x0C00E798),
		(0x80090344, 0x34840038), (0x80090354, 0x00021840), (0x80090360, 0x00031880), (0x8009038C, 0x3484FFFE),
		(0x80090394, 0x3403FFFF), (0x80090398, 0x24421000), (0x800903AC, 0x2404003F), (0x80090404, 0x0C022458),
		(0x80090414, 0x0C022532), (0x8009043C, 0x2404002B), (0x80090444, 0x2403005A), (0x80090450, 0x0C022532),
		(0x80090460, 0x000210C0), (0x80090498, 0x24020038), (0x800904A4, 0x0C022532), (0x80090500, 0x0C022458),
		(0x80090534, 0x24030080), (0x80090580, 0x240201F0), (0x800905AC, 0xA420F954), (0x800905C8, 0x000210C0),
	};

	private readonly WorldMapYggdrasilRules _rules;
	private readonly WorldMapDeparture _departure;
	private readonly int _speed;
	private readonly WorldMapPackage _map;
	/// <summary>
	/// Heading left by the previous Turn; the next turn is measured from it, so anything that sets
	/// Heading directly must also set this.
	/// </summary>
	private int _saved;
	/// <summary>
	/// Target in whole units, not shifted; Step compares it with X &gt;&gt; 12.
	/// </summary>
	private int _targetX;
	private int _targetZ;
	/// <summary>
	/// Per-frame direction from AimFrom: the sine and negated cosine of the heading.
	/// </summary>
	private int _directionX;
	private int _directionZ;
	/// <summary>
	/// Fixed drift direction for the sinking sequence, taken at heading 512.
	/// </summary>
	private int _sinkX;
	private int _sinkZ;

	public WorldMapYggdrasil(WorldMapYggdrasilRules rules,
		int mode, int x, int z, int heading, int type,
		WorldMapPackage map = null, int travelMode = 0, int? arrivalY = null)
	{
		_rules = rules;
		_map = map;
		if (map != null)
		{
			// The initialiser (8008e240) reads the land under the position and stands the rider on it.
			map.Program.Expect("Yggdrasil height", HeightWords);
			// Modes 4 and 5 start 64 whole units (0x40000 >> 12) below the ground; mode 7 needs
			// arrivalY; any other mode throws.
			Y = travelMode switch
			{
				4 or 5 => map.GroundHeight(x << 12, z << 12) - 0x40000,
				7 => arrivalY ?? throw new InvalidOperationException(
					"A travel-mode-7 departure reads the arrival place's y (8008e388, 8009c5b0), " +
					"which the arrival left unset."),
				_ => throw new NotSupportedException($"A scripted departure in travel mode " +
					$"{travelMode}: the init's height (8008e24c, table 80070a10) is not converted.")
			};
		}
		// A departure in the rules wins; the sea departure is built only when the rules have none
		// for mode 4 or 5.
		_departure = rules.Departures.TryGetValue(mode, out WorldMapDeparture departure)
			? departure
			: null;
		if (_departure == null && mode is 4 or 5)
		{
			_departure = SeaDeparture(map ?? throw new InvalidOperationException(
				$"The arrival-mode-{mode} sequence reads the map (80093a5c, the waypoints 8009b1d4)."), mode);
			// Other modes keep the initial BeginState and run the land waypoint machine.
			State = mode == 4 ? SailStarting : SinkStarting;
		}
		if (_departure == null)
			throw new InvalidOperationException(
				$"World-map arrival mode {mode} has no scripted Yggdrasil sequence " +
				"(8008e474: modes 3, 4 and 5; mode 2 is WorldMapShip's).");
		// The rider's speed (8008e370, 80070b08: types 0–3), read by the init (8008e284). A
		// table entry the init never reads (types 4–7) is unset, and a type the program never
		// passed arrives as the generator's default 0; either way no speed was chosen.
		if ((uint)type >= (uint)rules.Speeds.Length || rules.Speeds[type] is not int speed)
			throw new InvalidOperationException($"Yggdrasil type {type} has no speed.");
		_speed = speed;
		// Reads travelMode, not mode.
		PartsHidden = travelMode is 4 or 5; // Init (80093368/8009b56c, 800936bc)
		X = x << 12;
		Z = z << 12;
		Heading = heading & 0xFFFF;
		_saved = Heading;
		Turned = (Heading, 0);
	}

	public int X { get; private set; }
	public int Z { get; private set; }
	public int? Y { get; private set; }
	public int Heading { get; private set; }
	public bool PartsHidden { get; }
	public int Aim { get; private set; }
	public int State { get; private set; } = BeginState;
	public int Index { get; private set; }
	public int Timer { get; private set; }
	public bool Done { get; private set; }
	public WorldMapCamera Camera { get; set; }
	public readonly List<WorldMapCutsceneCall> Calls = new();
	public readonly List<(int Id, int Number)> Messages = new();

	/// <summary>
	/// Adds a quarter turn (1024 of 4096) to the arctangent and wraps it to 12 bits; for example
	/// 3500 + 1024 = 4524 becomes 428.
	/// </summary>
	internal static (int Heading, int X, int Z) AimFrom(WorldMapYggdrasilRules rules,
		int x, int z, int targetX, int targetZ)
	{
		int heading = (rules.Arctangent.Atan2((targetZ << 12) - z, (targetX << 12) - x) + 1024)
			& 0xFFF;
		return (heading, BattlingMath.Sin(heading), -BattlingMath.Cos(heading));
	}

	private void AimAt(int x, int z)
	{
		(Heading, _directionX, _directionZ) = AimFrom(_rules, X, Z, x, z); // (800930e0)
	}

	/// <summary>
	/// Writes the stepped position back and, when there is a map, puts Y on the ground at the new
	/// point.
	/// </summary>
	private int Move()
	{
		int x = X;
		int z = Z;
		int reached = Step(_rules, _speed, _targetX, _targetZ, _directionX, _directionZ, ref x, ref z);
		X = x;
		Z = z;
		if (_map != null)
			Y = _map.GroundHeight(X, Z);
		return reached;
	}

	/// <summary>
	/// Returns bit 1 when X is within Arrive of its target and bit 2 for Z; 3 means both. Each axis
	/// stops on its own, so the rider can slide along one axis after the other arrives. With Arrive
	/// 2, x = 100 &lt;&lt; 12 and target 101, the gap is 1, so bit 1 is set and x does not move.
	/// The step is speed / 2 in integer division, so speed 5 moves 2 per direction unit.
	/// </summary>
	internal static int Step(WorldMapYggdrasilRules rules, int speed, int targetX, int targetZ,
		int dx, int dz, ref int x, ref int z)
	{
		int step = speed / 2;
		int reached = 0;
		if (Math.Abs(targetX - (x >> 12)) < rules.Arrive)
			reached |= 1;
		else
			x += dx * step;
		if (Math.Abs(targetZ - (z >> 12)) < rules.Arrive)
			reached |= 2;
		else
			z += dz * step;
		// Keeps coordinates in 27 bits, so a negative value becomes a large positive one.
		x &= 0x7FFFFFF;
		z &= 0x7FFFFFF;
		return reached;
	}

	/// <summary>
	/// The lists are cleared first, so they hold only this frame's output; once Done is set, later
	/// calls return false with empty lists.
	/// </summary>
	public bool Advance()
	{
		Calls.Clear();
		Messages.Clear();
		if (Done == true)
			return false;
		if (State >= SailStarting)
		{
			// Read before SeaFrame changes State, so Turned follows the state at the start of the
			// frame.
			bool dives = State <= SailReaching || State == SinkStarting;
			SeaFrame();
			if (dives)
				Turned = (Heading, Camera?.Roll ?? 0); // 80026ee8-8002722c
			return Done;
		}
		// Read before the state changes, so the frame that picks the last waypoint and enters
		// state 42 still moves once.
		bool moving = State is BeginState or BeginState + 1;
		if (State == BeginState)
		{
			if (_map != null) // 800931bc: the height 98304 rides on the land beneath the camp
				Y = _map.GroundHeight(X, Z) + HolderLift;
			State = BeginState + 1;
			(_targetX, _targetZ) = _departure.Waypoints[Index];
			AimAt(_targetX, _targetZ); // (800930e0)
			Aim = Heading;
			if (++Index == 2)
				Messages.Add((9, 15));
			if (Index == _departure.Waypoints.Length) // (800931dc)
			{
				State = BeginState + 2;
				Timer = _departure.Wait;
				Messages.Add((0, 13));
			}
		}
		else if (State == BeginState + 2 && --Timer < 0)
			Done = true;
		if (moving && Move() == 3)
			State--;
		Turn();
		if (Y is int height) // 80027ba4(8009c5e0): the body and pennants follow the rider
		{
			// Coordinates and height are sent in whole units, cut to 16 bits.
			Calls.Add(new WorldMapCutsceneCall(0x80089160, new int[]
			{
				1, 1, (short)(X >> 12), (short)(height >> 12), (short)(Z >> 12), 0x1F8000A0, 0,
				(short)Heading, Camera?.Roll ?? 0,
			}));
		}
		Turned = (Heading, Camera?.Roll ?? 0);
		return Done;
	}

	public WorldMapDeparture Departure => _departure;
	public (int Heading, int Roll) Turned { get; private set; }

	/// <summary>
	/// Builds the hull matrix with Y taken as 0 while the height is unknown.
	/// </summary>
	public BattlingMatrix Hull() =>
		WorldMapShipParts.Hull(0, Turned.Heading, Turned.Roll, X, Y.GetValueOrDefault(), Z);

	/// <summary>
	/// Writes whole units cut to 16 bits; Y is written only once a height is known.
	/// </summary>
	public void Store(WorldMapTravelState travel)
	{
		travel.YggdrasilX = (ushort)(X >> 12);
		travel.YggdrasilZ = (ushort)(Z >> 12);
		travel.YggdrasilHeading = (ushort)Heading;
		if (Y is int y)
			travel.YggdrasilY = (ushort)(y >> 12);
	}

	public WorldMapSurfaceClock Surface { get; set; }

	// (80092b04, 80093054, 8009af80): modes 4 and 5 arrive at the two places the voyage
	// could have come from.
	private const long SailTable = 0x8009B1D4;

	public static IEnumerable<(int Field, int Entry)> SeaDestinations(WorldMapPackage map)
	{
		foreach (int mode in new[] { 4, 5 })
		{
			WorldMapDeparture departure = SeaDeparture(map, mode);
			yield return (departure.Field, departure.Entry);
		}
	}

	/// <summary>
	/// Mode 5 has no waypoints. Mode 4 reads seven X and Z halves with an 8-byte stride, Z four
	/// bytes after X.
	/// </summary>
	private static WorldMapDeparture SeaDeparture(WorldMapPackage map, int mode)
	{
		WorldMapProgram program = map.Program;
		program.Expect($"Yggdrasil arrival mode {mode}", SeaWords);
		if (mode == 5)
			return new WorldMapDeparture(Array.Empty<(int, int)>(), 128, 496, 0);
		var waypoints = new (int X, int Z)[7]; // 80092a54–80092a8c / 80092c40–80092c78
		for (int i = 0; i < 7; i++)
			waypoints[i] = ((int)program.Half(SailTable + i * 8), (int)program.Half(0x8009B1D8 + i * 8));
		return new WorldMapDeparture(waypoints, 64, 288, 6); // 80092ae0 / 80092ca4 / 800932e0
	}

	// The ocean surface under a point — (80093a5c): the surface drawer (8008eb8c) paid
	// once per voyage, its offsets (0,0) and step 11..13 the map draw's (80027d9c).
	private int Sea(int x, int z)
	{
		WorldMapPackage map = _map ?? throw new InvalidOperationException(
			"The arrival-mode-4 sail rides the sea surface (80093a5c) of a map it was not given.");
		WorldMapSurfaceClock clock = Surface ?? throw new InvalidOperationException(
			"The arrival-mode-4 sail reads the sea surface (80093a5c) without the map's draw " +
			"clock 8009c5bc.");
		return map.SurfaceHeight(x, z, clock.Clock, clock.Phase);
	}

	/// <summary>
	/// Takes y already in whole units, unlike X and Z, which are shifted here.
	/// </summary>
	private void Emit(int group, int y)
	{
		Calls.Add(new WorldMapCutsceneCall(0x80089160, new int[]
		{
			group, 1, (short)(X >> 12), (short)y, (short)(Z >> 12), 0x1F8000A0, 0, (short)Heading,
			Camera?.Roll ?? 0,
		}));
	}

	private void Stop(int group) => Calls.Add(new WorldMapCutsceneCall(0x800894C8, new[] { group }));

	private const int BeginState = 40; // Init's path record (80093bb8)
	private const int SailStarting = 48; // Start, 800935fc
	private const int SailReaching = 50;
	private const int SinkStarting = 52; // the turn and the sinking (80093334)
	private const int SinkHolding = 55;
	private const int CinematicPorts = 56;
	private const int CinematicSeconds = 57;
	/// <summary>
	/// 98304 is 24 whole units (24 &lt;&lt; 12). ShipSinking adds one whole unit per frame.
	/// </summary>
	private const int HolderLift = 98304;
	private const int ShipSinking = 4096;
	private const int SinkSpeed = 8;

	/// <summary>
	/// States 48–50 sail; every later state runs the sinking sequence.
	/// </summary>
	private void SeaFrame()
	{
		if (State <= SailReaching)
			Sail();
		else
			Sink();
	}

	/// <summary>
	/// Works like the land machine, but reads waypoints straight from the table, ends after seven
	/// and waits a fixed 64 frames rather than the departure's Wait. The check State &lt;
	/// SailReaching keeps an arrival during the final wait from dropping back into state 49.
	/// </summary>
	private void Sail()
	{
		if (State == SailStarting)
		{
			State = SailStarting + 1;
			Y = Sea(X, Z) + HolderLift; // (80093a34): the gerstal wave under the craft
			long table = SailTable + Index * 8;
			int x = _map.Program.Half(table), z = _map.Program.Half(table + 4);
			(_targetX, _targetZ) = (x, z);
			AimAt(_targetX, _targetZ); // (80093730/80093788: 8008dc58's arctangent turn)
			Aim = Heading;
			if (++Index == 2) // 80093880
				Messages.Add((9, 16));
			if (Index == 7) // (800939a4)
			{
				Messages.Add((0, 13));
				Timer = 64; // 80092c18 / 80092aec: 2.13s at 30Hz
				State = SailReaching;
			}
		}
		else if (State == SailReaching && --Timer < 0) // (800934c0)
			Done = true;
		if (Move() == 3 && State < SailReaching) // (80093054)
			State--;
		Turn();
		// Replaces the ground height Move set with the sea surface plus the lift.
		int y = Sea(X, Z) + HolderLift; // 80027ba4: the ship drapes over the wave (frame 1)
		Y = y;
		Emit(4, y >> 12);
	}

	/// <summary>
	/// Wraps the turn into −2048..2048 and limits it to _rules.Turn per frame. With _saved 4090 and
	/// Aim 10 the raw turn is −4080 and becomes +16; if the limit is 64, Heading becomes 10 at
	/// once.
	/// </summary>
	private void Turn()
	{
		int turn = Aim - _saved;
		if (Math.Abs(turn) > 2048)
			turn += turn < 0 ? 4096 : -4096;
		// A turn within the limit takes Heading straight to Aim.
		if (Math.Abs(turn) > _rules.Turn) // 8008eae0
			Heading = _saved + (turn >= 0 ? _rules.Turn : -_rules.Turn);
		else
			Heading = Aim;
		Heading &= 0xFFF;
		_saved = Heading;
	}

	/// <summary>
	/// The timers run 90, 180, 120, 90 and 128 frames, each lasting one frame more than its value.
	/// State 52 falls through into 53 in the same frame. States 56 and 57 only drift and return, so
	/// they do not wrap, change Y or emit anything.
	/// </summary>
	private void Sink()
	{
		WorldMapPackage map = _map ?? throw new InvalidOperationException(
			"The arrival-mode-5 sequence wraps its place in a map (80093354) it was not given.");
		bool wave = true;
		switch (State)
		{
		case SinkStarting: // (80093334)
			Messages.Add((10, 17));
			State = SinkStarting + 1;
			Y = -0x100000;
			Heading = 512;
			_saved = Heading;
			(_sinkX, _sinkZ) = (BattlingMath.Sin(512), -BattlingMath.Cos(512));
			Timer = 90;
			Aim = 0;
			goto case SinkStarting + 1;
		case SinkStarting + 1:
			if (--Timer < 0)
			{
				Messages.Add((9, 17));
				Timer = 180;
				State = SinkStarting + 2;
			}
			break;
		case SinkStarting + 2:
			if (--Timer < 0)
			{
				Timer = 120;
				State = SinkHolding;
				Calls.Add(new WorldMapCutsceneCall(0x80039E60, new[] { 56 }));
			}
			break;
		case SinkHolding:
			if (--Timer < 0)
			{
				Timer = 90;
				State = CinematicPorts;
				Stop(43);
			}
			wave = false;
			break;
		case CinematicPorts:
			if (--Timer < 0)
			{
				Messages.Add((0, 13));
				Timer = 128; // 4.27s at 30Hz
				State = CinematicSeconds;
			}
			Drift();
			return;
		case CinematicSeconds:
			if (--Timer < 0)
				Done = true;
			Drift();
			return;
		}
		int x = X;
		int z = Z;
		if (wave)
		{
			x += _sinkX * 12;
			z += _sinkZ * 12;
			WorldMapMover.Wrap(ref x, ref z, map);
			X = x;
			Z = z;
			// Y starts at −0x100000 and rises 0x1000 a frame. Group 63 is stopped until Y reaches
			// −0xFFFF..0xFFFF, which first happens on the 241st wave frame.
			int shipY = Y!.Value + ShipSinking;
			Y = shipY;
			if ((uint)(shipY + 0xFFFF) > 0x1FFFE)
			{
				Stop(63);
				return;
			}
			Emit(63, shipY >> 12);
		}
		else
		{
			// Only state 55 reaches this branch; the frame that moves on to 56 stops group 43
			// rather than emitting it.
			x += _sinkX * SinkSpeed;
			z += _sinkZ * SinkSpeed;
			WorldMapMover.Wrap(ref x, ref z, map);
			X = x;
			Z = z;
			Y = Y!.Value + ShipSinking;
			if (State == CinematicPorts)
				Stop(43);
			else
				Emit(43, 0);
		}
	}

	/// <summary>
	/// Moves without wrapping to the map and without changing Y.
	/// </summary>
	private void Drift()
	{
		X += _sinkX * SinkSpeed;
		Z += _sinkZ * SinkSpeed;
	}
}
