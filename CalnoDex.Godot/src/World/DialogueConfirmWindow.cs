namespace CalnoDex.World;

/// <summary>
/// A page's confirm window: the ticks it waits for a confirm, the ticks it stays after one, and
/// the choice reported when it times out.
/// </summary>
public sealed record DialogueConfirmWindow(int Ticks, int ConfirmedTicks, int TimeoutChoice);
