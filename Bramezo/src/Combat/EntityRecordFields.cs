/*
 * Turns a 0-based selector index into a record offset using one of two 24-entry tables, then reads
 * or writes the scalar at that offset by dispatching to a named property on the character or on
 * its gear. These are two separate steps: ByteOffset or WordOffset yields an offset, and the Read
 * and Write helpers take that offset or any raw offset. Dispatch keys on both offset and width, so
 * each offset answers to only one width, and any pair with no case throws NotSupportedException
 * instead of falling back to a nearby field.
 */
namespace Bramezo.Combat;

/// <summary>
/// Entity record scalars viewed through the two live 24-entry read helpers.
/// Selector tables live at 8006FB7C (byte) and 8006FBDC (word). Each selector resolves to a record
/// offset, and each offset is served by a typed owner on the character or its gear.
/// </summary>
public static class EntityRecordFields
{
	const int GearRecord = 164;

	/// <summary>
	/// Position matters because callers address entries by index, e.g. selector 7 yields 0x2d,
	/// which Read serves as the character's Armour.
	/// </summary>
	public static ReadOnlySpan<int> ByteSelectors => new[]
	{
		0x04, 0x56, 0xe0, 0xe3, 0x58, 0x59, 0x5a, 0x2d, 0x5d, 0x5b, 0x5c, 0x5e, 0x5f, 0x60, 0x61, 0x64,
		0x65, 0x66, 0x67, 0x13c, 0xb6, 0x140, 0x141, 0x142
	};

	/// <summary>
	/// Word order does not follow offset order: selector 0 yields 0x4e (CombatMaxHp) and selector 1
	/// yields 0x4c (Hp).
	/// </summary>
	public static ReadOnlySpan<int> WordSelectors => new[]
	{
		0x4e, 0x4c, 0x7c, 0x7e, 0x80, 0x82, 0x84, 0x86, 0x88, 0x8a, 0x8c, 0x8e, 0x110, 0x114, 0x116,
		0x120, 0x122, 0x124, 0x126, 0x128, 0x12a, 0x34, 0x36, 0x38
	};

	public static int ByteOffset(int selector)
	{
		// The uint cast folds the negative check into the upper bound: -1 becomes 4294967295 and
		// fails the same comparison as 24, so valid selectors are 0 through 23.
		if ((uint)selector >= ByteSelectors.Length)
			throw new ArgumentOutOfRangeException(nameof(selector), $"Byte property selector {selector} is past the 24 cases of 8006fb7c.");
		return ByteSelectors[selector];
	}

	public static int WordOffset(int selector)
	{
		// Same single-compare range check as ByteOffset, so negative selectors also throw here.
		if ((uint)selector >= WordSelectors.Length)
			throw new ArgumentOutOfRangeException(nameof(selector), $"Word property selector {selector} is past the 24 cases of 8006fbdc.");
		return WordSelectors[selector];
	}

	/// <summary>
	/// Masks to the low 8 bits whatever the property holds, so a property holding 300 reads back as
	/// 44.
	/// </summary>
	public static int ReadByte(CharacterState @record, int offset) => (int)(Read(@record, offset, 1) & 0xff);
	/// <summary>
	/// Keeps the low 16 bits, so results lie in 0..65535; a property holding 70000 reads back as
	/// 4464.
	/// </summary>
	public static int ReadWord(CharacterState @record, int offset) => (int)(Read(@record, offset, 2) & 0xffff);
	/// <summary>
	/// The value is masked before it reaches the property, so WriteByte(c, 0x58, 300) stores 44 and
	/// passing -1 stores 255.
	/// </summary>
	public static void WriteByte(CharacterState @record, int offset, int value) => Write(@record, offset, 1, value & 0xff);
	/// <summary>
	/// Masks to 16 bits before storing, so a negative input lands as its two's-complement word,
	/// e.g. -2 stores 65534.
	/// </summary>
	public static void WriteWord(CharacterState @record, int offset, int value) => Write(@record, offset, 2, value & 0xffff);

