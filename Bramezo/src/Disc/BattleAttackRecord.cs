
/*
 * Checks a 40-byte attack record and sorts it into a named operation with an ordered list of
 * integer fields, which Decoded.Write emits as one JSON object. The public Decode checks the
 * length and passes the private Decode's failure text out through reason. The private Decode picks
 * a branch from the result kind in byte 22 and the mounted flag, and rejects flag or selector
 * combinations it has no handler for.
 */
namespace Bramezo.Disc;

/// <summary>
/// Decodes one original attack record.
/// </summary>
public static class BattleAttackRecord
{
	public const int Size = 40;
	/// <summary>
	/// Flag bits that most mounted kinds may carry; (flags &amp; ~mask) != 0 rejects any other bit,
	/// so 0x0101 passes while 0x0200 fails.
	/// </summary>
	private const int GearDispatcherFlags = 0xA101;

	public static ReadOnlySpan<byte> Descriptor(ReadOnlySpan<byte> record)
	{
		// Returns bytes 32 through 35; Slice throws if the span is shorter than 36 bytes.
		return record.Slice(32, 4);
	}
	public sealed record Decoded(string Operation, IReadOnlyList<(string Name, int Value)> Fields)
	{
		public void Write(System.Text.Json.Utf8JsonWriter writer)
		{
			writer.WriteStartObject();
			writer.WriteString("operation", Operation);
			// Each field becomes a numeric JSON property, in list order.
			foreach ((string name, int value) in Fields)
				writer.WriteNumber(name, value);
			writer.WriteEndObject();
		}
	}

	public static Decoded? Decode(ReadOnlySpan<byte> attack, bool mounted, out string reason)
	{
		// Only an exact 40-byte span is decoded; on success reason is null because Make reports no
		// failure.
		if (attack.Length != Size)
		{
			reason = "Invalid original attack record length.";
			return null;
		}
		(Decoded decoded, string? failure) = Decode(attack, mounted);
		reason = failure;
		// Records with bit 0x0100 set get cast_bonus from byte 20 if their branch did not add it.
		// A healing record with flags 0x0100 is one example; status and status_clear add it
		// themselves, and the Any check keeps it from appearing twice.
		if (decoded is not null && (U16(attack, 10) & 0x0100) != 0 && !decoded.Fields.Any(field => field.Name == "cast_bonus"))
			decoded = decoded with { Fields = [.. decoded.Fields, ("cast_bonus", attack[20])] };
		return decoded;
	}

