/*
 * Reorders world map quads for drawing by depth divided by 16, higher buckets first and, within a
 * bucket, later list entries first.
 */
namespace Bramezo;

public readonly record struct WorldMapQuad(
    int Depth,
    short X0, short Y0,
    short X1, short Y1,
    short X2, short Y2,
    short X3, short Y3,
    byte R, byte G, byte B,
    ushort Page, ushort Clut,
    ushort Uv0, ushort Uv1, ushort Uv2, ushort Uv3,
    bool SemiTransparent
) {
    public static List<WorldMapQuad> InDrawOrder(IReadOnlyList<WorldMapQuad> linked) {
        // Sorts a copy, leaving the caller's list unchanged.
        List<WorldMapQuad> quads = new(linked);
        WorldMapQuadOrder.DrawOrder(quads);
        return quads;
    }
}

public static class WorldMapQuadOrder {
    public static void DrawOrder(List<WorldMapQuad> linked) {
        List<(WorldMapQuad Quad, int Original)> indexed = new(linked.Count);
        for (int i = 0; i < linked.Count; ++i) {
            indexed.Add((linked[i], i));
        }

        // Depths 0x25 and 0x2F share bucket 2, so the later entry goes first, and depth 0x30 goes
        // before both; distinct indices keep the unstable sort deterministic.
        indexed.Sort((a, b) => (a.Quad.Depth >> 4) == (b.Quad.Depth >> 4) ? b.Original.CompareTo(a.Original) : (b.Quad.Depth >> 4).CompareTo(a.Quad.Depth >> 4));
        linked.Clear();
        foreach ((WorldMapQuad quad, _) in indexed) {
            linked.Add(quad);
        }
    }
}
