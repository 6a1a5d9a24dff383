namespace Bramezo.Disc;

/// <summary>The 440-word tempo-delay layout carried in battle records, in
/// entry order: foot characters, gear characters, common, then the party
/// tail.</summary>
public static class BattleRecordDelayLayout
{
    public const int FootRecords = 38;
    public const int GearRecords = 42;
    public const int CommonRecords = 200;
    public const int PartyRecordDelays = 240;
    /// <summary>
    /// Common 200 plus party 240 gives the 440-word total.
    /// </summary>
    public const int RecordDelayCount = 440;
}
