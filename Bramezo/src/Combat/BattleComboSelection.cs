/*
 * Builds a character's foot Combo as a queue of up to seven Deathblow cells paid from a budget.
 * Open must run first: it fills the seven cells from the learned rows, their costs and install
 * flags, and sets the budget to the character's stocked AP. Append queues a cell and deducts its
 * cost, Undo pops the last cell and refunds it, and Commit writes the remaining budget back to the
 * same character's AP stock.
 */
namespace Bramezo.Combat;

public sealed class BattleComboSelection {
    public const int Rows = 7;
    public const int Capacity = 7;
    public const int End = 7;
    internal bool TargetFlagged;

    private readonly int[] _rows =
        new int[Rows];

    private readonly int[] _costs =
        new int[Rows];

    private readonly int[] _queued =
        new int[Capacity];

    private readonly int[] _queuedCells =
        new int[Capacity];

    private readonly int[] _queuedCosts =
        new int[Capacity];

    private readonly bool[] _installed =
        new bool[Rows];

    public CharacterState Character {
        get;
        private set;
    } = null!;

    public int Count { get; private set; }
    public int Budget { get; private set; }
    public int LearnedCount { get; private set; }

    public ReadOnlySpan<int> Queued =>
        _queued.AsSpan(0, Count);

    public ReadOnlySpan<int> QueuedCells =>
        _queuedCells.AsSpan(0, Count);

    public int Row(int cell) =>
        (uint)cell >= Rows ? -1 : _rows[cell];

    public int Cost(int cell) =>
        (uint)cell >= Rows ? -1 : _costs[cell];

    /// <summary>
    /// A cell qualifies only if it is in range, learned, installed, affordable from the remaining
    /// budget and the queue still has room; unlearned cells hold -1 row and cost.
    /// </summary>
    public bool CanAppend(int cell) =>
        (uint)cell < Rows && Row(cell) >= 0 && _installed[cell] &&
        Cost(cell) >= 0 && Cost(cell) <= Budget && Count < Capacity;

    public bool Append(int cell) {
        if (!CanAppend(cell)) return false;

        _queued[Count] = Row(cell);
        _queuedCells[Count] = cell;
        _queuedCosts[Count] = Cost(cell);
        Budget -= Cost(cell);
        Count++;
        return true;
    }

    /// <summary>
    /// Opens the list for a character on foot: cell n holds foot Deathblow row n when the
    /// character has learned it (bit 15 of Abilities0 is row 0), with its combination cost, and
    /// the budget is the character's stocked AP.
    /// </summary>
    public void Open(CharacterState character, ReadOnlySpan<BattleFootDeathblow> deathblows) {
        Character = character;
        Count = 0;
        Budget = character.ApStock;
        LearnedCount = 0;
        TargetFlagged = false;
        for (int cell = 0; cell < Rows; cell++) {
            // Shift binds tighter than &, so cell n tests bit 15-n: cell 0 tests 0x8000 and cell 2
            // tests 0x2000; cells past the given Deathblow list are never learned.
            bool learned = cell < deathblows.Length && (character.Abilities0 & 0x8000 >> cell) != 0;
            _rows[cell] = learned ? cell : -1;
            _costs[cell] = learned ? deathblows[cell].ComboCost : -1;
            _installed[cell] = learned && deathblows[cell].Installed;
            if (learned) LearnedCount++;
            _queued[cell] = _queuedCells[cell] = -1;
            _queuedCosts[cell] = 0;
        }
    }

    public bool Undo() {
        if (Count == 0) return false;

        Count--;
        // The refund uses the cost stored when the cell was queued, so the budget returns exactly
        // to its earlier value.
        Budget += _queuedCosts[Count];
        _queued[Count] = _queuedCells[Count] = -1;
        _queuedCosts[Count] = 0;
        return true;
    }

    public void Commit(CharacterState character) {
        // Commit needs at least one queued cell and the same character object that Open took.
        if (Count == 0 || !ReferenceEquals(Character, character))
            throw new InvalidOperationException(
                "Combo has no current character's queued selection.");

        character.ApStock = Budget;
    }
}
