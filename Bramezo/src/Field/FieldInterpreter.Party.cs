namespace Bramezo.Field;

public sealed partial class FieldInterpreter
{
    // -- sec38: party at 0x544f8 ----------------------------------------------

    private void RegisterParty()
    {
        // Ev077: join; join by variable once no load is staged; bind the
        // staged drawing; leave.
        Register(0x118, vm => vm.JoinParty(vm.U8(2), 3, 5));
        Register(0x1c6, vm =>
        {
            // This checks the same waits as JoinParty before reading the operand, so a parked
            // retry reads it fresh.
            if (vm.StagedLoad != 0xFF || vm.Host.MusicStreaming || vm.Host.DiscBusy)
            {
                vm.Park();
                return;
            }
            int c = vm.ImmediateOrVariable(2);
            if (c == 0xFF)
            {
                vm.Advance(6);
                return;
            }
            vm.JoinParty(c, 4, 6);
        });
        Register(0x11a, vm => vm.BindStagedMember());
        Register(0x119, vm => vm.LeaveParty());
        // Ev021: go on when the character holds one of the three slots,
        // jump otherwise.
        Register(0x91, vm =>
        {
            int c = vm.U8(1);
            for (int i = 0; i < 3; i++)
                if (vm.Host.PartyCharacter(i) == c)
                {
                    vm.Advance(4);
                    return;
                }
            // Not seated: the jump target at offset 2 becomes the new Pc.
            vm.Entity.Pc = (ushort)vm.U16(2);
        });
        Register(0x5c, vm => vm.BindGearActor());
        Register(0x1b5, vm =>
        {
            // The counter wraps at 16 bits, so 0xFFFF becomes 0.
            vm.Host.PartyPlacing = (ushort)(vm.Host.PartyPlacing + 1);
            vm.Advance(2);
        });
        Register(0x143, vm =>
        {
            vm.Trail.KeepUp = 1;
            vm.Advance(2);
        });
        Register(0x144, vm =>
        {
            vm.Trail.KeepUp = 0;
            vm.Host.PartyActorsSuspended = false;
            vm.RestartTrail();
            vm.Advance(2);
        });
        Register(0x124, vm => vm.GatherParty());
        Register(0x123, vm => vm.PlaceParty());
    }

    // Ev077 with ev210: a second disc request while one is active
    // parks the script on this same instruction.
    private void Park()
    {
        Yielded = true;
    }

    // 80014c4c: seat the character in the first free slot and start
    // reading its drawing; when it is already seated or no slot is free,
    // only record it as recruited.
    private void JoinParty(int character, int placed, int skipped)
    {
        // Only one drawing can be staged. StagedLoad stays 1 until BindStagedMember sets it back
        // to 0xFF.
        if (StagedLoad != 0xFF || Host.MusicStreaming || Host.DiscBusy)
        {
            Park();
            return;
        }
        int free = -1;
        // The scan stops at the first slot that holds this character or is empty.
        for (int i = 0; i < 3; i++)
        {
            int c = Host.PartyCharacter(i);
            if (c == character)
                break;
            if (c == 0xFF)
            {
                free = i;
                break;
            }
        }
        if (free < 0)
        {
            Recruit(character);
            Advance(skipped);
            return;
        }
        Host.JoinParty(free, character);
        StageDrawing(character, free);
        Advance(placed);
    }

    private void Recruit(int character)
    {
        // Only bits below 16 survive the mask. Character 18 sets 0x40000, which is dropped.
        Host.RecruitedBits = (Host.RecruitedBits | 1 << (character & 31)) & 0xFFFF;
    }

    // 8004f354-8004f3d0: in a Gear field the staging cell is 16 plus
    // the character's gear, defaulting to 0.
    private void StageDrawing(int character, int slot)
    {
        StagedSlot = slot;
        StagedCharacter = character;
        int cell = character;
        if ((Host.CurrentField & 0xC000) != 0)
        {
            int g = Host.CharacterGear(character);
            // For example, gear 2 stages cell 18, and no gear (0xFF) stages cell 16.
            cell = (g == 0xFF ? 0 : g) + 16;
        }
        Host.ReadPartyDrawing(slot, cell);
        StagedLoad = 1;
    }

    // 80014038-80014144: once the read has landed, bind the staged
    // drawing, re-run the member's entity script and clear the staging.
    private void BindStagedMember()
    {
        // This waits until a drawing is staged and the disc is idle.
        if (StagedLoad == 0xFF || Host.DiscBusy)
        {
            Park();
            return;
        }
        Host.BindPartyDrawing(StagedSlot);
        RecreateMember(StagedCharacter);
        StagedLoad = 0xFF;
        Yielded = true;
        Advance(2);
    }

    private void RecreateMember(int character)
    {
        Recruit(character);
        if (!Started)
            return;
        int resumed = Actor;
        FieldScriptEntity script = Entity;
        ushort pc = script.Pc;
        bool yielded = Yielded;
        int budget = Budget;
        // The interpreter's selection, Pc, yield state and budget come back even if the run
        // throws.
        try
        {
            for (int slot = 0; slot < Entities.Length; slot++)
            {
                int start = Script.Entry(slot, 0);
                // The member's script is found by its entry opening with 0x16 followed by the
                // character. Only the first match runs.
                if (start + 1 < Code.Length && Code[start] == 0x16 && Code[start + 1] == character)
                {
                    Select(slot);
                    InitializeEntity(slot);
                    Entity.Pc = (ushort)start;
                    SlotEnded = false;
                    Host.PlaceAtActor(slot, Host.ControlledActor);
                    Run(Unlimited);
                    // Regrouping after the run starts the followers from the controlled actor.
                    Regroup();
                    // The recruited bit is set again in case the member's script changed it.
                    Recruit(character);
                    // In a Gear field the slot's paired Gear actor is
                    // created and run as well.
                    if ((Host.CurrentField & 0xC000) != 0)
                    {
                        int mate = GearActors[StagedSlot];
                        // The unsigned compare also rejects a negative mate.
                        if ((uint)mate >= (uint)Entities.Length)
                            throw Error($"8008b978: party slot {StagedSlot} has no Gear actor " +
                                $"(8006f990 = {mate:x}) in a Gear field (8004f34c = {Host.CurrentField:x})");
                        Select(mate);
                        InitializeEntity(mate);
                        // The member's Pc goes back to its entry, because initialising the mate
                        // moved the selection.
                        Entities[slot].Pc = (ushort)start;
                        Entity.Pc = (ushort)Script.Entry(mate, 0);
                        SlotEnded = false;
                        Run(Unlimited);
                    }
                    return;
                }
            }
        }
        finally
        {
            Select(resumed);
            script.Pc = pc;
            Yielded = yielded;
            Budget = budget;
        }
    }

    private void Regroup()
    {
        int controlled = Host.ControlledActor;
        Commit(controlled, (short)(Host.ActorPosition(controlled).Y >> 16));
        for (int t = 0; t < Entities.Length; t++)
        {
            // Party actors outside slot 0 are stacked onto the controlled actor at their own
            // committed height.
            if ((Entities[t].ObjectFlags & 0xF80) == 0x200
                && PartySlotOf((short)Host.Actor(t).Character) > 0)
            {
                Commit(t, (short)(Host.ActorPosition(t).Y >> 16));
                Host.MoveActorTo(t, Host.ActorPosition(controlled));
            }
        }
        // The trail is cleared and refilled with 32 copies of the controlled actor, so the
        // followers start stacked.
        Trail.Index[0] = Trail.Index[1] = Trail.Index[2] = 0;
        for (int step = 0; step < 32; step++)
            RecordTrail(controlled);
    }
}
