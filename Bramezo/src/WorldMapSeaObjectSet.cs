using Bramezo.Battling;

namespace Bramezo;

/// <summary>
/// The background object runner of a world map: the per-configuration lists
/// at 8009a034 name (init, update) pairs, walked until the zero entry, one
/// slot each from slot 15 on. Every slot runs its init once, then its update
/// each frame.
/// </summary>
public sealed class WorldMapSeaObjectSet
{
	public const long Lists = 0x8009A034L;
	public const long FirstSlot = 15;

	/// <summary>The task converted for a list entry's (init, update) pair - null where none is.</summary>
	public static WorldMapSeaObjectTask? Create(WorldMapPackage map, int slot, uint init, uint update)
	{
		// Exact (init, update) pairs are tried before the shape tables. An unmatched pair gives
		// null, which List turns into an exception.
		switch (init, update)
		{
			case (0x80087C6Cu, 0x80087FD0u): return new WorldMapThames(map, slot);
			case (0x80088570u, 0x80088720u): return new WorldMapDrift(map, slot);
			case (0x800879A8u, 0x80087A8Cu): return new WorldMapSpinningPair(map, slot);
			case (0x80088B40u, 0x80088D00u): return new WorldMapStoryObject(map, slot);
			case (0x80088F54u, 0x80088F5Cu): return new WorldMapIdleObject(map, slot);
		}
		foreach (var shape in WorldMapStandingCylinder.Shapes)
			if (init == shape.Init && update == shape.Update) return new WorldMapStandingCylinder(map, slot, shape);
		foreach (var shape in WorldMapTurnedPair.Shapes)
			if (init == shape.Init && update == shape.Update) return new WorldMapTurnedPair(map, slot, shape);
		return null;
	}

	/// <summary>The tasks of the configuration's list, in list order - every entry must be a converted one.</summary>
	public static IEnumerable<WorldMapSeaObjectTask> List(WorldMapPackage map)
	{
		var program = map.Program;
		// List pointers are four bytes apart by configuration: configuration 2 reads the word at
		// 8009A03C.
		long list = (uint)program.Word(Lists + map.Configuration * 4);
		for (int index = 0; ; index++)
		{
			// Each entry is eight bytes, init then update. A zero init ends the list, whatever its
			// update word holds.
			uint init = (uint)program.Word(list + index * 8);
			uint update = (uint)program.Word(list + index * 8 + 4);
			if (init == 0) yield break;
			// Slots count from 15 in list order, so the third entry (index 2) runs in slot 17.
			int slot = (int)FirstSlot + index;
			// The enumeration is lazy, so an unconverted entry throws only when it is reached,
			// after the earlier entries' tasks exist.
			yield return Create(map, slot, init, update)
				?? throw new NotSupportedException($"World-map {map.Configuration} object task slot {slot} ({init:x8} / {update:x8}) is not converted.");
		}
	}

