using System.Numerics;
using Bramezo.Battling;

namespace Bramezo;

/// <summary>
/// A pair of landmark instances turned together: each update advances the
/// slot's yaw (word 0x50) by its step (word 0x54) and rebuilds both
/// instances' rotation from it. The pair comes from a per-configuration
/// table or is fixed.
/// </summary>
public sealed class WorldMapTurnedPair : WorldMapSeaObjectTask
{
	public readonly record struct Shape(
		uint Init, uint Update, long Table, int First, int Second, (long Address, long End, string Digest) Words);

	public static readonly Shape Listed = new(0x800877E0, 0x80087804, 0x8009B624, -1, -1,
		(0x800877E0L, 0x80087904L, "38f20168d36e4971"));
	public static readonly Shape Fixed = new(0x80087710U, 0x80087734U, 0, 12, 14,
		(0x80087710L, 0x800877E0L, "3177ab20ba27d65e"));

	public static readonly Shape[] Shapes = [Listed, Fixed];
	private readonly int _first, _second;

	public WorldMapTurnedPair(WorldMapPackage map, int slot, Shape shape) : base(map, slot, shape.Init, shape.Update)
	{
		// This is checked in the constructor, so a mismatched image fails while the list is built,
		// before any init runs.
		Expect("turned pair task", shape.Words);
		// A negative First marks the listed shape, whose pair is the configuration's two halves
		// from its table.
		if (shape.First < 0)
		{
			// With stride 4, configuration 2 reads 8009B62C and 8009B62E.
			int landmark = Table(shape.Table, 4);
			_first = landmark; _second = Table(shape.Table, 4, 1);
		}
		else (_first, _second) = (shape.First, shape.Second);
	}

	public override IEnumerable<int> Owned => [_first, _second];

	public override short Init(WorldMapSeaObjectFrame frame)
	{
		Slot.Word(0x50, 0);
		// Yaw starts at 0 and steps by 8. Returning 1 moves the slot on to updates.
		Slot.Word(0x54, 8);
		return (short)1;
	}

	public override short Update(WorldMapSeaObjectFrame frame)
	{
		// Yaw wraps at 0x1000, so 4088 + 8 gives 0, and at step 8 a full turn takes 512 frames.
		int yaw = (Slot.Word(0x50) + Slot.Word(0x54)) & 0xFFF;
		Slot.Word(0x50, yaw);
		foreach (int index in new[] { _first, _second })
		{
			var instance = frame.Instances[index];
			BattlingMath.RotMatrix(0, instance.RotationY, (short)yaw, ref instance.Rotation);
			instance.Turned = true;
		}
		// Only the first instance's RotationY is reported.
		ScratchAngles = (0, frame.Instances[_first].RotationY, (short)yaw);
		return 1;
	}
}
