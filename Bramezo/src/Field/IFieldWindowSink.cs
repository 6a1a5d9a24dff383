namespace Bramezo.Field;

/// <summary>Receives the field screen-object composite's window-screen
/// memory. Observable state only.</summary>
public interface IFieldWindowSink
{
    void Link(Menu.MenuPacket packet);

    /// <summary>
    /// words holds width × height 16-bit values, e.g. 16 × 8 = 128.
    /// </summary>
    void Upload(int x, int y, int width, int height, System.ReadOnlySpan<ushort> words);
}