	/// <summary>
	/// Returns a record or a failure text, never both. The mounted kinds are tried first, and any
	/// unmatched non-zero mounted kind fails at once, so later branches see mounted records only
	/// for kind zero.
	/// </summary>
	private static (Decoded? Decoded, string? Failure) Decode(ReadOnlySpan<byte> attack, bool mounted)
	{
		int flags = U16(attack, 10);
		int result = attack[22];
		var fields = new List<(string, int)>();
		if (mounted && result == 1)
		{
			int group = attack[29], mask = U16(attack, 30);
			if ((flags & ~GearDispatcherFlags) != 0)
				return (null, $"Gear status record flags {flags:x4} besides a101h (8009c198).");
			if (group == 12 && mask == 0)
				return (null, "Gear status group 0ch divides by a zero mask (8009e110 divu).");
			fields.Add(("power", attack[17]));
			// Accuracy is read as signed here, so byte 0xFE gives -2; other branches keep it
			// unsigned.
			fields.Add(("accuracy", (sbyte)attack[28]));
			fields.Add(("group", group));
			fields.Add(("mask", mask));
			return Make("gear_status", fields);
		}
		if (mounted && result == 2 && (flags & ~GearDispatcherFlags) == 0) return Make("gear_defence_restore", fields);
		if (mounted && result == 3 && (flags & ~GearDispatcherFlags) == 0) return Make("gear_frame_repair", fields);
		if (mounted && result == 4 && flags == 0)
		{
			fields.Add(("power", attack[17]));
			return Make("gear_repair", fields);
		}
		if (mounted && result == 5 && (flags & ~GearDispatcherFlags) == 0) return Make("gear_mode4", fields);
		if (mounted && result is 6 or 7 && flags == 0)
		{
			fields.Add(("power", attack[17]));
			fields.Add(("stat_selector", result == 6 ? 10 : 11));
			return Make("gear_fuel", fields);
		}
		if (mounted && result == 8 && flags == 0) return Make("gear_status_clear", fields);
		if (mounted && result == 9 && flags == 0 && attack[26] < 8 && attack[24] <= 1 && (attack[26] != 0 || attack[17] > 0))
		{
			fields.Add(("power", attack[17])); fields.Add(("stat_selector", attack[26])); fields.Add(("accuracy", attack[28])); fields.Add(("accuracy_mode", attack[24])); return Make("resource_damage", fields);
		}
		if (mounted && result == 10 && (flags & ~GearDispatcherFlags) == 0)
		{
			fields.Add(("power", attack[17]));
			return Make("gear_ether_repair", fields);
		}
		if (mounted && result != 0) return (null, $"Unconverted Gear attack result kind {result}.");
		// With bit 0x0100 set, only kinds 0, 1, 2, 5 and 6 continue; kind 3 with flags 0x0100
		// fails here.
		if ((flags & 0x0100) != 0 && result is > 2 and not (5 or 6))
			return (null, "Unconverted ether result kind.");
		if (result == 0)
		{
			if ((flags & 0x0100) != 0 && (attack[26] is not (1 or 2) || attack[27] > 1))
				return (null, "Unconverted ether power or defence selector.");
			if ((flags & 0x0100) == 0 && (attack[26] == 1 || attack[27] != 0 || attack[34] != 0 && !mounted))
				return (null, "Unverified physical stat or element selector.");
			int component = attack[16];
			// Selector 0, or 2 without bit 0x0100, counts as physical. In that case byte 16 may
			// not hold bit 0x0008, nor bit 0x0010 when mounted.
			bool physicalResultSelector = attack[26] == 0 || attack[26] == 2 && (flags & 0x0100) == 0;
			// Mounted records may not carry flag bit 0x0040, which unmounted ones may.
			if ((flags & ~(mounted ? 0xbd21 : 0xbd61)) != 0 ||
				physicalResultSelector && (component & (mounted ? 0x0018 : 0x0008)) != 0 ||
				attack[26] > 2 || attack[27] > 1 || (attack[34] & 0xc0) != 0)
				return (null, "Physical record requires another weapon, element or damage handler.");
			fields.Add(("power", attack[17])); fields.Add(("hit_modifier", (sbyte)attack[21]));
			// Optional fields are added only when non-zero, so a zero value and an absent field
			// read the same.
			if (flags != 0) fields.Add(("attack_flags", flags));
			if (attack[16] != 0) fields.Add(("power_components", attack[16]));
			if (attack[26] != 0) fields.Add(("power_mode", attack[26]));
			if (attack[27] != 0) fields.Add(("defence_mode", attack[27]));
			if (attack[34] != 0) fields.Add(("element", attack[34]));
			if (mounted && U16(attack, 8) != 0) fields.Add(("resist_mask", U16(attack, 8)));
			if ((flags & 0x0800) != 0 && !mounted)
			{
				fields.Add(("post_group", attack[29]));
				fields.Add(("post_mask", U16(attack, 30)));
			}
			return Make("physical", fields);
		}
		if (result == 3)
		{
			if (attack[24] > 1 || attack[26] is > 3 and not 5)
				return (null, "Unverified drain accuracy/stat selector.");
			fields.Add(("power", attack[17]));
			fields.Add(("accuracy", attack[28]));
			fields.Add(("accuracy_mode", attack[24]));
			fields.Add(("stat_selector", attack[26]));
			return Make("drain", fields);
		}
		if (result == 2 && ((flags & ~0x4000) == 0 || flags is 0x101 or 0x8101))
		{
			if ((flags & 0x100) != 0 && attack[29] is not (0 or 2 or 5 or 7 or 9))
				return (null, "Unconverted Ether status group.");
			fields.Add(("power", attack[17]));
			fields.Add(("accuracy", attack[28]));
			fields.Add(("group", attack[29]));
			fields.Add(("mask", U16(attack, 30)));
			if (flags != 0) fields.Add(("attack_flags", flags));
			if ((flags & 0x100) != 0) fields.Add(("cast_bonus", attack[20]));
			return Make("status", fields);
		}
		if (result == 1)
		{
			fields.Add(("power", attack[17]));
			return Make("healing", fields);
		}
		if (result == 6 && (flags & ~0x8101) == 0)
		{
			fields.Add(("power", attack[17]));
			if (flags != 0)
				fields.Add(("attack_flags", flags));
			return Make("recovery", fields);
		}
		if (result == 7 && flags == 0)
		{
			fields.Add(("power", attack[17]));
			return Make("gear_repair", fields);
		}
		// Needs a stat selector below 8, accuracy mode 0 or 1, and a non-zero selector or power;
		// mounted kind 9 applies the same test.
		if (result == 4 && attack[26] < 8 && attack[24] <= 1 && (attack[26] != 0 || attack[17] > 0))
		{
			fields.Add(("power", attack[17])); fields.Add(("stat_selector", attack[26])); fields.Add(("accuracy", attack[28])); fields.Add(("accuracy_mode", attack[24])); return Make("resource_damage", fields);
		}
		if (result == 5 && (flags & ~0x8101) == 0)
		{
			fields.Add(("accuracy", attack[28]));
			// Unlike status, the mask here is the single byte 29, not the 16-bit word at offset
			// 30.
			fields.Add(("mask", attack[29]));
			if ((flags & 0x100) != 0) fields.Add(("cast_bonus", attack[20]));
			return Make("status_clear", fields);
		}
		return (null, $"Unconverted attack result kind {result}.");
	}

	private static int U16(ReadOnlySpan<byte> data, int offset) => BramezoBinary.U16(data, offset);

	private static (Decoded, string?) Make(string operation, List<(string, int)> fields) => (new(operation, fields), null);
}
