namespace Bramezo;

// The file screen's three options (string table 41 indices 4523,4531,4539).
public enum FileOption : byte
{
    /// <summary>
    /// Delete is 0, Copy 1 and Save 2, one value per option in screen order.
    /// </summary>
    Delete,
    Copy,
    Save,
}