	/// <summary>The battle-return set-up (the instruction run out of the per-configuration table at 8006faf4):
	/// the list entries it registers through 800976fc, as (slot, init) pairs.</summary>
	public static IReadOnlyList<(int Slot, uint Init)> ResumeInits(WorldMapProgram program, int configuration)
	{
		// The guarded words are checked before anything is interpreted, so another image fails
		// here rather than yielding wrong slots.
		program.Expect("battle-return set-up", ResumeWords);
		var result = new List<(int, uint)>();
		// Only configurations 3 to 8 have a run. Any other configuration gives an empty list,
		// after the check above.
		if (configuration < 3 || configuration > 8) return result;
		var registers = new int[32];

		void Execute(long address) // the run: every instruction but the calls
		{
			uint instruction = program.Code(address);
			int s = (int)((instruction >> 21) & 31), t = (int)((instruction >> 16) & 31);
			short imm = (short)instruction;
			switch (instruction >> 26)
			{
				// The immediate is sign-extended, as addiu adds it: 0xFFFD adds -3.
				case 9 when true: registers[t] = registers[s] + imm; break; // addiu
				// Shifting the short sets the upper half with the same bits lui gives: 0x800A
				// becomes 0x800A0000.
				case 0x0F when true: registers[t] = imm << 16; break;       // lui
				case 0 when instruction == 0: break;                         // sll zero, zero, zero
				default:
					throw new NotSupportedException($"The battle-return set-up instruction {instruction:x8} at {address:x8} is not one the resume run uses.");
			}
			// Register 0 always reads zero, so any write to it is undone.
			registers[0] = 0;
		}

		// The table starts at configuration 3: configuration 5 reads 8006FAFC.
		long run = (uint)program.Word(0x8006FAF4L + (configuration - 3) * 4);
		for (int calls = 0; run != 0x8007290C; calls++)
		{
			// The 64-call bound and the 80072878..8007290C window stop a run that loops or leaves
			// the set-up. Reaching 8007290C ends it.
			if (calls > 64 || run < 0x80072878 || run > 0x8007290C)
				throw new InvalidDataException($"The battle-return set-up of configuration {configuration} leaves its run at {run:x8}.");
			uint instruction = program.Code(run);
			// A jump target keeps the top four address bits and takes the low 26 bits as a word
			// index: 0x0C025DBF at 80072900 gives 800976FC.
			long delayed = (run & 0xF0000000L) | ((instruction & 0x3FFFFFF) << 2);
			switch (instruction >> 26)
			{
				case 3 when true: // jal 800976fc
					if (delayed != 0x800976FCL) throw new NotSupportedException($"The battle-return set-up calls {delayed:x8} at {run:x8}.");
					// The delay slot runs before the call, so its writes reach the arguments:
					// register 5 (a1) is the slot, register 4 (a0) the init.
					Execute(run + 4);
					result.Add(((int)registers[5], (uint)registers[4]));
					// This steps past the delay slot. The call's effect on registers isn't
					// modelled, so later entries start from the registers as left here.
					run += 8;
					break;
				case 2 when true: // j
					// The delay slot runs before control moves to the target.
					Execute(run + 4);
					run = delayed;
					break;
				default:
					// Any other instruction must be one Execute accepts, or the run throws.
					Execute(run);
					run += 4;
					break;
			}
		}
		return result;
	}

	private static readonly (long, uint)[] ResumeWords =
	[
		(0x800723FCL, 0x8C42C894u),
		(0x80072404L, 0x14400007u),
		(0x80072424L, 0x0C01D597u),
		(0x8007244CL, 0x0C021160u),
		(0x800726C4L, 0x8C63C894u),
		(0x800726D4L, 0x1062002Bu),
		(0x80072844L, 0x3C02800Au),
		(0x80072848L, 0x8C42C610u),
		(0x80072850L, 0x2443FFFDu),
		(0x80072854L, 0x2C620006u),
		(0x80072858L, 0x1040002Cu),
		(0x80072868L, 0x8C22FAF4u),
		(0x80072870L, 0x00400008u),
	];

	/// <summary>The tasks this set holds, in list order.</summary>
	public IReadOnlyList<WorldMapSeaObjectTask> Tasks => _tasks;
	private readonly WorldMapPackage _map;
	private readonly List<WorldMapSeaObjectTask> _tasks = [];

	/// <summary>The cylinders the tasks share - cleared on a battle return.</summary>
	public WorldMapCylinders Cylinders { get; } = new();
	public WorldMapLandmarkInstance[] Instances { get; private set; }

	public WorldMapThames? Thames { get; }
	public WorldMapDrift? Drift { get; }

	/// <summary>Every landmark instance the tasks move or turn.</summary>
	public IReadOnlyList<int> Owned { get; }

	private WorldMapSeaObjectSet(WorldMapPackage map, WorldMapTravelState travel, int progress)
	{
		_map = map;
		// Instances are placed before the inits run, since the inits read them through the frame.
		Instances = WorldMapLandmarkInstance.Place(map);
		_tasks.AddRange(List(map));
		Thames = _tasks.Find(task => task is WorldMapThames) as WorldMapThames;
		Drift = _tasks.Find(task => task is WorldMapDrift) as WorldMapDrift;
		// A sorted set merges instances that several tasks claim and orders them ascending.
		var owned = new SortedSet<int>();
		foreach (var task in _tasks) owned.UnionWith(task.Owned);
		Owned = [.. owned];
		var frame = Frame(travel, progress);
		// Inits run here with the starting frame. A task whose init returns 1 updates from the
		// first Advance on.
		foreach (var task in _tasks) task.Slot.State = task.Init(frame);
	}

