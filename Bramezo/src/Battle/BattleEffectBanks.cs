using System;
using System.Collections.Generic;
using System.IO;
using Bramezo.Disc;

namespace Bramezo.Battle;

/// <summary>
/// One bank the battle effect engine reads sprite tables from, under the name the harness drives it
/// by.
/// </summary>
public sealed record EffectBank(string Name, SpriteBank Bank) {
    /// <summary>The headers of the bank's animations, in order.</summary>
    public IEnumerable<int> Headers() {
        for (int animation = 0; animation < Bank.AnimationCount; animation++)
            yield return Bank.AnimationHeader(animation);
    }
}

/// <summary>
/// The effect banks the battle loads, one loader each, keyed by the way the engine addresses bank
/// roles.
/// </summary>
public static class BattleEffectBanks {
    public const int PartyDirectory = 45;
    public const int EnemyDirectory = 13;
    public const int CommonDirectory = 44;
    public const int AbilityDirectory = 14;
    public const int GearBundleDirectory = 42;
    public const int ChoreographyDirectory = 32;
    public const int ModuleDirectory = 14;

    /// <summary>
    /// The size of a directory's reserved span: from its own offset to the smallest directory offset
    /// greater than it.
    /// </summary>
    /// <remarks>
    /// There is no size field in the table; the last directory's span is unbounded and is refused.
    /// </remarks>
    public static int DirectorySize(BramezoDisc disc, int directory) {
        int offset = disc.Directories[directory];
        int next = int.MaxValue;
        if (offset < 0) throw new ArgumentException($"Directory {directory} is not on the disc.");

        // The table is not assumed sorted, so every entry is scanned; equal offsets are skipped.
        // Offsets 10, 40 and 25 give the directory at 10 a size of 15.
        foreach (short entry in disc.Directories) {
            int other = entry;
            if (other > offset && other < next) next = other;
        }
        if (next == int.MaxValue)
            throw new ArgumentException($"Directory {directory} is the last one; its size is not bounded by the table.");
        return next - offset;
    }

    /// <summary>
    /// Party battle attack file, by party-table index 0..10.
    /// </summary>
    public static int PartyAttackFile(int character) => PartyFiles[character] + 15;

    /// <summary>
    /// Not in index order: character 2 reads file 4 + 15 = 19. An index outside 0..10 throws
    /// IndexOutOfRangeException, which All reports as a refusal.
    /// </summary>
    private static readonly int[] PartyFiles = { 1, 2, 4, 3, 5, 6, 7, 8, 9, 10, 11 };

    public static SpriteBank PartyAttacks(BramezoDisc disc, int character) {
        byte[] slot = disc.DirectoryFile(PartyDirectory, PartyAttackFile(character));

        // The split only checks the section count; the bank is built from the whole slot.
        int sections = ResourceContainer.Split(slot, 1, 255, true).Length;
        if (sections != 5)
            throw new InvalidDataException(
                $"Party attack bundle of character {character} has {sections} parts; five expected (bank sections, seds, wds).");
        return new SpriteBank(slot);
    }

    /// <summary>
    /// The common effect bank every character owns.
    /// </summary>
    public static SpriteBank Common(BramezoDisc disc) => new(disc.DirectoryFile(CommonDirectory, 0));

    public static void UploadCommonPictures(BramezoDisc disc, PsxVram vram)
        => ModelTextures.Upload(vram, disc.DirectoryFile(CommonDirectory, -1), false);

    /// <summary>
    /// Ability n is file n * 2 + 32, so ability 3 is file 38.
    /// </summary>
    public static SpriteBank Ability(BramezoDisc disc, int ability)
        => new(disc.DirectoryFile(AbilityDirectory, ability * 2 + ChoreographyDirectory));

