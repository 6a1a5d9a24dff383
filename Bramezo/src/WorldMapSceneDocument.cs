/*
 * Turns a WorldMapScene into a field-scene document and its picture set. Each terrain block and
 * each landmark adds one model and one object that points at it by list index. Landmark positions
 * are divided by 64 with Y negated, and their rotations, at 4096 per turn, become radians. The
 * walk triangles form one walkmesh, entries are placed in an array indexed by id, and the first
 * exit group becomes the ground exits, where any kind other than Confirm, Contact or Message
 * throws InvalidDataException. VertexObject, Rows and the ModelObject overloads flatten mesh
 * groups into nested arrays.
 */
using Bramezo.Disc;
#nullable enable

namespace Bramezo;

/// <summary>
/// Core-owned form of an original world-map state: terrain models first, script placements at ids 100+, one
/// whole-map walk mesh, the entries, the ground exits and the minimap panel.
/// </summary>
public static class WorldMapSceneDocument
{
    /// <summary>Field scene picture that out-of-band <see cref="WorldMapScene.MinimapPicture"/> is published
    /// under for the live card panel.</summary>
    public const string MinimapPicture = "minimap-background";

    /// <summary>
    /// Models and objects grow in step, so each object's model index is models.Count - 1, read
    /// right after its model is added.
    /// </summary>
    public static (Dictionary<string, object?> Document, Dictionary<string, RgbaImage> Pictures) Build(WorldMapScene scene)
    {
        var map = scene.Map;
        var models = new List<object?>();
        var objects = new List<object?>();
        for (var block = 0; block < scene.Terrain.Blocks.Count; block++)
        {
            // A terrain block becomes one model holding a single block; its groups are built with
            // model false, so they carry no blend, opacity, normals or morphs.
            models.Add(new Dictionary<string, object?> { ["blocks"] = new Dictionary<string, object?>[] { new()
            {
                ["groups"] = scene.Terrain.Blocks[block].Groups.Select(group => ModelObject(group, false)).ToArray()
            } } });
            // Terrain objects sit at the origin, because the block geometry is already in map
            // space.
            objects.Add(new Dictionary<string, object?> { ["id"] = WorldMapScene.TerrainObject(block), ["model"] = models.Count - 1,
                ["position"] = new[] { 0, 0, 0 }, ["sprite"] = false });
        }
        foreach (var landmark in scene.Landmarks)
        {
            models.Add(new Dictionary<string, object?> { ["blocks"] = new[] { ModelObject(landmark.Block) } });
            var source = landmark.Source;
            // The id is offset by 100 so placements stay clear of the terrain ids. For example, X
            // 128 gives 2.0, and RotationY 1024 gives 1024 * 2π / 4096 = π/2; X and Z rotations
            // are negated along with Y position.
            objects.Add(new Dictionary<string, object?>
            {
                ["id"] = 100 + landmark.Placement,
                ["model"] = models.Count - 1,
                ["position"] = new[] { source.X / 64.0, -source.Y / 64.0, source.Z / 64.0 },
                ["rotation_radians"] = new[]
                {
                    -source.RotationX * 2 * Math.PI / 4096.0,
                    source.RotationY * 2 * Math.PI / 4096.0,
                    -source.RotationZ * 2 * Math.PI / 4096.0,
                },
                ["sprite"] = false,
            });
        }
        // Each walk triangle is walkable and keeps its source material.
        var walks = scene.WalkTriangles.Select(t =>
        {
            var material = new Dictionary<string, object?>
            {
                ["vertices"] = new[] { t.A, t.B, t.C }, ["neighbours"] = t.Neighbours, ["walkable"] = true,
                ["source_material"] = t.Material,
            };
            // A triangle with a region gets one regions entry, with normal and origin in the XZ
            // plane; a triangle without one gets blocked_classes instead, never both.
            if (t.Region is { } r) material["regions"] = new Dictionary<string, object?>[] { new()
            {
                ["normal"] = new double[] { r.NormalX, r.NormalZ }, ["origin"] = new double[] { r.OriginX, r.OriginZ },
                ["positive_blocked"] = r.PositiveBlocked, ["negative_blocked"] = r.NegativeBlocked,
            } };
            else material["blocked_classes"] = t.BlockedClasses;
            return material;
        }).ToArray();
        // This one placeholder instance fills every id gap and is also published as missing_entry.
        var missing = new Dictionary<string, object?> { ["position"] = new double[3], ["layer"] = 0, ["camera"] = 0, ["facing"] = 0 };
        // The array spans ids 0 to the largest id. Ids 0 and 3 give length 4, with slots 1 and 2
        // holding the placeholder. No entries, or only negative ids, still give one slot.
        var maximum = map.Entries.Length == 0 ? 0 : map.Entries.Max(entry => entry.Id);
        var entries = new object[Math.Max(1, maximum + 1)];
        for (var index = 0; index < entries.Length; index++) entries[index] = missing;
        foreach (var entry in map.Entries)
        {
            // A negative id has no slot, so that entry is dropped.
            if (entry.Id < 0) continue;
            // Entries sit on the ground at height 0, with Z negated like the other positions.
            entries[entry.Id] = new Dictionary<string, object?> { ["position"] = new[] { entry.X / 64.0, 0, -entry.Z / 64.0 }, ["layer"] = 0, ["camera"] = 0, ["facing"] = 0 };
        }
        // Ground exits of the first exit group: each rectangle as `x/64, -(z + depth)/64` with its size.
        var exits = map.ExitGroups[0].Select(exit => new Dictionary<string, object?>
        {
            ["x"] = exit.X / 64.0, ["z"] = -(exit.Z + exit.Depth) / 64.0, ["width"] = exit.Width / 64.0, ["depth"] = exit.Depth / 64.0,
            ["field"] = exit.Field | exit.FieldFlags, ["entry"] = exit.Entry, ["mode"] = exit.Name,
            ["kind"] = exit.Kind switch
            {
                WorldMapExitKind.Confirm => 0, WorldMapExitKind.Contact => 1, WorldMapExitKind.Message => 4,
                _ => throw new InvalidDataException($"World-map {map.Configuration} on-foot exit of kind {exit.Kind} has no field-scene form."),
            },
        }).ToArray();
        // The minimap panel data comes from the program, not from the scene.
        var minimap = map.Program.Minimap;
        // Scene pictures in their order first, the minimap background last.
        var pictures = new Dictionary<string, RgbaImage>(StringComparer.Ordinal);
        // The pictures dictionary keeps insertion order, so the scene order leads.
        foreach (var key in scene.Pictures.Order) pictures[key] = scene.Pictures.Pictures[key];
        // A scene picture with the same key as MinimapPicture is replaced here by the minimap
        // background.
        pictures[MinimapPicture] = scene.MinimapPicture;
        // The textures map sends each picture key to itself, so every name the models use must be
        // a key in the returned pictures.
        var document = new Dictionary<string, object?>
        {
            ["schema"] = 1,
            ["presentation_hz"] = 30,
            ["models"] = models,
            ["objects"] = objects,
            ["walkmeshes"] = new Dictionary<string, object?>[] { new()
            {
                ["vertices"] = scene.WalkVertices,
                ["triangles"] = walks,
            } },
            ["entries"] = entries,
            ["missing_entry"] = missing,
            ["textures"] = pictures.Keys.ToDictionary(key => key, key => key),
            ["movement_classes"] = new Dictionary<string, int> { ["player"] = 4 },
            ["source"] = new Dictionary<string, object?> { ["worldmap"] = map.Configuration },
            ["worldmap_exits"] = exits,
            // The original card panel's own data: the rect, the grey flag, the minimap sprite, the radar entity marks and
            // the point set. Variable and table reads stay in the script.
            ["worldmap_minimap"] = new Dictionary<string, object?>
            {
                ["rect"] = new[] { minimap.Rect.Item1, minimap.Rect.Item2, minimap.Rect.Item3, minimap.Rect.Item4 },
                ["grey"] = minimap.Grey, ["background"] = MinimapPicture,
                ["texture"] = new Dictionary<string, object?>
                {
                    ["page"] = minimap.TexturePage, ["clut"] = minimap.TextureClut,
                    ["uv"] = new[] { minimap.TextureUv.Item1, minimap.TextureUv.Item2, minimap.TextureUv.Item3, minimap.TextureUv.Item4 },
                },
                ["radar"] = new Dictionary<string, object?>
                {
                    ["triangles"] = minimap.RadarTriangles.Select(t => t.Select(c => new[] { c.Item1, c.Item2 }).ToArray()).ToArray(),
                    ["origin"] = new[] { minimap.RadarOrigin.Item1, minimap.RadarOrigin.Item2 },
                    ["divisors"] = new[] { minimap.RadarDivisors.Item1, minimap.RadarDivisors.Item2 },
                    ["color"] = new[] { minimap.RadarColor.Item1, minimap.RadarColor.Item2, minimap.RadarColor.Item3 },
                },
                ["points"] = new Dictionary<string, object?>
                {
                    ["variable"] = minimap.PointVariable,
                    ["origin"] = new[] { minimap.PointOrigin.Item1, minimap.PointOrigin.Item2 },
                    ["moving_origin"] = new[] { minimap.MovingOrigin.Item1, minimap.MovingOrigin.Item2 },
                    ["moving"] = minimap.MovingPoints.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value),
                    ["table"] = minimap.PointTable.Select(point => new[] { point.Item1, point.Item2 }).ToArray(),
                    ["size"] = minimap.PointSize, ["color"] = new[] { minimap.PointColor.Item1, minimap.PointColor.Item2, minimap.PointColor.Item3 },
                },
            },
        };
        return (document, pictures);
    }

    /// <summary>
    /// The group's flat vertex list is read in threes. Six values give two vertices.
    /// </summary>
    internal static object[] VertexObject(Bramezo.Disc.MeshGroup group)
    {
        var vertices = new List<double[]>();
        for (var index = 0; index < group.Vertices.Count; index += 3) vertices.Add(new[] { group.Vertices[index], group.Vertices[index + 1], group.Vertices[index + 2] });
        return vertices.ToArray();
    }

    /// <summary>
    /// The row count uses integer division, so values past the last full row are dropped. Ten
    /// values at width 4 give two rows, and the last two values are ignored.
    /// </summary>
    internal static double[][] Rows(IReadOnlyList<double> source, int width)
    {
        // A source shorter than width gives an empty array.
        var rows = new double[source.Count / width][];
        for (var row = 0; row < rows.Length; row++)
        {
            rows[row] = new double[width];
            for (var column = 0; column < width; column++) rows[row][column] = source[row * width + column];
        }
        return rows;
    }

    /// <summary>
    /// When model is true, the group's Normals must be present, because they are dereferenced with
    /// the null-forgiving operator.
    /// </summary>
    internal static Dictionary<string, object?> ModelObject(Bramezo.Disc.MeshGroup group, bool model)
    {
        // Terrain groups carry texture, geometry, colours, cull and shading only; models add the group's own blend,
        // opacity, normals and morph frames.
        var document = new Dictionary<string, object?>
        {
            ["texture"] = group.Texture, ["vertices"] = VertexObject(group), ["uv"] = Rows(group.Uv, 2),
            ["colors"] = Rows(group.Colors, 4), ["cull"] = group.Cull ?? "front", ["unshaded"] = group.Unshaded,
        };
        // Only landmark groups reach this branch, through the block overload below.
        if (model)
        {
            document["blend"] = group.Blend;
            document["opacity"] = group.Opacity;
            document["normals"] = Rows(group.Normals!, 3);
            // Each morph frame is flattened into rows of three, like the normals.
            document["morphs"] = group.Morphs.Select(morph => Rows(morph, 3)).ToArray();
        }
        // Terrain and model groups alike get an environment block when environment normals exist,
        // with a fixed 128 by 128 texel size.
        if (group.EnvironmentNormals is not null) document["environment"] = new Dictionary<string, object?>
        {
            ["normals"] = Rows(group.EnvironmentNormals, 3), ["origin"] = group.EnvironmentOrigin,
            ["size"] = group.EnvironmentSize, ["texels"] = new[] { 128, 128 },
        };
        return document;
    }

    /// <summary>
    /// A landmark block keeps its flags, and its groups are built in model form.
    /// </summary>
    internal static Dictionary<string, object?> ModelObject(Bramezo.Disc.MeshBlock block) => new()
    {
        ["groups"] = block.Groups.Select(group => ModelObject(group, true)).ToArray(),
        ["flags"] = block.Flags,
    };
}
