/*
 * Three modal field states are opened by Request only with an awaited PresentationReceipt while no
 * battle runs, and later calls must present that same receipt. The party organiser snapshots party
 * and reserve ids, lets a cursor pick one row and then swap it with a row on the other side, and
 * writes the result to the roster when it finishes. The name keyboard validates a JSON name table,
 * edits a buffer and writes it to every slot of one target. The transition state records a
 * destination, forces flag bits on an optional body and restores them when cancelled.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using CalnoDex.Flow;

namespace Bramezo;

/// <summary>The row-selected standing-party and reserve organiser from the field.</summary>
public sealed partial class PartyOrganizationState
{
	/// <summary>
	/// PartySlots sizes _party and the party cursor's wrap, ReserveRows bounds the reserve cursor,
	/// and Characters sizes _reserve and the names array and sets how many roster ids are scanned.
	/// </summary>
	public const int PartySlots = 3, ReserveRows = 6, Characters = 11;

	/// <summary>
	/// Null when constructed without names; Request refuses to open then.
	/// </summary>
	readonly string[] _names;
	public bool Installed => _names is not null;
	/// <summary>
	/// One character id per slot, or -1 where the record is absent or not selectable.
	/// </summary>
	readonly int[] _party = new int[PartySlots];
	/// <summary>
	/// Reserve ids are packed from index 0 in id order, and the unused tail stays -1.
	/// </summary>
	readonly int[] _reserve = new int[Characters];

	public PartyOrganizationState(string[]? names = null)
	{
		if (names is not null && names.Length != Characters)
			throw new ArgumentException("Party organisation names the eleven original characters.");
		_names = names!;
	}

	/// <summary>
	/// Reads Campaign, so this is only usable while the organiser is open.
	/// </summary>
	public string Name(int character) => Campaign.Names.Resolve(character, _names[character]);
	public ReadOnlySpan<int> Party => _party;
	public ReadOnlySpan<int> Reserve => _reserve;
	public BramezoWorld? Campaign { get; private set; }
	public PresentationReceipt? Receipt { get; private set; }
	public bool IsOpen => Receipt.HasValue;
	public PartySide Side { get; private set; }
	public int Row { get; private set; }
	public bool Picked { get; private set; }
	public PartySide PickedSide { get; private set; }
	public int PickedRow { get; private set; }
	public bool Changed { get; private set; }

	public static bool Selectable(BramezoWorld world, CharacterState member) =>
		member.Available && (world.PartyFrameMask & (1 << member.Id)) != 0;

	public bool Request(BramezoWorld world, in PresentationReceipt receipt)
	{
		if (IsOpen || !Installed || !receipt.Awaited || world.Battle is not null)
			return false;
		// Clears ids left over from a previous session before refilling.
		Array.Fill(_party, -1);
		Array.Fill(_reserve, -1);
		int count = 0;
		for (int slot = 0; slot < PartySlots; slot++)
		{
			CharacterState? member = world.PartyRecord(slot);
			if (member is null || !Selectable(world, member)) continue;
			_party[slot] = member.Id;
			count++;
		}
		// Refuses to open when no party slot holds a selectable member.
		if (count == 0)
			return false;
		int rows = 0;
		for (int id = 0; id < Characters; id++)
			if (world.Roster.TryGet(id, out CharacterState member) &&
				Selectable(world, member) && Array.IndexOf(_party, id) < 0)
				_reserve[rows++] = id;
		// Receipt is set last, so IsOpen turns true only after both arrays are filled.
		Campaign = world; Receipt = receipt; Side = PartySide.Party;
		Row = 0; Picked = false; Changed = false;
		return true;
	}

	public void Move(int rows)
	{
		if (!IsOpen || rows is not -1 and not 1) return;
		// The party cursor wraps: row 2 plus 1 gives (2+1+3)%3 = 0, and row 0 minus 1 gives 2. The
		// reserve cursor clamps to 0..5.
		Row = Side == PartySide.Party ? (Row + rows + PartySlots) % PartySlots : Math.Clamp(Row + rows, 0, ReserveRows - 1);
	}

	public bool Select(PartySide side)
	{
		// Refused while a pick is pending, which keeps the cursor on the side opposite the picked
		// row.
		if (!IsOpen || Picked || Side == side)
			return false;
		Side = side; Row = 0;
		return true;
	}

	/// <summary>
	/// An empty slot (-1) counts as locked, so swaps involving empty rows are refused.
	/// </summary>
	public bool Locked(int character) =>
		character < 0 || Campaign is null || Campaign.Roster.Get(character).PartyLocked;

	public PartyOrganizationResult Confirm()
	{
		if (!IsOpen)
			return PartyOrganizationResult.None;
		if (!Picked)
		{
			// The first confirm records the pick and moves the cursor to row 0 of the other side.
			Picked = true; PickedSide = Side; PickedRow = Row;
			Side = Side == PartySide.Party ? PartySide.Reserve : PartySide.Party;
			Row = 0;
			return PartyOrganizationResult.Picked;
		}
		// The cursor sits opposite the pick, so exactly one row is the party row. Picked party row
		// 1 with cursor on reserve row 3 gives partyRow 1 and reserveRow 3.
		int partyRow = Side == PartySide.Party ? Row : PickedRow;
		int reserveRow = Side == PartySide.Party ? PickedRow : Row;
		if (Locked(_party[partyRow]) || Locked(_reserve[reserveRow]))
			return PartyOrganizationResult.Refused;
		(_party[partyRow], _reserve[reserveRow]) = (_reserve[reserveRow], _party[partyRow]);
		// Changed tells Commit there is something to write.
		Picked = false; Changed = true;
		return PartyOrganizationResult.Swapped;
	}

	public PartyOrganizationResult Back()
	{
		if (!IsOpen)
			return PartyOrganizationResult.None;
		if (!Picked)
			return PartyOrganizationResult.Leave;
		Picked = false;
		return PartyOrganizationResult.Released;
	}

	/// <summary>
	/// Writes the organised party back to the campaign's active roster, in slot order. Slots the
	/// organiser left empty keep whoever stands there (a member it may not move, or the guest, which
	/// is no roster member), so only swapped members change places.
	/// </summary>
	bool Commit(in PresentationReceipt receipt)
	{
		if (Receipt != receipt || Campaign is not { } world)
			return false;
		// With no swaps nothing is written, but it still succeeds so Finish can close.
		if (!Changed)
			return true;
		List<int> active = new(PartySlots);
		for (int slot = 0; slot < PartySlots; slot++)
		{
			// Slots that were -1 at Request stay -1 because swaps refuse them, so they fall back
			// to the current record. A slot with no record is dropped, which leaves fewer than
			// three active ids.
			if (_party[slot] >= 0) active.Add(_party[slot]);
			else if (world.PartyRecord(slot) is { } kept) active.Add(kept.Id);
		}
		world.Roster.SetActive(active.ToArray());
		Changed = false;
		return true;
	}

	public bool Finish(in PresentationReceipt receipt)
	{
		if (!Commit(receipt))
			return false;
		// Closes only after a successful commit, so a wrong receipt leaves the organiser open.
		Receipt = null; Campaign = null; Picked = false;
		return true;
	}

	public bool Cancel(in PresentationReceipt receipt)
	{
		if (Receipt != receipt)
			return false;
		// Discards any swaps without writing them.
		Receipt = null; Campaign = null; Picked = false;
		return true;
	}
}

/// <summary>A visible field name and the source slots it writes.</summary>
public readonly record struct NameEntryTarget(int Index, int[] Slots, int MaxLength, string Default);

/// <summary>The name entry keyboard.</summary>
public sealed class NameEntryState
{
	readonly string[] _installed;
	readonly NameEntryTarget[] _targets;
	/// <summary>
	/// Ten characters, the largest MaxLength the constructor accepts.
	/// </summary>
	readonly char[] _text = new char[10];
	public ReadOnlySpan<NameEntryTarget> Targets => _targets;
	public NameEntryTarget Target { get; private set; }
	public BramezoWorld? Campaign { get; private set; }
	public PresentationReceipt? Receipt { get; private set; }
	public bool IsOpen => Receipt.HasValue;
	public int Length { get; private set; }
	public ReadOnlySpan<char> Text => _text.AsSpan(0, Length);
	public NameEntryState(JsonElement source)
	{
		_installed = JsonSerializer.Deserialize<string[]>(source.GetProperty("Names"))!;
		// Each target needs an in-range Index and one to three in-range slots. MaxLength must be 9
		// for indexes below Characters and 10 otherwise, and Default must be 1-10 characters and
		// equal to the installed name at Index.
		if (_installed.Length != 31)
			throw new ArgumentException("The original name table has 31 slots.");
		_targets = JsonSerializer.Deserialize<NameEntryTarget[]>(source.GetProperty("Entries"))!;
		foreach (NameEntryTarget target in _targets)
		{
			if ((uint)target.Index >= (uint)_installed.Length ||
				target.Slots is not { Length: >= 1 and <= 3 } ||
				target.MaxLength != (target.Index < PartyOrganizationState.Characters ? 9 : 10) ||
				target.Default is not { Length: >= 1 and <= 10 } || target.Default != _installed[target.Index])
				throw new ArgumentException("Invalid original name-entry target.");
			foreach (int slot in target.Slots)
				if ((uint)slot >= (uint)_installed.Length)
					throw new ArgumentException("Invalid original name slot.");
		}
	}
	public bool Installed(int index)
	{
		foreach (NameEntryTarget target in _targets)
			if (target.Index == index)
				return true;
		return false;
	}
	/// <summary>
	/// Passes the installed table entry as Resolve's second argument.
	/// </summary>
	public string Name(BramezoWorld world, int slot) => world.Names.Resolve(slot, _installed[slot]);
	public bool Request(BramezoWorld world, in PresentationReceipt receipt, int index)
	{
		if (IsOpen || !receipt.Awaited || world.Battle != null)
			return false;
		int found = 0;
		// Unknown indexes are refused here, so no Installed check is needed.
		while (found < _targets.Length && _targets[found].Index != index)
			found++;
		if (found == _targets.Length)
			return false;
		Target = _targets[found];
		string source = Name(world, index);
		// The start text is the resolved name cut to 10 characters. It can exceed a MaxLength of
		// 9, in which case Type reports Full until something is erased.
		Length = Math.Min(source.Length, _text.Length);
		source.CopyTo(0, _text, 0, Length);
		Campaign = world; Receipt = receipt;
		return true;
	}
	/// <summary>
	/// Only ASCII letters, digits and space are accepted.
	/// </summary>
	public static bool Glyph(char value) =>
		(value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z') ||
		(value >= '0' && value <= '9') || value == ' ';
	public NameEntryResult Type(char value)
	{
		if (!IsOpen)
			return NameEntryResult.None;
		if (!Glyph(value))
			return NameEntryResult.Invalid;
		if (Length >= Target.MaxLength)
			return NameEntryResult.Full;
		_text[Length++] = value;
		return NameEntryResult.Typed;
	}
	public NameEntryResult Erase()
	{
		if (!IsOpen || Length == 0)
			return NameEntryResult.None;
		// Only shortens Length; characters past it stay in the buffer but fall outside Text.
		Length--;
		return NameEntryResult.Erased;
	}
	public NameEntryResult Reset()
	{
		if (!IsOpen)
			return NameEntryResult.None;
		// Default was validated at 1-10 characters, so it always fits the buffer.
		Length = Target.Default.Length;
		Target.Default.CopyTo(0, _text, 0, Length);
		return NameEntryResult.Typed;
	}
	public NameEntryResult Enter()
	{
		if (!IsOpen || Campaign is null)
			return NameEntryResult.None;
		int length = Length;
		// Trailing spaces are trimmed, and a leading space is rejected. "  Ab " trims to "  Ab",
		// which returns Empty, and an all-space text gives length 0, which is also Empty.
		while (length > 0 && _text[length - 1] == ' ')
			length--;
		if (length == 0 || _text[0] == ' ')
			return NameEntryResult.Empty;
		string edited = new(_text, 0, length);
		// Every slot of the target receives the same string.
		foreach (int slot in Target.Slots)
			Campaign.Names.Enter(slot, edited);
		// Keeps the trimmed length so Text matches what was stored. Entering does not close the
		// keyboard.
		Length = length;
		return NameEntryResult.Entered;
	}
	public bool Cancel(in PresentationReceipt receipt)
	{
		if (Receipt != receipt)
			return false;
		Receipt = null; Campaign = null;
		return true;
	}
	/// <summary>
	/// Enter has already written the names, so finishing only closes.
	/// </summary>
	public bool Finish(in PresentationReceipt receipt) => Cancel(receipt);
}

/// <summary>Entry data for a world-map arrival: camera yaw and mode.</summary>
public readonly record struct WorldMapArrival(int CameraYaw, int Mode);

/// <summary>A typed field-to-field destination.</summary>
public readonly record struct FieldDestination(int Field, int Entry, int Mode = 0, int FadeTicks = 0,
	WorldMapArrival? WorldMap = null);

/// <summary>A controlled approach to a field handoff.</summary>
public sealed class FieldTransitionState
{
	ScriptEntityState? _approachBody;
	/// <summary>
	/// The original values of the bits forced on _approachBody, restored by Cancel.
	/// </summary>
	uint _collisionMask, _controlMask;

	public FieldTransitionPhase Phase { get; private set; }
	public FieldDestination Destination { get; private set; }
	public PresentationReceipt Receipt { get; private set; }

	public bool Request(in FieldDestination destination, in PresentationReceipt receipt,
		bool approach, ScriptEntityState? body = null)
	{
		// An approach needs a body, but a body may be given without one.
		if (Phase != FieldTransitionPhase.Idle || !receipt.Awaited || approach && body is null)
			return false;
		Destination = destination; Receipt = receipt; _approachBody = body;
		if (body is not null)
		{
			// Saves bit 0x80 of Flags0 and bits 0x38 of Flags4 before forcing them on.
			_collisionMask = body.Flags0 & 0x80u;
			_controlMask = body.Flags4 & 0x38u;
			body.Flags0 |= 0x80u;
			body.Flags4 |= 0x38u;
		}
		// Without an approach the transition is Ready at once.
		Phase = approach ? FieldTransitionPhase.Approaching : FieldTransitionPhase.Ready;
		return true;
	}

	public bool Arrive(in PresentationReceipt receipt)
	{
		if (Phase != FieldTransitionPhase.Approaching || Receipt != receipt)
			return false;
		Phase = FieldTransitionPhase.Ready;
		return true;
	}

	public bool Cancel(in PresentationReceipt receipt)
	{
		if (Phase == FieldTransitionPhase.Idle || Receipt != receipt)
			return false;
		if (_approachBody is ScriptEntityState body)
		{
			// Restores only the saved bits and leaves the others as they are. If 0x80 was clear at
			// Request, the saved value is 0 and the bit is cleared again.
			body.Flags0 = body.Flags0 & ~0x80u | _collisionMask;
			body.Flags4 = body.Flags4 & ~0x38u | _controlMask;
			_approachBody = null;
		}
		// Cancel is the only path shown here back to Idle, from either the Approaching or the
		// Ready phase.
		Phase = FieldTransitionPhase.Idle; Receipt = default; Destination = default;
		return true;
	}
}
