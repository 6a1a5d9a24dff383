namespace Bramezo.Combat;

/// <summary>Runtime candidate-target mask, ordering and default-cursor state.</summary>
public sealed class AbilityTargets
{
    private readonly BramezoWorld _world;
    public int Count, CandidateCount;
    public readonly int[] Order = new int[11];
    public int Default = -1;
    internal AbilityTargets(BramezoWorld world) { _world = world; }

    /// <summary>Runtime candidate-target occupancy bits, one for each battle participant.</summary>
    public int Mask { get => _world.AbilityTargetMask; set => _world.AbilityTargetMask = value & 0xFFFF; }

    /// <summary>Aim from a valid anchor; placement/revival already produced the full candidate <see cref="Mask"/>.</summary>
    public int Scope(BattleState battle, int descriptor, int target)
    {
        // The unsigned cast also rejects negative anchors such as -1, so anything outside 0..10
        // aims at nothing.
        if ((uint)target >= 11) return 0;
        // The low four bits pick the scope: 1 is every candidate, 2 is the anchor's row, and any
        // other value is the anchor alone.
        switch (descriptor & 0xF)
        {
            case 1:
                return Mask;
            case 2:
                // Every candidate standing in the anchor's row.
                int rowMask = 0;
                int row = battle[target].Row;
                for (int i = 0; i < 11; i++)
                {
                    if ((Mask & 1 << i) != 0 && battle[i].Row == row) rowMask |= 1 << i;
                }
                return rowMask;
            default:
                // The anchor bit is returned without checking it against Mask.
                return 1 << target;
        }
    }

    /// <summary>
    /// Eligibility for an already layout-owned occupant: hidden actors are excluded, and
    /// outside revival so are actors carrying an untargetable status.
    /// </summary>
    public bool Candidate(BattleParticipant actor, bool revival)
        => actor.Filled && !actor.Hidden
            && (revival || ((actor.Mounted ? actor.Character.Gear.Status7c : actor.Character.Status7c) & 0xC001) == 0);
}
