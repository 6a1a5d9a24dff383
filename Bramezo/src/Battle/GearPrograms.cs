using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Bramezo.Disc;

namespace Bramezo.Battle;

/// <summary>
/// The gear programs of one animation, named by where the animation was loaded from.
/// The programs are decoded by <see cref="GearProgramDecoder"/>.
/// </summary>
public sealed record GearProgramSet(string Name, byte[][] Programs);

public static class GearPrograms {
	/// <summary>
	/// Decodes every program set from the field, party and enemy animations and
	/// returns them. An animation that cannot be decoded is skipped and reported to
	/// <paramref name="refused"/> with the reason.
	/// </summary>
	public static System.Collections.Generic.IEnumerable<GearProgramSet> All(
		BramezoDisc disc, System.Action<string, string>? refused = null) {
		var sets = new System.Collections.Generic.List<GearProgramSet>();

		// An animation's first part is skipped; the parts after it are its programs.
		// Field animations are every other file of directory 4, from 1720 on.
		const int playerFile = 4, gearAnimation = 1720;
		// The file is read through the loader inside the try, so a failed read is refused under
		// the animation's name, just like a failed parse.
		void Animation(string name, System.Func<byte[]> animation) {
			try {
				var parts = GearRigSource.AnimationParts(animation());
				sets.Add(new GearProgramSet(name, parts.Length > 1 ? parts[1..] : Array.Empty<byte[]>()));
			} catch(Exception e) when(e is System.IO.InvalidDataException or
				ArgumentException or IndexOutOfRangeException) {
				// Only these three exception kinds are refused; any other leaves All.
				refused?.Invoke(name, e.Message);
			}
		}

		// Records 0 to 95 read files 1720, 1722 and so on up to 1910.
		for(int r = 0; r < 96; r++) {
			int record = r;
			Animation($"field.{record}",
				() => disc.DirectoryFile(playerFile, gearAnimation + record * 2));
		}

		// Battle-time gear animations. A table of up to 32 two-byte entries in the
		// unpacked file maps each party id to a file of directory 41; zero means none.
		const int gearAnimationBank = 41, enemyRosters = 13;
		var party = Bramezo.Disc.BramezoDisc.Unpack(disc.DirectoryFile(1, 14));
		// 334 * 1024 + 67 * 8 = 342552 (0x53a18) bytes into the unpacked file.
		const int partyTable = 334 * 1024 + 67 * 8;
		for(int id = 0; partyTable + id * 2 < party.Length && id < 32; id++) {
			if(party[partyTable + id * 2] is var enabled && enabled != 0) {
				int file = enabled;
				Animation($"party.{id}",
					() => disc.DirectoryFile(gearAnimationBank, file));
			}
		}

		// Enemy rosters are the odd files of directory 13; each names its gear models.
		int count = BattleEffectBanks.DirectorySize(disc, enemyRosters) / 2;
		for(int id = 0; id < count; id++) {
			byte[] roster;
			System.Collections.Generic.Dictionary<int, int> models;
			// A roster that fails to load or parse is refused whole, and none of its models are
			// read.
			try {
				roster = disc.DirectoryFile(enemyRosters, id * 2 + 1);
				models = GearRigSource.EnemyGearModels(roster);
			} catch(Exception e) when(e is System.IO.InvalidDataException or
				ArgumentException or IndexOutOfRangeException) {
				refused?.Invoke($"enemy.{id}", e.Message);
				continue;
			}
			// Only a model that is its own animation is decoded.
			foreach(var (model, animation) in models) {
				if(model != animation) {
					continue;
				}

				// The dword at 8 + model * 12 gives where the model's animation begins.
				int control = BinaryPrimitives.ReadInt32LittleEndian(roster.AsSpan(8 + model * 12));
				// The slice runs inside the loader, so a start past the end of the roster is
				// refused rather than thrown.
				Animation($"enemy.{id}.{model}", () => roster[control..]);
			}
		}

		return sets;
	}
}
