namespace Bramezo;

using System;

/// <summary>The party trail: a ring of x, z, heading records and its cursor.</summary>
public sealed class WorldMapPartyTrail
{
    /// <summary>The x, z, heading words, in read order.</summary>
    private readonly (int X, int Z, int Heading)[] _records;

    /// <summary>The index of the current record.</summary>
    public int Cursor { get; private set; }

    /// <summary>Allocates the buffer of the installed map, every record filled with the boarding position and heading.</summary>
    /// <param name="rules">The map's control rules, which give the trail depth.</param>
    /// <param name="x">The boarding position.</param>
    /// <param name="z">The boarding position.</param>
    /// <param name="heading">The boarding heading.</param>
    /// <exception cref="InvalidOperationException">The trail depth is not a power of two between 1 and 64.</exception>
    public WorldMapPartyTrail(WorldMapControlRules rules, int x, int z, int heading)
    {
        int trail = rules.Trail;
        // The depth must be a power of two because every index below wraps with a mask of depth -
        // 1; depth 16 masks with 15, so index 17 reads record 1.
        if (trail <= 0 || trail > 64 || (rules.Trail & (rules.Trail - 1)) != 0)
            throw new InvalidOperationException("The installed map has no party trail.");
        _records = new (int X, int Z, int Heading)[rules.Trail];
        Fill(x, z, heading);
    }

    /// <summary>The installed trail depth.</summary>
    public int Length => _records.Length;

    /// <summary>The record at <paramref name="index"/>, wrapped to the installed depth.</summary>
    public (int X, int Z, int Heading) Record(int index) => _records[index & (_records.Length - 1)];

    /// <summary>The setup fill: all records the same, the cursor home.</summary>
    public void Fill(int x, int z, int heading)
    {
        Cursor = 0;
        // Headings keep only their low 16 bits, both here and in Advance.
        Array.Fill(_records, (x, z, heading & 0xffff));
    }

    /// <summary>The per-frame advance: the cursor moves on, wrapped to the depth, and the record there is written.</summary>
    public void Advance(int x, int z, int heading)
    {
        // The cursor moves before the write, so it always names the newest record and Behind(0)
        // returns it. With depth 8, cursor 7 wraps to 0, and Behind(1) from cursor 0 reads record
        // 7.
        Cursor = (Cursor + 1) & (_records.Length - 1);
        _records[Cursor] = (x, z, heading & 0xffff);
    }

    /// <summary>A record <c>behind</c> positions back from the cursor.</summary>
    public (int X, int Z, int Heading) Behind(int behind) => _records[(Cursor - behind) & (_records.Length - 1)];
}
