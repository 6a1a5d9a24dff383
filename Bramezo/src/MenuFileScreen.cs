namespace Bramezo;

// The Main Menu's File entry: the inherited menu file screen (overlay 7 foot 0x800e5578).
// Sixteen save slots list in pages of four with their member roster, level and
// save point; its options are Delete, Copy and Save. The card screen behind it
// (overlay 7 foot 0x800e8e4c) writes and deletes through retail's card sequence
// and returns to the menu as the card's continuation.
// FileSaveResult is the inherited order (overlay 7 foot 0x800e5ed8).
public enum FileSaveResult : byte
{
    /// <summary>
    /// None is zero; result values run 0..4 in this order.
    /// </summary>
    None,
    Moved,
    Write,
    Cancelled,
    Closed,
}

// FileSaveStage tracks the written panel row ladder; the stage field is
// read by overlay 7 code foot 0x800e5ed8.
public enum FileSaveStage : byte
{
    /// <summary>
    /// Blocks is zero, the first stage of the row ladder.
    /// </summary>
    Blocks,
    Question,
    Writing,
    Finished,
    Done,
}