	public WorldMapSeaObjectFrame Frame(WorldMapTravelState travel, int progress)
		=> new(Instances, travel, progress, Cylinders);

	/// <summary>
	/// Starts every task the configuration's list names, running their inits.
	/// Null when the list names none.
	/// </summary>
	public static WorldMapSeaObjectSet? Start(WorldMapPackage map, BramezoWorld world)
		=> Start(map, world.WorldMap, world.Variables.Read(0, false));

	public static WorldMapSeaObjectSet? Start(WorldMapPackage map, WorldMapTravelState travel, int progress)
	{
		var set = new WorldMapSeaObjectSet(map, travel, progress);
		// An empty list still builds the set and runs nothing; only then is null returned.
		return set._tasks.Count == 0 ? null : set;
	}

	/// <summary>
	/// The angles the last task that stored any stored this frame.
	/// </summary>
	public (short X, short Y, short Z)? ScratchAngles { get; private set; }

	public void Advance(BramezoWorld world)
		=> Advance(Frame(world.WorldMap, world.Variables.Read(0, false)));

	public void Advance(WorldMapSeaObjectFrame frame)
	{
		// each slot runs its init (state 0) or its update (state 1); state 3 waits
		ScratchAngles = null;
		foreach (var task in _tasks)
			switch (task.Slot.State)
			{
				case 0: task.Slot.State = task.RunInit(frame); break;
				// Each task's scratch is cleared first, so a frame in which it stores none doesn't
				// repeat its previous angles.
				case 1: task.ClearScratch(); task.Slot.State = task.Update(frame); if (task.ScratchAngles is { } turn) ScratchAngles = turn; break;
				case 3: break;
				default: throw new NotSupportedException($"World-map object task slot {task.SlotIndex} is in runner state {task.Slot.State} (80097800: 2 waits 8009788c, 4 releases 800978b0), which no object reaches in retail.");
			}
	}

	/// <summary>
	/// The set-up behind a battle's return: the cylinders and the Thames' headings are cleared,
	/// the instances are placed anew, and the slots the battle-return run registers are re-staged
	/// at their new inits.
	/// </summary>
	public void Resume()
	{
		Cylinders.Clear();
		Thames?.ClearHeadings();
		// A new array replaces Instances. Frames built before this still hold the old one.
		Instances = WorldMapLandmarkInstance.Place(_map);
		foreach (var (slot, init) in ResumeInits(_map.Program, _map.Configuration))
		{
			var task = _tasks.Find(task => task.SlotIndex == slot)
				?? throw new InvalidDataException($"World-map {_map.Configuration}: the battle return registers {init:x8} in slot {slot}, which holds no object task.");
			// State 0 makes the next Advance call RunInit, which runs Resume when the registered
			// init differs from the listed one. Slots that aren't registered keep their state.
			task.Slot.State = 0;
			task.Slot.Init = init;
		}
	}

	/// <summary>
	/// The exits of the two 16-byte records at 8009b6c4 and 8009b6d4: eight
	/// halves each, the fifth split into its low 14 bits and its top two, the
	/// last giving the exit kind.
	/// </summary>
	public static IEnumerable<WorldMapExit> Exits(WorldMapProgram program)
	{
		// The two records are 16 bytes apart, one exit each.
		long[] records = [0x8009B6C4L, 0x8009B6D4L];
		foreach (long record in records)
		{
			short Half(int offset) => program.Half(record + offset);
			// The fifth half's top two bits stay in place, giving 0, 4000, 8000 or C000 hex. The
			// byte cast keeps only the low byte of the last half.
			yield return new(Half(0), Half(2), Half(4), Half(6), Half(8) & 0x3FFF, Half(8) & 0xC000, Half(10), Half(12), (WorldMapExitKind)(byte)Half(14));
		}
	}
}
