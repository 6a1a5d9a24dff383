/*
 * Loads the progression tables that battle rewards use, and keeps the reward ledgers and the
 * experience-display state of one battle. Import reads a JSON object with growth profiles, a
 * 200-entry experience table, AP thresholds, unlock profiles and two flags. It checks counts and
 * ranges and throws ArgumentException on the first mismatch. BeginExperienceDisplay copies each
 * party slot's award into per-slot counters, and AdvanceExperienceDisplay then counts them down
 * one unit per call until they are spent or the display is skipped. BeginExperienceDisplay must
 * run first, because Advance returns at once while CountingExperience is false.
 */
using System.Text.Json;

namespace Bramezo.Combat;

public readonly record struct GrowthTargets(int MaxHp, int Attack, int Defence, int Hit,
    int Evade, int MaxEp, int Ether, int EtherDefence);

public sealed class GrowthProfile { public GrowthTargets Below, Above; }

/// <summary>
/// Import requires Primary to hold 13 plans of 6 or 7 entries each, Levels 13 entries, Secondary
/// 12, DerivedPhysical 9 and DerivedEther 13. The empty defaults apply only to instances built
/// directly.
/// </summary>
public sealed class UnlockProfile
{
    public int[][] Primary { get; init; } = [];
    public int[] Levels { get; init; } = [];
    public int[] Secondary { get; init; } = [];
    public int[] DerivedPhysical { get; init; } = [];
    public int[] DerivedEther { get; init; } = [];
    public UnlockRoutines Routines { get; init; } = new();
}

public sealed class UnlockRoutines
{
    public bool Primary { get; init; } = true;
    public bool Secondary { get; init; } = true;
    public bool DerivedPhysical { get; init; } = true;
    public bool DerivedEther { get; init; } = true;
    /// <summary>
    /// Import accepts values from -1 through 19 here.
    /// </summary>
    public int ScaledGear { get; init; } = -1;
    public bool GearDeathblowLevels { get; init; }
}

