namespace Bramezo.Field;

/// <summary>
/// The two-page variable bank: 0x000-0x3ff is the campaign record, while 0x400-0x7ff is live
/// field state that scripts may address without being part of save state.
/// </summary>
public sealed class FieldVariableBank
{
    public const int Split = 0x400;
    public const int Length = 0x800;

    private readonly ScriptVariables _campaign;
    private readonly ScriptVariables _field;

    public FieldVariableBank(ScriptVariables campaign, ScriptVariables field)
    {
        _campaign = campaign;
        _field = field;
    }

    private static int Word(int offset)
    {
        if ((uint)offset >= Length)
            throw new ArgumentOutOfRangeException(nameof(offset), $"Variable 0x{offset:x} lies outside the 2 KiB bank.");
        // Odd offsets fold down to their word, so 0x403 addresses 0x402 on the field page.
        return offset & ~1;
    }

    private ScriptVariables Owner(int word) => word < Split ? _campaign : _field;

    public void Load(ScriptVariables record)
    {
        _campaign.Load(record.Words);
        // Live area state never survives a load, because the field page is zeroed.
        for (var word = Split; word < Length; word += 2) _field.Write(word, 0);
    }

    /// <summary>
    /// Only the campaign page goes into the record.
    /// </summary>
    public void Store(ScriptVariables record) => record.Load(_campaign.Words);
    public int Read(int offset, bool unsigned)
    {
        var word = Word(offset);
        return Owner(word).Read(word, !unsigned);
    }
    public void Write(int offset, long value)
    {
        var word = Word(offset);
        Owner(word).Write(word, value);
    }
}
