namespace Bramezo;

// Result of one input transaction on the file screen's slot list.
public enum FileScreenResult : byte
{
    /// <summary>
    /// None is zero: nothing happened this transaction.
    /// </summary>
    None,
    Moved,
    Chosen,
    Closed,
}