    /// <summary>
    /// One asset of the choreography record, unpacked.
    /// </summary>
    public static SpriteBank Choreography(BramezoDisc disc, int asset) {
        byte[] record = disc.DirectoryFile(ChoreographyDirectory, 1);
        byte[][] items = ResourceContainer.Split(record, 1, 255, true);
        if (asset < 0 || asset >= items.Length || items[asset].Length == 0)
            throw new InvalidDataException(
                $"Battle event choreography asset {asset} lies outside the {items.Length} parts of the event resource (801f9c38).");
        return new SpriteBank(BramezoDisc.Unpack(items[asset]));
    }

    public static SpriteBank GearBundle(BramezoDisc disc, int file) {
        byte[] bundle = disc.DirectoryFile(GearBundleDirectory, file);
        byte[][] body = ResourceContainer.Split(bundle, 1, 255, true);
        // Second part of the bundle, then the first part inside it; fewer than two parts throws
        // IndexOutOfRangeException.
        return new SpriteBank(ResourceContainer.Split(body[1], 1, 255, true)[0]);
    }

    /// <summary>Every bank the choreography engine stages, each under its role name.</summary>
    public static IEnumerable<EffectBank> All(BramezoDisc disc,
        IEnumerable<int> enemySets, Action<string, string>? refused = null) {
        var banks = new List<EffectBank>();
        // Each loader runs at once inside Add, so lambdas capturing a loop variable see its
        // current value. A bank with no animations is dropped without calling refused.
        void Add(string name, Func<SpriteBank> load) {
            try {
                SpriteBank bank = load();
                if (bank.AnimationCount > 0) banks.Add(new EffectBank(name, bank));
            } catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException) {
                // Expected load failures name themselves here and take that one bank out; anything
                // unexpected still propagates.
                refused?.Invoke(name, e.Message);
            }
        }
        for (int c = 0; c < PartyFiles.Length; c++) {
            Add($"party.{c}", () => BattleSprites.Party(disc, c));
            Add($"attacks.{c}", () => PartyAttacks(disc, c));
        }
        // One Drawing call per roster entry that is not gear.
        foreach (int set in enemySets) {
            // A roster that fails to load refuses the whole set under one name, and none of its
            // entries is tried.
            EnemySpriteRoster roster;
            try {
                roster = EnemySpriteRoster.Load(disc, set);
            } catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException) {
                refused?.Invoke($"enemy.{set}", e.Message);
                continue;
            }
            foreach (EnemySpriteRoster.Entry entry in roster.Entries)
                if (!entry.Gear) { int s = set, type = entry.Index; Add($"enemy.{s}.{type}", () => roster.Drawing(type).Bank); }
        }
        Add("common", () => Common(disc));
        // Every ability record by directory order, so the bank set answers for the whole range a
        // choreography can name, composed or not.
        {
            // Inverse of Ability's file numbering (ability * 2 + 32): a span of 100 gives 34
            // banks. DirectorySize runs outside Add, so its ArgumentException escapes All rather
            // than being reported.
            int banksPresent = (DirectorySize(disc, AbilityDirectory) - ChoreographyDirectory) / 2;
            for (int a = 0; a < banksPresent; a++) { int ab = a; Add($"ability.{ab}", () => Ability(disc, ab)); }
        }
        // Every asset the choreography engine can stage.
        {
            // This split runs outside Add, so a failure here escapes All.
            int assets = ResourceContainer.Split(disc.DirectoryFile(ChoreographyDirectory, 1), 1, 255, true).Length;
            for (int a = 0; a < assets; a++)
            { int asset = a; Add($"choreography.{asset}", () => Choreography(disc, asset)); }
        }
        {
            // Every gear effect bundle, regardless of which loadout a save would select.
            int bundles = DirectorySize(disc, GearBundleDirectory);
            // The span size is taken as the file count, one bundle per file index.
            for (int b = 0; b < bundles; b++) { int file = b; Add($"gearfx.{file}", () => GearBundle(disc, file)); }
        }
        // Every bank is already loaded here; callers get a finished list, not a lazy sequence.
        return banks;
    }
}
