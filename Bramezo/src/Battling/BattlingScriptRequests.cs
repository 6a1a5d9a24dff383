namespace Bramezo.Battling;

/// <summary>Script request bits the presentation harness frame reads
/// (<c>0x801D9E30</c> beside the fighters).</summary>
public static class BattlingScriptRequests
{
    /// <summary>Interactive Delete-menu leave request
    /// (<c>0x080280C8</c>, <c>FUN_80023C88</c>).</summary>
    public const int Leave = 0x100;
}