/// <summary>The completed inputs, ledgers and presentation state of one battle.</summary>
public sealed class BattleRewards
{
    /// <summary>
    /// Every table is keyed by decimal-string ids. A missing property throws KeyNotFoundException
    /// from GetProperty, and a non-numeric id throws from int.Parse. A value of the wrong JSON kind
    /// throws from GetInt32, GetBoolean or GetByte.
    /// </summary>
    internal static BattleRewards Import(JsonElement source)
    {
        var growth = new GrowthProfile?[11];
        var thresholds = new int[200];
        var ap = new int[11][];
        var unlocks = new UnlockProfile?[11];
        int profiles = 0;
        var profile = source.GetProperty("growth_profiles");
        foreach (var row in profile.EnumerateObject())
        {
            int id = int.Parse(row.Name, System.Globalization.CultureInfo.InvariantCulture);
            // Casting to uint folds negative ids into the range test. A repeated id is rejected
            // rather than overwriting the first one.
            if ((uint)id >= growth.Length || growth[id] is not null)
                throw new ArgumentException("Invalid original growth record.");
            var below = row.Value.GetProperty("below");
            var above = row.Value.GetProperty("above");
            growth[id] = new GrowthProfile
            {
                Below = new GrowthTargets(
                    below.GetProperty("max_hp").GetInt32(), below.GetProperty("attack").GetInt32(),
                    below.GetProperty("defence").GetInt32(), below.GetProperty("hit").GetInt32(),
                    below.GetProperty("evade").GetInt32(), below.GetProperty("max_ep").GetInt32(),
                    below.GetProperty("ether").GetInt32(), below.GetProperty("ether_defence").GetInt32()),
                Above = new GrowthTargets(
                    above.GetProperty("max_hp").GetInt32(), above.GetProperty("attack").GetInt32(),
                    above.GetProperty("defence").GetInt32(), above.GetProperty("hit").GetInt32(),
                    above.GetProperty("evade").GetInt32(), above.GetProperty("max_ep").GetInt32(),
                    above.GetProperty("ether").GetInt32(), above.GetProperty("ether_defence").GetInt32()),
            };
            profiles++;
        }
        // Because ids are unique and below 11, a count of 11 means every index from 0 to 10 is
        // filled.
        if (profiles != growth.Length)
            throw new ArgumentException("The growth library requires eleven original records.");
        var table = source.GetProperty("thresholds");
        // Exactly 200 properties are required, and each key from "0" through "199" is then looked
        // up, so a gap throws on lookup.
        if (table.EnumerateObject().Count() != thresholds.Length)
            throw new ArgumentException("The experience table requires two hundred original entries.");
        for (int i = 0; i < thresholds.Length; i++)
            thresholds[i] = table.GetProperty(i.ToString(System.Globalization.CultureInfo.InvariantCulture)).GetInt32();
        var apSource = source.GetProperty("ap_thresholds");
        // Keys "0" through "10" must all exist, and any extra keys are ignored. GetByte limits
        // each of the four thresholds to 0-255.
        for (int id = 0; id < ap.Length; id++)
        {
            var at = apSource.GetProperty(id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (at.GetArrayLength() != 4)
                throw new ArgumentException("Invalid original AP threshold count.");
            ap[id] = new int[4];
            for (int slot = 0; slot < 4; slot++)
                ap[id][slot] = at[slot].GetByte();
        }
        var unlockSource = source.GetProperty("unlock_profiles");
        // Unlike the growth profiles, the count here is not checked, so an id absent from the JSON
        // leaves its entry null.
        foreach (var row in unlockSource.EnumerateObject())
        {
            int id = int.Parse(row.Name, System.Globalization.CultureInfo.InvariantCulture);
            if ((uint)id >= unlocks.Length || unlocks[id] is not null)
                throw new ArgumentException("Invalid original unlock identity.");
            var value = row.Value;
            var primary = JsonSerializer.Deserialize<int[][]>(value.GetProperty("primary"))!;
            var levels = JsonSerializer.Deserialize<int[]>(value.GetProperty("levels"))!;
            var secondary = JsonSerializer.Deserialize<int[]>(value.GetProperty("secondary"))!;
            var physical = JsonSerializer.Deserialize<int[]>(value.GetProperty("derived_physical"))!;
            var ether = JsonSerializer.Deserialize<int[]>(value.GetProperty("derived_ether"))!;
            if (primary.Length is not 13 || levels.Length is not 13 || secondary.Length is not 12
                || physical.Length is not 9 || ether.Length is not 13)
                throw new ArgumentException("Invalid original unlock table lengths.");
            foreach (var plan in primary)
                if (plan.Length is not (6 or 7)) throw new ArgumentException("Invalid proficiency requirement count.");
            var routines = value.GetProperty("routines");
            int scaledGear = routines.GetProperty("scaled_gear").GetInt32();
            if (scaledGear is < -1 or >= 20) throw new ArgumentException("Invalid original scaled Gear record.");
            var profileRoutines = new UnlockRoutines
            {
                Primary = routines.GetProperty("primary").GetBoolean(),
                Secondary = routines.GetProperty("secondary").GetBoolean(),
                DerivedPhysical = routines.GetProperty("derived_physical").GetBoolean(),
                DerivedEther = routines.GetProperty("derived_ether").GetBoolean(),
                GearDeathblowLevels = routines.GetProperty("gear_deathblow_levels").GetBoolean(),
                ScaledGear = scaledGear,
            };
            unlocks[id] = new UnlockProfile
            {
                Primary = primary, Levels = levels, Secondary = secondary,
                DerivedPhysical = physical, DerivedEther = ether,
                Routines = profileRoutines,
            };
        }
        // ResultCode starts at 1.
        return new BattleRewards
        {
            GrowthProfiles = growth!, Thresholds = thresholds, ApThresholds = ap,
            UnlockProfiles = unlocks!,
            StandardProgression = source.GetProperty("standard_progression").GetBoolean(),
            SilentResult = source.GetProperty("silent_result").GetBoolean(),
            ResultCode = 1,
        };
    }

    public BattleGrowthDelta[] Growth { get; } = new BattleGrowthDelta[11];
    /// <summary>Displayed physical and Ether Exp by original player identity.</summary>
    public ExperienceAward[] Gains { get; } = new ExperienceAward[11];
    public uint Exp, Gold, GoldAfter, AdjustedExp, ActiveShare, BenchShare;
    public int EnemyMask;
    public int Adjustment;
    public int Survivors, QuarterStep;
    public int ResultCode;
    public bool Cancelled;
    public int ExitMode;
    public int DropRoll;
    public int DropQuotient;
    public bool SilentResult;
    public bool StandardProgression;
    public EnemyDrop[] Drops { get; } = new EnemyDrop[8];
    public bool TraderCard;
    public bool Ready;
    public List<AbilityNotice> Notices { get; } = new(96);
    public bool NoticesReady;
    public List<RewardItem> Items { get; } = new(8);
    public bool DropsReady;
    /// <summary>
    /// One entry per party slot.
    /// </summary>
    public UnlockNotice?[] Unlocks { get; } = new UnlockNotice?[BattleState.PlayableCount];
    public bool GoldCommitted;

    public GrowthProfile[] GrowthProfiles { get; init; } = [];
    public int[] Thresholds { get; init; } = [];
    public int[][] ApThresholds { get; init; } = [];
    /// <summary>
    /// Unlike the other tables, this one defaults to eleven null entries rather than an empty
    /// array.
    /// </summary>
    public UnlockProfile[] UnlockProfiles { get; init; } = new UnlockProfile[11];

    public BattleRewards()
    {
    }

    public bool Delivered, Finalized;
    public bool LevelsApplied;
    public bool ApLevelsApplied;
    public bool UnlocksApplied;
    /// <summary>
    /// Display counters indexed by battle slot 0-2, not by character id.
    /// </summary>
    public readonly uint[] PhysicalRemaining = new uint[BattleState.PlayableCount];
    public readonly uint[] EtherRemaining = new uint[BattleState.PlayableCount];
    /// <summary>
    /// Bit n set means slot n's counter was already zero on a later call.
    /// </summary>
    public byte PhysicalDisplayDone, EtherDisplayDone;
    public bool CountingExperience;

    /// <summary>
    /// Clears both done masks and loads each party slot's counters from Gains, using the occupant's
    /// character id. An empty slot takes the values of a new ExperienceAward.
    /// </summary>
    public void BeginExperienceDisplay(BattleState battle)
    {
        PhysicalDisplayDone = EtherDisplayDone = 0;
        CountingExperience = true;
        for (int slot = 0; slot < BattleState.PlayableCount; slot++)
        {
            var participant = battle[slot];
            var award = participant.Filled ? Gains[participant.Character.Id] : new ExperienceAward();
            PhysicalRemaining[slot] = award.Physical;
            EtherRemaining[slot] = award.Ether;
        }
    }

    /// <summary>
    /// Each call lowers every filled slot's unfinished counters by one, and a slot is marked done
    /// only on the call after its counter reaches zero. For example, Physical 2 reads 1, then 0,
    /// and is marked done on the third call. Counting ends once every filled slot's physical count
    /// is done, and its Ether count too unless StandardProgression is set. With no filled slots,
    /// counting ends on the first call.
    /// </summary>
    public void AdvanceExperienceDisplay(BattleState battle, bool skip)
    {
        if (!CountingExperience) return;
        bool exhausted = true;
        if (!skip)
        {
            for (int slot = 0; slot < BattleState.PlayableCount; slot++)
            {
                if (!battle[slot].Filled) continue;
                byte bit = (byte)(1 << slot);
                if ((PhysicalDisplayDone & bit) == 0)
                {
                    if (PhysicalRemaining[slot] == 0) PhysicalDisplayDone |= bit;
                    else --PhysicalRemaining[slot];
                }
                if ((EtherDisplayDone & bit) == 0)
                {
                    if (EtherRemaining[slot] == 0) EtherDisplayDone |= bit;
                    else --EtherRemaining[slot];
                }
                if ((PhysicalDisplayDone & bit) == 0
                    || (!StandardProgression && (EtherDisplayDone & bit) == 0)) exhausted = false;
            }
        }
        // Skipping or finishing sets every filled slot's counters to zero and clears
        // CountingExperience, so later calls change nothing.
        if ((skip || exhausted) && CountingExperience)
        {
            for (int slot = 0; slot < BattleState.PlayableCount; slot++)
                if (battle[slot].Filled) PhysicalRemaining[slot] = EtherRemaining[slot] = 0;
            CountingExperience = false;
        }
    }
}
