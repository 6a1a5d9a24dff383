/*
 * Builds a battle from its disc seed, a JSON object whose named properties are read one after
 * another into the world's battle state. The constructor checks its services, begins the battle in
 * the world and then runs a fixed order of steps. It reads the arena layout, seats the party and
 * the enemies, and works out each slot's opponents. It then imports each side's attack profiles
 * against the full list of seated combatants, and reads the control, item, reward and delay
 * tables. The order matters, because seating needs the layout and the profiles need every
 * combatant seated. If any step throws, the battle is ended and the exception is passed on.
 * CommandMapping and TechniquesFor later serve the tables filled here to the turn and menu code.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using CalnoDex.Combat;
using Bramezo.Disc;

namespace Bramezo.Combat
{
    public sealed partial class BattleEncounter
    {
        /// <summary>The command menus a route table can name (1..25).</summary>
        private const int Menus = 26;

        /// <summary>
        /// Installs an encounter from its disc seed (<see cref="BattleEncounterSource.Build"/>):
        /// the party (or the guest-Gear escort) in its rows, the enemies with their records,
        /// rewards and drops, the arena's rows, stands, routes and reachable rows, each party
        /// member's attack kit (inputs, Deathblows, techniques, Gear commands and special
        /// options), the enemies' attack tables, the menu routes and command mappings, the items,
        /// the reward tables and the record delays. The battle then waits at its first boundary.
        /// </summary>
        public BattleEncounter(BramezoWorld world, JsonElement seed,
            CommandExecutor<BramezoWorld, CombatCommand> commands, EnemyAiScript script)
        {
            // These checks run before BeginBattle, so a null argument throws without a battle ever
            // being started in the world.
            World = world ?? throw new ArgumentNullException(nameof(world));
            Commands = commands ?? throw new ArgumentNullException(nameof(commands));
            EnemyScript = script ?? throw new ArgumentNullException(nameof(script));
            Field = seed.GetProperty("field").GetInt32();
            Formation = seed.GetProperty("formation").GetInt32();
            // The escort bit is masked out of formation_flags, and BeginBattle receives its
            // negation. Everything below writes into the State it returns.
            bool escort = (seed.GetProperty("formation_flags").GetInt32() & BattleEncounterSource.EscortFlag) != 0;
            State = world.BeginBattle(!escort);
            // A missing property (GetProperty throws KeyNotFoundException) or a value of the wrong
            // JSON kind (the Get methods throw InvalidOperationException) anywhere below lands in
            // the catch.
            try
            {
                // The escort's guests are placed into State before the party loop reads slots 0 to
                // 2.
                if (escort) SeatEscort(seed.GetProperty("escort"));

                // Every one of the 28 cells holds 255. CommandMapping hands this array out for a
                // mounted actor, an enemy turn, or a character without a usable loadout.
                _gearMapping = new int[28];
                Array.Fill(_gearMapping, 255);
                // The first index has three rows. After BindEnemyPrograms, row 1 of the enemy
                // slots is copied into _reactions.
                _decisions = new Func<BramezoWorld, CommandResult>[3, BattleState.SlotCount];
                // There are 26 rows, so menu numbers 0 to 25 can be indexed. ReadRoutes throws for
                // any other number.
                _menuRoutes = new BattleMenuRoute[Menus, 4];
                // The indexes are party slot, form (0 on foot, 1 in Gear), chain position 0 to 7,
                // and cost minus one. Attack reads form 0 with State.Chain and cost - 1.
                _playerAttacks = new BattlePlayerAttack[3, 2, 8, 3];
                // These jagged tables are indexed by party slot, and ReadKit fills them only for
                // filled members. An empty slot, or a form with no kit, keeps null, which the
                // attack code tests for.
                _gearAttacks = new BattleGearAttack[3][];
                _gearFootAnimations = new int[3][];
                _footDeathblows = new BattleFootDeathblow[3][];
                _techniques = new BattleTechnique?[3][][];
                _specialOptions = new GearSpecialOption?[3][];
                // Each slot gets one CalculatePlan command below, but only filled slots do. The
                // others stay unset.
                _calculate = new CombatCommand[BattleState.SlotCount];
                // The party's commands at 451 are given this same array, while its enemy entries
                // are only written near the end, after BindEnemyPrograms.
                _reactions = new Func<BramezoWorld, CommandResult>[BattleState.SlotCount];
                _opponents = new BattleParticipant[BattleState.SlotCount][];

                // ReadLayout must run before any Seat call, because Seat reads RowPositions and
                // GearPositions to set each Home.
                ReadLayout(seed);
                JsonElement partyRows = seed.GetProperty("party_rows");
                for (int slot = 0; slot < 3; slot++)
                {
                    BattleParticipant member = State[slot];
                    if (!member.Filled) continue;
                    // party_rows is indexed by slot, and an empty slot's entry is never read. Seat
                    // throws if the row is outside 0 to 7.
                    member.Row = partyRows[slot].GetInt32();
                    Seat(member);
                }
                foreach (JsonElement enemy in seed.GetProperty("enemies").EnumerateArray())
                    SeatEnemy(enemy);

                // targets lists every filled combatant of both sides in slot order. Every profile
                // import below receives it.
                var participants = new List<BattleParticipant>();
                for (int slot = 0; slot < BattleState.SlotCount; slot++)
                    if (State[slot].Filled) participants.Add(State[slot]);
                BattleParticipant[] targets = participants.ToArray();
                for (int slot = 0; slot < BattleState.SlotCount; slot++)
                {
                    var opponents = new List<BattleParticipant>();
                    foreach (var other in targets)
                        if (other.Slot < 3 != slot < 3) opponents.Add(other);
                    _opponents[slot] = opponents.ToArray();
                }

                JsonElement kits = seed.GetProperty("party_attacks");
                for (int slot = 0; slot < 3; slot++)
                {
                    BattleParticipant member = State[slot];
                    if (!member.Filled) continue;
                    CharacterState character = member.Character;
                    var profiles = new List<AttackProfile>();
                    foreach (JsonElement kit in kits.EnumerateArray())
                    {
                        int id = kit.GetProperty("character").GetInt32();
                        int gear = kit.GetProperty("gear").GetInt32();
                        // && binds tighter than ||. A kit with gear -1 matches on character alone,
                        // while one with a Gear id also needs the member's current Gear. For
                        // character 2 in Gear 5, kits (2,-1) and (2,5) are both read, and (2,7) is
                        // skipped.
                        if (id != character.Id || gear >= 0 && gear != character.Gear.Id) continue;
                        // A kit naming a Gear fills form 1 of the tables, and one with gear -1
                        // fills form 0. A member can therefore receive both forms and two
                        // profiles.
                        ReadKit(slot, member, kit, gear >= 0);
                        profiles.Add(AttackProfile.Import(kit.GetProperty("records"), member, targets, id, gear,
                            kit.GetProperty("descriptors")));
                    }
                    // The profiles keep the seed's kit order. Only party commands carry the shared
                    // reactions array.
                    _calculate[slot] = new CombatCommand(CombatOperation.CalculatePlan, Attacker: member,
                        Profiles: profiles.ToArray(), Reactions: _reactions);
                }
                // The Gear table is optional. Without it, a mounted enemy imports the ordinary
                // enemy table.
                bool gearTable = seed.TryGetProperty("enemy_gear_attacks", out JsonElement enemyGearAttacks);
                for (int slot = 3; slot < BattleState.SlotCount; slot++)
                {
                    BattleParticipant enemy = State[slot];
                    if (!enemy.Filled) continue;
                    // Every enemy shares the common table, decoded in Gear form for a mounted one;
                    // character -1 lets the profile serve whatever the enemy is.
                    AttackProfile profile = enemy.Mounted && gearTable
                        ? AttackProfile.Import(enemyGearAttacks, enemy, targets, -1, -1,
                            seed.GetProperty("enemy_gear_attack_descriptors"))
                        : AttackProfile.Import(seed.GetProperty("enemy_attacks"), enemy, targets, -1, -1,
                            seed.GetProperty("enemy_attack_descriptors"));
                    // Each enemy's command holds exactly one profile.
                    _calculate[slot] = new CombatCommand(CombatOperation.CalculatePlan, Attacker: enemy,
                        Profiles: [profile]);
                }

                // The Deathblow patterns are shared by the whole party. Attack matches three-cost
                // inputs against them through FootDeathblowRow.
                _footPatterns = FootDeathblowPatterns.Import(seed.GetProperty("deathblow_patterns"));
                JsonElement controls = seed.GetProperty("controls");
                _menuMappings = ReadMappings(controls.GetProperty("loadouts"));
                ReadRoutes(controls.GetProperty("routes"));
                JsonElement markers = controls.GetProperty("marker_colors");
                // The colours are copied one byte each. An entry outside 0 to 255 makes GetByte
                // throw, which ends the battle in the catch.
                State.Controls.MarkerColors = new byte[markers.GetArrayLength()];
                for (int i = 0; i < State.Controls.MarkerColors.Length; i++)
                    State.Controls.MarkerColors[i] = markers[i].GetByte();

                // There are 48 fixed item places, the count the item list pages over. Extra seed
                // entries are ignored, and places with no seed entry stay default.
                _items = new BattleItem[48];
                JsonElement items = seed.GetProperty("items");
                for (int item = 0; item < _items.Length && item < items.GetArrayLength(); item++)
                    _items[item] = ReadItem(items[item]);

                JsonElement results = seed.GetProperty("results");
                State.Rewards = BattleRewards.Import(results);
                // The categories are copied as plain integers, in the same order as the seed.
                JsonElement categories = results.GetProperty("categories");
                _rewardCategories = new int[categories.GetArrayLength()];
                for (int i = 0; i < _rewardCategories.Length; i++)
                    _rewardCategories[i] = categories[i].GetInt32();

                // Both lengths bound the copy, so a short seed leaves the later delays unchanged.
                // A JSON null becomes UnknownDelay rather than a number.
                JsonElement delays = seed.GetProperty("record_delays");
                for (int i = 0; i < State.RecordDelays.Length && i < delays.GetArrayLength(); i++)
                    State.RecordDelays[i] = delays[i].ValueKind == JsonValueKind.Null
                        ? BattleState.UnknownDelay : delays[i].GetInt16();

                // Enemy reactions are read from _decisions only after this call, and reading them
                // first would copy empty entries.
                BindEnemyPrograms(script);
                for (int slot = 3; slot < BattleState.SlotCount; slot++)
                    _reactions[slot] = _decisions[1, slot];
                // Command tables are computed last, once every member's records and kits are in
                // place. Empty slots get none.
                for (int slot = 0; slot < BattleState.SlotCount; slot++)
                    if (State[slot].Filled)
                        State[slot].CommandTable = XenogearsCombatRules.CommandTable(world, State[slot]);
                // The battle now waits at its first boundary, and the turn cycle is marked
                // initialized.
                State.Phase = BattlePhase.Waiting;
                State.Cycle.Stage = TurnStage.Initialized;
            }
            catch
            {
                // A seed that cannot be installed leaves no encounter behind in the world.
                world.EndBattle();
                // A bare throw rethrows the same exception with its original stack.
                throw;
            }
        }

        /// <summary>The guest-Gear formation: party slot 0's own member and the guest in slots 1 and 2.</summary>
        private void SeatEscort(JsonElement escort)
        {
            // The guest is based on the roster's member with that id. If the roster has no such
            // member, a fresh CharacterState is built from the id alone.
            int id = escort.GetProperty("character").GetInt32();
            int gear = escort.GetProperty("gear").GetInt32();
            CharacterState live = World.Roster.TryGet(id, out CharacterState member) ? member : new CharacterState(id);
            JsonElement gearRecord = escort.GetProperty("gear_record");
            JsonElement record = escort.GetProperty("record");
            // Guest is called twice, so slots 1 and 2 each receive the result of a separate
            // EscortGuest call, with the record's hit points, hit, evade and command flags written
            // onto each.
            CharacterState Guest()
            {
                CharacterState guest = CharacterState.EscortGuest(live, gear, gearRecord);
                guest.MaxHp = record.GetProperty("max_hp").GetInt32();
                guest.Hp = record.GetProperty("hp").GetInt32();
                guest.Hit = record.GetProperty("hit").GetInt32();
                guest.Evade = record.GetProperty("evade").GetInt32();
                guest.CommandsEnabled = record.GetProperty("commands_enabled").GetInt32();
                return guest;
            }
            State.FieldEscort(World, Guest(), Guest());
            int level = record.GetProperty("max_attack_level").GetInt32();
            // Both guest slots share the seed's single max_attack_level.
            State[1].MaxAttackLevel = State[2].MaxAttackLevel = level;
        }

        /// <summary>The arena's row spots, Gear stands, approach routes and reachable rows.</summary>
        private void ReadLayout(JsonElement seed)
        {
            // Each point is read from x, y and z as single-precision floats.
            static Vector3 Point(JsonElement point) => new(point.GetProperty("x").GetSingle(),
                point.GetProperty("y").GetSingle(), point.GetProperty("z").GetSingle());
            JsonElement positions = seed.GetProperty("positions");
            // The number of rows and of spots per row follows the seed, with no fixed size.
            var rows = new Vector3[positions.GetArrayLength()][];
            for (int row = 0; row < rows.Length; row++)
            {
                rows[row] = new Vector3[positions[row].GetArrayLength()];
                for (int spot = 0; spot < rows[row].Length; spot++)
                    rows[row][spot] = Point(positions[row][spot]);
            }
            State.RowPositions = rows;
            // The stands are listed per side, then per row.
            JsonElement stands = seed.GetProperty("gear_positions");
            // The seed nests side outside row, but GearPositions is indexed [row, side], hence the
            // swapped indexes. Only 2 sides and 8 rows are read.
            for (int side = 0; side < 2 && side < stands.GetArrayLength(); side++)
                for (int row = 0; row < 8 && row < stands[side].GetArrayLength(); row++)
                    State.GearPositions[row, side] = Point(stands[side][row]);
            JsonElement routes = seed.GetProperty("routes");
            // The table is indexed by row, then route, then leg. Each waypoint pairs a position
            // with the animation for that leg.
            var table = new BattleWaypoint[routes.GetArrayLength()][][];
            for (int row = 0; row < table.Length; row++)
            {
                table[row] = new BattleWaypoint[routes[row].GetArrayLength()][];
                for (int route = 0; route < table[row].Length; route++)
                {
                    JsonElement legs = routes[row][route];
                    table[row][route] = new BattleWaypoint[legs.GetArrayLength()];
                    for (int leg = 0; leg < table[row][route].Length; leg++)
                        table[row][route][leg] = new BattleWaypoint(Point(legs[leg].GetProperty("position")),
                            legs[leg].GetProperty("animation").GetInt32());
                }
            }
            State.Routes = table;
            JsonElement accessible = seed.GetProperty("accessible");
            // This is an 8 by 8 grid of reachability flags, and entries missing from the seed keep
            // their previous value.
            for (int row = 0; row < 8 && row < accessible.GetArrayLength(); row++)
                for (int other = 0; other < 8 && other < accessible[row].GetArrayLength(); other++)
                    State.AccessibleRows[row, other] = accessible[row][other].GetBoolean();
        }

        /// <summary>
        /// Seats a combatant in its row: a Gear on its side's stand, a fighter on foot in the
        /// row's first free spot (enemies use the spots after the party's three).
        /// </summary>
        private void Seat(BattleParticipant participant)
        {
            int slot = participant.Slot;
            if (participant.Mounted)
            {
                // A party Gear is placed by State.PlaceGear. A failure turns into an exception,
                // which aborts the constructor.
                if (slot < 3)
                {
                    CommandResult placed = State.PlaceGear(slot);
                    if (!placed.Succeeded) throw new InvalidOperationException(placed.Error);
                }
                else
                {
                    // Enemy Gears use formation bands 24 to 31, one per row, so row 3 gives band
                    // 27. The band is only used after the range check below.
                    int band = 24 + participant.Row;
                    if ((uint)participant.Row >= 8)
                        throw new InvalidOperationException($"Enemy slot {slot} stands in row {participant.Row}, outside the eight Gear rows.");
                    // The count wraps at 256. Every enemy Gear in a row takes member 0 and the
                    // side-1 stand.
                    State.Formations[band].Count = (State.Formations[band].Count + 1) & 0xFF;
                    State.Formations[band].MemberMask |= 1;
                    participant.Member = 0;
                    participant.Home = State.GearPositions[participant.Row, 1];
                }
            }
            else
            {
                // Foot rows 0 to 7 belong to the party and 8 to 15 to enemies, so enemy row 2 is
                // formation 10.
                int row = participant.Row + (slot < 3 ? 0 : 8);
                if ((uint)participant.Row >= 8)
                    throw new InvalidOperationException($"Battle slot {slot} stands in row {participant.Row}, outside the eight rows.");
                ref FormationRow formation = ref State.Formations[row];
                int spot = 0;
                while (spot < 4 && (formation.MemberMask & (1 << spot)) != 0) spot++;
                if (spot == 4)
                    throw new InvalidOperationException($"Battle slot {slot}'s row {participant.Row} is full.");
                formation.Count = (formation.Count + 1) & 0xFF;
                formation.MemberMask |= 1 << spot;
                participant.Member = spot;
                // Both sides share one list of spot positions per row. A row missing from the
                // layout yields no spots, and Home is then left as it was.
                Vector3[] spots = (uint)participant.Row < (uint)State.RowPositions.Length
                    ? State.RowPositions[participant.Row] : [];
                // Enemies use the positions after the party's three, so an enemy in spot 0 takes
                // position 3.
                int index = spot + (slot < 3 ? 0 : 3);
                if (index < spots.Length) participant.Home = spots[index];
            }
            // Every combatant starts the battle standing on its home point.
            participant.Position = participant.Home;
        }

        /// <summary>One enemy of the formation: its record, place, rewards and drops.</summary>
        private void SeatEnemy(JsonElement enemy)
        {
            int slot = enemy.GetProperty("slot").GetInt32();
            // Only enemy slots are accepted, and a party slot index here throws before anything is
            // written.
            if (slot is < 3 or >= BattleState.SlotCount)
                throw new ArgumentException($"Enemy slot {slot} is outside the enemy slots 3..10.");
            int type = enemy.GetProperty("type").GetInt32();
            // Enemies take identities past the party's eleven characters, so party rules keyed by
            // character never match them.
            CharacterState record = CharacterState.ReadDisc(0x100 + type, enemy.GetProperty("character"));
            record.Mounted = enemy.GetProperty("mounted").GetBoolean();
            record.EntityFlags = enemy.GetProperty("entity_flags").GetInt32();
            record.StopTicks = enemy.GetProperty("stop_ticks").GetInt32();
            JsonElement timers = enemy.GetProperty("status_timers");
            // Only as many timers are copied as both arrays hold.
            for (int i = 0; i < record.StatusTimers.Length && i < timers.GetArrayLength(); i++)
                record.StatusTimers[i] = timers[i].GetInt32();
            BattleParticipant participant = State[slot];
            participant.SetEnemy(record);
            participant.EnemyType = type;
            participant.Row = enemy.GetProperty("row").GetInt32();
            participant.Hidden = enemy.GetProperty("hidden").GetBoolean();
            participant.ExpReward = enemy.GetProperty("exp").GetUInt32();
            participant.GoldReward = enemy.GetProperty("gold").GetUInt32();
            JsonElement drops = enemy.GetProperty("drops");
            // A missing drop entry becomes the default EnemyDrop, so an enemy listing one drop
            // gets an empty secondary drop.
            EnemyDrop Drop(int index) => index < drops.GetArrayLength()
                ? new EnemyDrop(drops[index].GetProperty("category").GetInt32(),
                    drops[index].GetProperty("item").GetInt32(), drops[index].GetProperty("chance").GetInt32())
                : default;
            participant.PrimaryDrop = Drop(0);
            participant.SecondaryDrop = Drop(1);
            // Seat runs last, because it needs the Row and the mounted state set above.
            Seat(participant);
        }

        /// <summary>One party member's kit: on foot its inputs, Deathblows and techniques; in Gear form its Gear commands, foot animations, techniques and special options.</summary>
        private void ReadKit(int slot, BattleParticipant member, JsonElement kit, bool gearForm)
        {
            // The form index selects the second dimension of _playerAttacks and the inner array of
            // _techniques.
            int form = gearForm ? 1 : 0;
            JsonElement records = kit.GetProperty("records");
            JsonElement inputs = kit.GetProperty("inputs");
            // The seed gives up to 8 chain positions with 3 costs each, and voice is the cost
            // minus one. Entries beyond that are ignored.
            for (int input = 0; input < 8 && input < inputs.GetArrayLength(); input++)
                for (int voice = 0; voice < 3 && voice < inputs[input].GetArrayLength(); voice++)
                {
                    JsonElement entry = inputs[input][voice];
                    _playerAttacks[slot, form, input, voice] = new BattlePlayerAttack(
                        entry.GetProperty("record").GetInt32(), entry.GetProperty("animation").GetInt32(),
                        entry.GetProperty("action_points").GetInt32(), entry.GetProperty("fuel").GetInt32(),
                        entry.GetProperty("next_chain").GetInt32(), entry.GetProperty("relocate").GetBoolean());
                }
            // The 16 places are indexed by ability number. Out-of-range abilities are skipped, and
            // a repeated ability keeps the last entry.
            var techniques = new BattleTechnique?[16];
            foreach (JsonElement technique in kit.GetProperty("techniques").EnumerateArray())
            {
                int ability = technique.GetProperty("ability").GetInt32();
                if ((uint)ability >= 16) continue;
                techniques[ability] = new BattleTechnique(technique.GetProperty("record").GetInt32(),
                    technique.GetProperty("animation").GetInt32(), technique.GetProperty("cost").GetInt32(),
                    technique.GetProperty("descriptor").GetInt32(), technique.GetProperty("prepare").GetInt32());
            }
            (_techniques[slot] ??= new BattleTechnique?[2][])[form] = techniques;
            // A record counts as installed when its index falls within the kit's records and that
            // entry is not null.
            bool Installed(int record) => (uint)record < (uint)records.GetArrayLength()
                && records[record].ValueKind != JsonValueKind.Null;
            if (gearForm)
            {
                var commands = new List<BattleGearAttack>();
                foreach (JsonElement command in kit.GetProperty("gear_attacks").EnumerateArray())
                {
                    int record = command.GetProperty("record").GetInt32();
                    commands.Add(new BattleGearAttack(record, command.GetProperty("animation").GetInt32(),
                        command.GetProperty("fuel").GetInt32(), Installed(record)));
                }
                // A later matching Gear kit replaces the Gear commands of an earlier one.
                _gearAttacks[slot] = commands.ToArray();
                if (kit.TryGetProperty("gear_foot_animations", out JsonElement footAnimations))
                {
                    _gearFootAnimations[slot] = new int[footAnimations.GetArrayLength()];
                    for (int i = 0; i < _gearFootAnimations[slot].Length; i++)
                        _gearFootAnimations[slot][i] = footAnimations[i].GetInt32();
                }
                if (kit.TryGetProperty("special_options", out JsonElement options))
                    LoadSpecialOptions(slot, member, records, options);
            }
            else
            {
                var deathblows = new List<BattleFootDeathblow>();
                foreach (JsonElement deathblow in kit.GetProperty("foot_deathblows").EnumerateArray())
                    deathblows.Add(new BattleFootDeathblow(deathblow.GetProperty("record").GetInt32(),
                        deathblow.GetProperty("animation").GetInt32(), deathblow.GetProperty("installed").GetBoolean(),
                        deathblow.GetProperty("combo_cost").GetInt32()));
                // Each Deathblow takes its installed flag from the seed rather than from the
                // records, and keeps its list position as its row.
                _footDeathblows[slot] = deathblows.ToArray();
            }
        }

        /// <summary>Per character, per command loadout, the 28 command cells of the ring.</summary>
        private static int[][][] ReadMappings(JsonElement loadouts)
        {
            // The table is indexed by character id, then loadout, then cell, with every size taken
            // from the seed. CommandMapping bounds-checks both the id and the loadout.
            var mappings = new int[loadouts.GetArrayLength()][][];
            for (int member = 0; member < mappings.Length; member++)
            {
                mappings[member] = new int[loadouts[member].GetArrayLength()][];
                for (int loadout = 0; loadout < mappings[member].Length; loadout++)
                {
                    JsonElement cells = loadouts[member][loadout];
                    mappings[member][loadout] = new int[cells.GetArrayLength()];
                    for (int cell = 0; cell < mappings[member][loadout].Length; cell++)
                        mappings[member][loadout][cell] = cells[cell].GetInt32();
                }
            }
            return mappings;
        }

        /// <summary>
        /// The ring's routes: per menu, four directions of destination and disabling mask, with an
        /// alternate destination and mask where the direction has a second choice.
        /// </summary>
        private void ReadRoutes(JsonElement routes)
        {
            foreach (JsonProperty menu in routes.EnumerateObject())
            {
                // Menu keys are decimal numbers, parsed culture-invariantly. A non-numeric key
                // throws FormatException.
                int state = int.Parse(menu.Name, System.Globalization.CultureInfo.InvariantCulture);
                if ((uint)state >= Menus) throw new ArgumentException($"Menu {state} has no place in the route table.");
                for (int direction = 0; direction < 4 && direction < menu.Value.GetArrayLength(); direction++)
                {
                    JsonElement outcome = menu.Value[direction];
                    int Value(int index) => outcome[index].GetInt32();
                    // Four or more values give a route with an alternate destination and mask.
                    // Fewer give only the first two.
                    _menuRoutes[state, direction] = outcome.GetArrayLength() >= 4
                        ? new BattleMenuRoute(Value(0), Value(1), Value(2), Value(3))
                        : new BattleMenuRoute(Value(0), Value(1));
                }
            }
        }

        /// <summary>
        /// One item's sixteen query bytes: its flag word, factor byte, target descriptor (+4, the
        /// menu's targeting class), status mask and effect.
        /// </summary>
        private static BattleItem ReadItem(JsonElement bytes)
        {
            // Only the low byte of each entry is kept. Half reads little-endian, so bytes 0x12 at
            // 4 and 0x34 at 5 give 0x3412. Bytes 3 and 9 to 15 are not read here.
            int Byte(int at) => bytes[at].GetInt32() & 0xFF;
            int Half(int at) => Byte(at) | Byte(at + 1) << 8;
            return new BattleItem(Half(4), Byte(2), Half(0), Half(6), Byte(8));
        }

        /// <summary>The acting member's 28 command-ring cells: its loadout's on foot, none in Gear.</summary>
        public ReadOnlySpan<int> CommandMapping
        {
            get
            {
                // Enemy turns, an unset slot and an empty party slot all fall back to the Gear
                // mapping.
                if (State.Cycle.Slot is not (>= 0 and < 3) || !State[State.Cycle.Slot].Filled) return _gearMapping;
                BattleParticipant actor = State[State.Cycle.Slot];
                if (actor.Mounted) return _gearMapping;
                int id = actor.Character.Id, loadout = actor.Character.CommandLoadout;
                // An id or loadout without a row in the seed's table falls back to the Gear
                // mapping rather than throwing.
                return (uint)id < (uint)_menuMappings.Length && (uint)loadout < (uint)_menuMappings[id].Length
                    ? _menuMappings[id][loadout] : _gearMapping;
            }
        }

        /// <summary>A party member's sixteen technique places in its current form.</summary>
        private ReadOnlySpan<BattleTechnique?> TechniquesFor(BattleParticipant actor) =>
            (uint)actor.Slot < 3 && _techniques[actor.Slot]?[actor.Mounted ? 1 : 0] is { } techniques
                ? techniques : ReadOnlySpan<BattleTechnique?>.Empty;
    }
}
