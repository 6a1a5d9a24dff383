namespace Bramezo;

/// <summary>
/// The input of a background object's update: the set's landmark instances,
/// the sea's standing and its progress, and the cylinders the tasks share.
/// </summary>
public readonly record struct WorldMapSeaObjectFrame(
	WorldMapLandmarkInstance[] Instances, WorldMapTravelState Travel, int Progress,
	WorldMapCylinders Cylinders);

/// <summary>
/// One slot of the runner: its init and update routines, the runner state
/// and the object state the tasks keep.
/// </summary>
public abstract class WorldMapSeaObjectTask(WorldMapPackage map, int slot, uint init, uint update)
{
	public int SlotIndex { get; } = slot;
	/// <summary>
	/// The slot starts with the listed routines. A battle return may later replace Init.
	/// </summary>
	public WorldMapTaskSlot Slot { get; } = new() { Init = init, Update = update };
	protected WorldMapPackage Map { get; } = map;

	protected WorldMapProgram Program { get; } = map.Program;

	/// <summary>The init the list registered - RunInit runs Init while the slot still holds it, Resume otherwise.</summary>
	public uint ListedInit { get; } = init;

	/// <summary>
	/// Before any battle return Slot.Init equals ListedInit, so only a re-staged slot holding a
	/// different init reaches Resume.
	/// </summary>
	public short RunInit(WorldMapSeaObjectFrame frame)
		=> Slot.Init == ListedInit ? Init(frame) : Resume(Slot.Init, frame);

	/// <summary>An init the battle-return set-up registered; a task that supports one overrides this.</summary>
	public virtual short Resume(uint routine, WorldMapSeaObjectFrame frame)
		=> throw new NotSupportedException($"World-map object task slot {SlotIndex} ({ListedInit:x8} / {Slot.Update:x8}): the resume init {routine:x8} registered by 80072844..80072908 is not converted.");

	public abstract short Init(WorldMapSeaObjectFrame frame);
	public abstract short Update(WorldMapSeaObjectFrame frame);

	/// <summary>The landmark instances the task moves or turns.</summary>
	public abstract IEnumerable<int> Owned { get; }

	/// <summary>Fails loudly if the code the task assumes reads otherwise - the tasks were
	/// converted for one image, and another image must not be run on them.</summary>
	protected void Expect(string what, params (long Address, long End, string Digest)[] ranges)
	{
		// The first range whose digest differs throws, and later ranges go unchecked.
		foreach (var (address, end, digest) in ranges) if (Program.Digest(address, end) != digest)
			throw new InvalidDataException($"Unverified {what}: {address:x8}..{end:x8} has digest {Program.Digest(address, end)}, expected {digest}.");
	}

	/// <summary>The configuration's unsigned half out of a per-configuration table of the given stride.</summary>
	protected int Table(long table, int stride, int part = 0)
		=> (ushort)Program.Half(table + Map.Configuration * stride + part * 2);

	/// <summary>Stores the instance's position, shifted by 12, in the slot words 0x28..0x30 (Y raised by lift).</summary>
	protected void PlaceAt(WorldMapLandmarkInstance instance, int lift = 0)
	{
		// Positions are stored shifted by 12 (4096 per unit): X = 5 stores 20480. Lift is added
		// after the shift, so it is in shifted units.
		Slot.Word(0x28, instance.X << 12);
		Slot.Word(0x2C, (instance.Y << 12) + lift);
		Slot.Word(0x30, instance.Z << 12);
	}

	/// <summary>The angles the task stored this frame (X, Y, Z), if any.</summary>
	public (short X, short Y, short Z)? ScratchAngles { get; protected set; }
	/// <summary>
	/// The set calls this before each update.
	/// </summary>
	internal void ClearScratch() => ScratchAngles = null;
}
