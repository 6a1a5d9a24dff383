namespace Bramezo
{
    /// <summary>A world-map entry point: its id and position.</summary>
    public readonly record struct WorldMapEntry(int Id, int X, int Z);
}
