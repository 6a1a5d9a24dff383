namespace Bramezo.Battling;

/// <summary>
/// The opponent's per-fight calibration (PROMA 349860..349930): its
/// sequence table and the control options from the practice menu.
/// </summary>
public sealed class BattlingComputer
{
    /// <summary>Fourteen sequences of three button references (PROMA 340636).</summary>
    public const int SequenceMoves = 14;

    /// <summary>Button references per sequence; zero entries are skipped
    /// when the sequence is pushed.</summary>
    public const int SequenceLength = 3;

    /// <summary>The calibration message's difficulty (349921).</summary>
    public byte Level;

    /// <summary>The behaviour the practice menu applied this match
    /// (349924: its "record" byte). 0..13.</summary>
    public byte PracticeBehaviour;

    /// <summary>The behaviour currently shown, latched to detect a changed
    /// selection (349928). Starts unset.</summary>
    public byte ShownBehaviour;

    /// <summary>The practice menu's second-computer option (349929):
    /// nonzero installs the routine, zero hands the fighter over for the
    /// round.</summary>
    public byte SecondComputer;

    /// <summary>
    /// Sequence m's presses sit at m*3, m*3+1 and m*3+2. For example, move 4, press 2 is index 14.
    /// </summary>
    private readonly byte[] _sequences;

    public BattlingComputer(ReadOnlySpan<byte> sequences)
    {
        // The table must be exactly 14 × 3 = 42 bytes, so every move 0..13 and press 0..2 lands
        // inside it.
        if (sequences.Length != SequenceMoves * SequenceLength)
        {
            throw new ArgumentException(
                "The move sequence table has 14 entries of three commands.",
                nameof(sequences));
        }

        // Every button reference must be one the operator turns into commands.
        foreach (byte command in sequences)
        {
            // Only values 0..5 are accepted. Zero is the empty press that Special skips.
            if (command > 5)
            {
                throw new ArgumentException(
                    "A move sequence names an unknown command.",
                    nameof(sequences));
            }
        }

        // ToArray copies the span, so later changes to the caller's buffer do not alter the table.
        _sequences = sequences.ToArray();
    }

    /// <summary>
    /// Button reference <paramref name="press"/> (0..2) of move
    /// <paramref name="move"/> (0..13), or zero where the sequence is
    /// shorter.
    /// </summary>
    internal byte Sequence(int move, int press)
        => _sequences[move * SequenceLength + press];
}
