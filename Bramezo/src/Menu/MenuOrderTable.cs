using System.Collections.Generic;

namespace Bramezo.Menu;

/// <summary>One frame's primitives in sixteen ordered slots: the highest slot draws
/// first, and within a slot the newest packet first.</summary>
public sealed class MenuOrderTable
{
  public const int Entries = 16;

  public MenuOrderTable()
  {
    // Every slot's list exists from construction, so Add and Clear never meet a null slot.
    for (int entry = 0; entry < Entries; entry++)
      _entries[entry] = new List<MenuPacket>();
  }

  public void Clear()
  {
    foreach (var slot in _entries) slot.Clear();
  }

  /// <summary>
  /// An entry outside 0..15 throws from the array indexer.
  /// </summary>
  public void Add(int entry, MenuPacket packet) => _entries[entry].Add(packet);

  /// <summary>A packet in the element slot, 4.</summary>
  public void AddElement(MenuPacket packet) => Add(4, packet);

  /// <summary>The slots in draw order, from the highest down, each slot newest-first.</summary>
  public IEnumerable<MenuPacket> Drawn()
  {
    // Slot 15 comes out first and slot 0 last, so slot 8 precedes slot 4.
    for (int entry = Entries - 1; entry >= 0; entry--)
      for (int index = _entries[entry].Count - 1; index >= 0; index--)
        yield return _entries[entry][index];
  }

  private readonly List<MenuPacket>[] _entries = new List<MenuPacket>[Entries];
}