	/// <summary>
	/// Width must match as well as offset, so ReadWord(c, 0x004) throws even though ReadByte(c,
	/// 0x004) succeeds.
	/// </summary>
	static long Read(CharacterState c, int offset, int width)
	{
		// Gear is fetched once, before dispatch, even when the offset resolves to the character
		// itself.
		var gear = c.Gear;
		// Some selector-table offsets have no arm: byte offsets such as 0x5d or 0x64 and word
		// offset 0x110 reach the default and throw, while 0x100 to 0x103 have arms but appear in
		// neither table, so only a raw offset reaches them.
		return offset switch
		{
			0x004 when width == 1 => c.PowerTrait0,
			0x02d when width == 1 => c.Armour,
			0x056 when width == 1 => c.CommandLoadout,
			0x058 when width == 1 => c.CombatAttack,
			0x059 when width == 1 => c.CombatDefence,
			0x05a when width == 1 => c.CombatAgility,
			0x05b when width == 1 => c.CombatEther,
			0x05c when width == 1 => c.CombatEtherDefence,
			0x05e when width == 1 => c.CombatHit,
			0x05f when width == 1 => c.CombatEvade,
			0x060 when width == 1 => c.SpecialAccuracy,
			0x04c when width == 2 => c.Hp,
			0x04e when width == 2 => c.CombatMaxHp,
			0x034 when width == 2 => c.Status34,
			0x036 when width == 2 => c.Status36,
			0x038 when width == 2 => c.Status38,
			0x07c when width == 2 => c.Status7c,
			0x07e when width == 2 => c.Status7e,
			0x080 when width == 2 => c.Status80,
			0x082 when width == 2 => c.Status82,
			0x084 when width == 2 => c.Status84,
			0x086 when width == 2 => c.Status86,
			0x088 when width == 2 => c.Status88,
			0x08a when width == 2 => c.Status8a,
			0x08c when width == 2 => c.Status8c,
			0x08e when width == 2 => c.Status8e,
			0x0b6 when width == 1 => gear.PowerTrait0,
			0x0e0 when width == 1 => gear.EngineOutput,
			0x0e3 when width == 1 => gear.PowerScale,
			0x100 when width == 1 => gear.WeaponFlags0,
			0x101 when width == 1 => gear.WeaponFlags1,
			0x102 when width == 1 => gear.WeaponFlags2,
			0x103 when width == 1 => gear.WeaponFlags3,
			0x13c when width == 1 => gear.Agility,
			0x140 when width == 1 => gear.FrameAttribute9c,
			0x141 when width == 1 => gear.FrameAttribute9d,
			0x142 when width == 1 => gear.FrameAttribute9e,
			0x114 when width == 2 => gear.Armour,
			0x116 when width == 2 => gear.EtherDefence,
			0x120 when width == 2 => gear.Status7c,
			0x122 when width == 2 => gear.Status7e,
			0x124 when width == 2 => gear.Status80,
			0x126 when width == 2 => gear.Status82,
			0x128 when width == 2 => gear.Status84,
			0x12a when width == 2 => gear.Status86,
			// Show the absent slot instead of reconstructing it from a neighbouring owner.
			_ => throw new NotSupportedException($"Entity offset 0x{offset:x} ({width} bytes) has no typed owner."),
		};
	}

	/// <summary>
	/// Keys on offset and width like Read; an unmatched pair throws before any assignment, so a
	/// failing write leaves the record as it was.
	/// </summary>
	static void Write(CharacterState c, int offset, int width, int value)
	{
		var gear = c.Gear;
		switch (offset)
		{
			case 0x004 when width == 1: c.PowerTrait0 = value; break;
			case 0x02d when width == 1: c.Armour = value; break;
			case 0x056 when width == 1: c.CommandLoadout = value; break;
			case 0x058 when width == 1: c.CombatAttack = value; break;
			case 0x059 when width == 1: c.CombatDefence = value; break;
			case 0x05a when width == 1: c.CombatAgility = value; break;
			case 0x05b when width == 1: c.CombatEther = value; break;
			case 0x05c when width == 1: c.CombatEtherDefence = value; break;
			case 0x05e when width == 1: c.CombatHit = value; break;
			case 0x05f when width == 1: c.CombatEvade = value; break;
			case 0x060 when width == 1: c.SpecialAccuracy = value; break;
			case 0x04c when width == 2: c.Hp = value; break;
			case 0x04e when width == 2: c.CombatMaxHp = value; break;
			case 0x034 when width == 2: c.Status34 = value; break;
			case 0x036 when width == 2: c.Status36 = value; break;
			case 0x038 when width == 2: c.Status38 = value; break;
			case 0x07c when width == 2: c.Status7c = value; break;
			case 0x07e when width == 2: c.Status7e = value; break;
			case 0x080 when width == 2: c.Status80 = value; break;
			case 0x082 when width == 2: c.Status82 = value; break;
			case 0x084 when width == 2: c.Status84 = value; break;
			case 0x086 when width == 2: c.Status86 = value; break;
			case 0x088 when width == 2: c.Status88 = value; break;
			case 0x08a when width == 2: c.Status8a = value; break;
			case 0x08c when width == 2: c.Status8c = value; break;
			case 0x08e when width == 2: c.Status8e = value; break;
			// From here on the targets are on the gear fetched above, not the character; every
			// gear offset is 0x0b6 or higher, and every character offset is 0x08e or lower.
			case 0x0b6 when width == 1: gear.PowerTrait0 = value; break;
			case 0x0e0 when width == 1: gear.EngineOutput = value; break;
			case 0x0e3 when width == 1: gear.PowerScale = value; break;
			case 0x13c when width == 1: gear.Agility = value; break;
			case 0x140 when width == 1: gear.FrameAttribute9c = value; break;
			case 0x141 when width == 1: gear.FrameAttribute9d = value; break;
			case 0x142 when width == 1: gear.FrameAttribute9e = value; break;
			case 0x114 when width == 2: gear.Armour = value; break;
			case 0x116 when width == 2: gear.EtherDefence = value; break;
			case 0x120 when width == 2: gear.Status7c = value; break;
			case 0x122 when width == 2: gear.Status7e = value; break;
			case 0x124 when width == 2: gear.Status80 = value; break;
			case 0x126 when width == 2: gear.Status82 = value; break;
			case 0x128 when width == 2: gear.Status84 = value; break;
			case 0x12a when width == 2: gear.Status86 = value; break;
			// Unmatched pairs include a valid offset used with the wrong width, e.g. WriteWord at
			// 0x058.
			default: throw new NotSupportedException($"Entity offset 0x{offset:x} ({width} bytes) has no typed owner.");
		}
	}
}
