using System.Collections.Generic;
using Bramezo.Menu;

namespace Bramezo.Field;

/// <summary>
/// Records one frame of a field window block: the draw packets linked into the frame
/// (in traversal order) and the CLUT rows uploaded for the frame.
/// </summary>
public sealed class FieldWindowFrame : IFieldWindowSink
{
    public readonly List<MenuPacket> Linked = [];
    public readonly List<(int X, int Y, int Width, int Height, ushort[] Words)> Uploads = [];

    public void Link(MenuPacket packet) => Linked.Add(packet);

    public void Upload(int x, int y, int width, int height, System.ReadOnlySpan<ushort> words) =>
        Uploads.Add((x, y, width, height, words[..(width * height)].ToArray()));

    /// <summary>Packets in the order they are drawn: last-linked first.</summary>
    public IEnumerable<MenuPacket> Drawn()
    {
        // The last packet linked is drawn first.
        for (int i = Linked.Count - 1; i >= 0; i--)
            yield return Linked[i];
    }

    /// <summary>
    /// Clearing between frames keeps the lists to a single frame.
    /// </summary>
    public void Clear()
    {
        Linked.Clear();
        Uploads.Clear();
    }
}
