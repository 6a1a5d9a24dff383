using Bramezo.Battling;

namespace Bramezo;

public sealed partial class WorldMapTerrainDraw
{
    /// <summary>
    /// Tests a ground square (four corners at height 0, relative to the target) against the four
    /// view planes: -1 when every corner lies outside one plane, 1 when every corner lies inside
    /// all four, 0 when the square straddles a plane and its quarters are tested on their own.
    /// </summary>
    private int Square(in BattlingMatrix projection, Span<(int X, int Z)> vertices)
    {
        Span<int> outside = stackalloc int[4];
        bool straddles = false;
        foreach (var (x, z) in vertices)
        {
            // The corner goes into view space with the view's translation, so the planes through
            // the eye can test it.
            var seen = BattlingMath.ApplyShort(projection, x, 0, z, true);
            for (int plane = 0; plane < 4; plane++)
            {
                var (across, depth) = _planes[plane];
                // Planes 0 and 1 bound the view across x, planes 2 and 3 across y; both carry
                // depth as their second term. The inside is the side a point straight ahead of
                // the eye lies on, the side the depth term's sign gives.
                long side = (long)across * (plane < 2 ? seen.X : seen.Y) + (long)depth * seen.Z;
                if (depth < 0) side = -side;
                if (side < 0) { outside[plane]++; straddles = true; }
            }
        }
        for (int plane = 0; plane < 4; plane++)
            if (outside[plane] == vertices.Length) return -1;
        return straddles ? 0 : 1;
    }
}
