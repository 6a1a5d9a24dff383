/*
 * Reads one battle stage from the disc. A formation row gives the arena index, which picks two
 * files in directory 15: a five-part model container and a configuration. Load uploads the
 * container's textures into VRAM and decodes its model. It builds one scaled mesh for each
 * distinct pairing of block and mode, then places the objects. From the configuration, with its
 * four-byte tag removed, it reads the camera, the terrain (Terrain) and the environment layers
 * (Layers). Layers decodes its pictures from the same VRAM that Load filled, so it must run after
 * the upload. All positions are divided by 64 and have Y negated.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using CalnoDex.PS1;

namespace Bramezo.Disc;

/// <summary>
/// Built by Layers for a kind-3 descriptor. UvVelocity holds the U and V scroll rates, and
/// PitchTiltCurve holds 65 pairs of pitch angle and tilt in radians.
/// </summary>
public sealed record ArenaCloudPlane(
    double Height,
    double Distance,
    string Texture,
    double PlaneHeight,
    double WorldPeriod,
    double[] UvVelocity,
    double[][] PitchTiltCurve)
    : ArenaLayer(Height, Distance);

/// <summary>
/// The result of BattleArenaSource.Load. Models and ModelModes are parallel lists, and each
/// ArenaObject refers to a model by its index in Models.
/// </summary>
public sealed class BattleArenaData
{
    public required int Arena { get; init; }
    public required byte[] Configuration { get; init; }
    public required PsxVram Vram { get; init; }
    public required VramPictureSet Textures { get; init; }
    public required MeshModel Geometry { get; init; }
    public required List<MeshModel> Models { get; init; }
    /// <summary>
    /// Entry i is the presentation mode, 0 to 7, that Models[i] was built for.
    /// </summary>
    public required List<int> ModelModes { get; init; }
    /// <summary>
    /// One object for each entry of part 2 that comes before the -2 terminator.
    /// </summary>
    public required List<ArenaObject> Objects { get; init; }
    public required double[] CameraTarget { get; init; }
    public required double[] CameraEye { get; init; }
    /// <summary>
    /// Flat x, y, z triples in arena units, empty when the configuration has no terrain.
    /// </summary>
    public required double[] TerrainVertices { get; init; }
    /// <summary>
    /// Seven ints per triangle: three vertex indices, three neighbour indices (-1 or a triangle
    /// index) and the flag byte.
    /// </summary>
    public required int[] TerrainTriangles { get; init; }
    public required List<ArenaLayer> Layers { get; init; }
    /// <summary>
    /// Keyed "clouds-N" or "panorama-N", where N is the descriptor index 0 to 5; the layers refer
    /// to pictures by these keys.
    /// </summary>
    public required Dictionary<string, RgbaImage> LayerPictures { get; init; }

    /// <summary>
    /// The five parts of the arena's model container, in container order; empty when the data
    /// were built directly rather than through <see cref="BattleArenaSource.Load"/>.
    /// </summary>
    public byte[][] ModelParts { get; init; } = Array.Empty<byte[]>();
}

/// <summary>The disc's battle stages: one five-part model container and one configuration per arena.</summary>
public static class BattleArenaSource
{
    /// <summary>Arena containers and their configurations, in pairs from file 4.</summary>
    public const int ArenaDirectory = 15;

    /// <summary>A formation's 32-byte row of the 16-row encounter block.</summary>
    public static byte[] Formation(byte[] encounters, int battle)
    {
        if (encounters.Length < 0x210)
            throw new InvalidDataException($"Encounter block is {encounters.Length} bytes; it needs 0x210.");
        if (battle is < 0 or >= 16)
            throw new InvalidDataException($"Formation {battle} is outside the block's 16 rows.");
        // Row n spans bytes n*32 to n*32+31, so formation 3 is bytes 96 to 127; the range returns
        // a new array.
        return encounters[(battle * 32)..(battle * 32 + 32)];
    }

    public static BattleArenaData Load(BramezoDisc disc, byte[] formation, PsxVram? vram = null)
    {
        // A byte, so the arena is 0 to 255. Arena 3 reads file 10 as its container and file 11 as
        // its configuration.
        var arena = formation[2];                  // arena index
        // Part 0 holds the textures, part 1 the model, part 2 the four-byte part list, part 3 the
        // vertex scale and part 4 the eight-byte placements.
        var parts = ResourceContainer.Split(disc.DirectoryFile(ArenaDirectory, 4 + arena * 2), 1, 255, true);
        var configuration = disc.DirectoryFile(ArenaDirectory, 5 + arena * 2);
        if (parts.Length != 5)
            throw new InvalidDataException($"Arena {arena} model resource has {parts.Length} parts; five expected.");
        // A four-byte tag precedes the descriptor, whose terrain offsets end at 1300.
        if (configuration.Length < 0x518)
            throw new InvalidDataException($"Arena {arena} configuration is {configuration.Length} bytes; it needs 0x518.");
        // All later configuration offsets (1148, 1292, 0x360, 0x452 and so on) are relative to
        // this tagless copy, whose required 0x514 bytes reach offset 1300.
        var config = configuration[4..];
        short I16(int at) => System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(at));

        // A VRAM passed in by the caller receives this arena's textures and is returned as it is;
        // otherwise a new one is used.
        vram ??= new PsxVram();
        ModelTextures.Upload(vram, parts[0], relocate: false);
        var textures = new VramPictureSet(vram);
        var geometry = FieldModelMeshes.Build(FieldModelDecoder.Decode(parts[1]), textures);

        // The blocks' vertex scale, a 4.12 fixed-point factor in the first entry of part 3.
        var vertexScale = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(
            ResourceContainer.Split(parts[3], 1, 255, true)[0].AsSpan(8)) / 4096.0;
        var models = new List<MeshModel>();
        var modes = new List<int>();
        // Maps each (block, mode) pair to a model index. Placements that repeat a block in the
        // same mode share one mesh, while the same block in another mode gets its own copy.
        var sharedModels = new Dictionary<(int Model, int Mode), int>();
        var objects = new List<ArenaObject>();
        // Entry n of part 2 is at 4n and its placement is at 8n in part 4, hence at*2. The loop
        // stops at the -2 terminator or at the end of part 2.
        for (int at = 0, part = 0; at + 4 <= parts[2].Length; at += 4, part++)
        {
            short blockAndParent = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(parts[2].AsSpan(at));
            short parent = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(parts[2].AsSpan(at + 2));
            if (blockAndParent == -2) break;                     // terminator
            // Every entry must have parent -1 and name an existing block of the decoded geometry.
            if (parent != -1 || blockAndParent < 0 || blockAndParent >= geometry.Blocks.Count)
                throw new InvalidDataException($"Arena {arena} part {part}: model {blockAndParent} with parent {parent} (arena parts are unparented blocks).");

            var placement = parts[4].AsSpan(at * 2);
            short x = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(placement);
            short y = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(placement[2..]);
            short z = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(placement[4..]);
            // Read unsigned, so any value of 8 or more, including the top-bit values, is rejected.
            int mode = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(placement[6..]);
            if (mode >= 8)
                throw new InvalidDataException($"Arena {arena} part {part}: presentation mode {mode} is beyond 0-7.");

            // On the first use of a pair, the new model's index is models.Count, taken before the
            // model is added.
            if (!sharedModels.TryGetValue((blockAndParent, mode), out int model))
            {
                sharedModels[(blockAndParent, mode)] = model = models.Count;
                var source = geometry.Blocks[blockAndParent];
                var scaled = new MeshBlock { Flags = source.Flags };
                foreach (var group in source.Groups)
                {
                    // Texture and blend settings are assigned from the source group, and Unshaded
                    // is forced on.
                    var tinted = new MeshGroup
                    {
                        Texture = group.Texture, Blend = group.Blend, Opacity = group.Opacity,
                        Cull = group.Cull, Unshaded = true,
                        // Copies, so each instance owns its lists.
                        Normals = new(group.Normals), Uv = new(group.Uv), Colors = new(group.Colors),
                        Morphs = group.Morphs.ConvertAll(m => new List<double>(m)),
                        // The environment coordinates are copied unscaled.
                        EnvironmentNormals = group.EnvironmentNormals == null ? null : new(group.EnvironmentNormals),
                        EnvironmentOrigin = group.EnvironmentOrigin, EnvironmentSize = group.EnvironmentSize,
                    };
                    // Only vertices are scaled. A scale word of 2048 gives 0.5, so a coordinate of
                    // 100 becomes 50; normals, UVs and morphs stay as they are.
                    foreach (double v in group.Vertices) tinted.Vertices.Add(v * vertexScale);
                    scaled.Groups.Add(tinted);
                }
                models.Add(new MeshModel { Blocks = [scaled] });
                // Added with the model, so ModelModes stays aligned with Models. The object below
                // gets id 100 + part, and a placement of (128, 64, -32) becomes (2, -1, -0.5).
                modes.Add(mode);
            }
            // Y flips into the arena frame.
            objects.Add(new ArenaObject(100 + part, model,
                [x / 64.0, -y / 64.0, z / 64.0], mode));
        }

        // Camera target and eye, Y flipped like the objects.
        double[] cameraTarget = [I16(1148) / 64.0, -I16(1150) / 64.0, I16(1152) / 64.0];
        // The target comes from the int16s at 1148 to 1152 and the eye from those at 1154 to 1158.
        double[] cameraEye = [I16(1154) / 64.0, -I16(1156) / 64.0, I16(1158) / 64.0];
        var (terrainVertices, terrainTriangles) = Terrain(config, arena);
        var layerPictures = new Dictionary<string, RgbaImage>(StringComparer.Ordinal);
        // Decodes its pictures from the VRAM filled above and stores them in layerPictures.
        var layers = Layers(config, vram, layerPictures, arena);

        // The container's parts are kept as ModelParts, in container order.
        return new BattleArenaData
        {
            Arena = arena, Configuration = config, Vram = vram, Textures = textures, Geometry = geometry,
            Models = models, ModelModes = modes, Objects = objects,
            CameraTarget = cameraTarget, CameraEye = cameraEye,
            TerrainVertices = terrainVertices, TerrainTriangles = terrainTriangles,
            Layers = layers, LayerPictures = layerPictures, ModelParts = parts,
        };
    }

    /// <summary>Terrain vertices of eight bytes each, then a count and fourteen bytes per triangle: three vertex indices, three neighbours and a flag byte.</summary>
    private static (double[] Vertices, int[] Triangles) Terrain(byte[] config, int arena)
    {
        // Both words are byte offsets into the tagless configuration: the start of the vertex
        // array and the start of the triangle block.
        int points = BinaryPrimitives.ReadInt32LittleEndian(config.AsSpan(1292));
        int triangles = BinaryPrimitives.ReadInt32LittleEndian(config.AsSpan(1296));
        if (points == 0 && triangles == 0) return ([], []);     // no terrain
        // The vertex array must start at or after 1300 and end exactly where the triangles begin,
        // in whole 8-byte records. For example, offsets 1300 and 1380 give 10 vertices.
        if (1300 > points || points >= triangles || triangles > config.Length - 4 || (triangles - points) % 8 != 0)
            throw new InvalidDataException($"Arena {arena} terrain offsets {points:#x}/{triangles:#x} are invalid.");
        int count = (triangles - points) / 8;
        var vertices = new double[count * 3];
        for (int v = 0; v < count; v++)     // Y flips as for the objects
        {
            // Only the first six bytes of each eight-byte record are read.
            vertices[v * 3] = BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(points + v * 8)) / 64.0;
            vertices[v * 3 + 1] = -BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(points + v * 8 + 2)) / 64.0;
            vertices[v * 3 + 2] = BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(points + v * 8 + 4)) / 64.0;
        }
        int total = BinaryPrimitives.ReadInt32LittleEndian(config.AsSpan(triangles));
        // The triangle block starts with a count word that must be positive, and all its 14-byte
        // records must fit. A count of 2 needs triangles + 32 bytes.
        if (total <= 0 || triangles + 4 + total * 14 > config.Length)
            throw new InvalidDataException($"Arena {arena} terrain has {total} triangles.");
        var list = new int[total * 7];
        for (int t = 0; t < total; t++)
        {
            int at = triangles + 4 + t * 14;
            // Words 0 to 5 are signed, so a neighbour can be -1. Byte 12 becomes the flag, and
            // byte 13 is not read.
            for (int word = 0; word < 6; word++)
                list[t * 7 + word] = BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(at + word * 2));
            list[t * 7 + 6] = config[at + 12];              // flags
            // Vertex indices must fall within the vertices read above, and neighbours must be -1
            // or a valid triangle index.
            for (int i = 0; i < 3; i++)
                if (list[t * 7 + i] < 0 || list[t * 7 + i] >= count)
                    throw new InvalidDataException($"Arena {arena} terrain triangle {t} uses vertex {list[t * 7 + i]} of {count}.");
            for (int i = 3; i < 6; i++)
                if (list[t * 7 + i] < -1 || list[t * 7 + i] >= total)
                    throw new InvalidDataException($"Arena {arena} terrain triangle {t} neighbour {list[t * 7 + i]} is outside {total}.");
        }
        return (vertices, list);
    }

    /// <summary>
    /// Three RGB bands at 0x458, 0x45C and 0x460, shared by every gradient this configuration
    /// produces.
    /// </summary>
    private static double[][] BandColors(byte[] config) =>
    [
        Band(config, 0),
        Band(config, 1),
        Band(config, 2),
    ];

    /// <summary>
    /// Each channel is scaled to 0 to 1, so 255 becomes 1.0; the fourth byte of each band is
    /// skipped.
    /// </summary>
    private static double[] Band(byte[] config, int band) => [
        config[0x458 + band * 4] / 255.0, config[0x459 + band * 4] / 255.0, config[0x45A + band * 4] / 255.0];

    /// <summary>The six environment descriptors in order; each cloud plane and kind-2 panorama is preceded by its gradient.</summary>
    private static List<ArenaLayer> Layers(byte[] config, PsxVram vram, Dictionary<string, RgbaImage> pictures, int arena)
    {
        var layers = new List<ArenaLayer>();
        // Six 0x28-byte descriptors start at 0x360, so descriptor 2 starts at 0x3B0.
        for (int index = 0; index < 6; index++)
        {
            int at = 0x360 + index * 0x28;
            // Word n is at at + 0x10 + 2n, so the kind at 0x18 is word 4, and the words at 34, 36
            // and 38 are words 9 to 11.
            ushort Word(int word) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(config.AsSpan(at + 0x10 + word * 2));
            int kind = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(config.AsSpan(at + 0x18));
            // Kinds 0 and 8 or higher are skipped without error; kinds 4 to 7 reach the throw
            // below.
            if (kind == 0 || kind >= 8) continue;
            int height = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(config.AsSpan(at + 4));
            int distance = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(config.AsSpan(at + 8));
            // Height is negated like the Y coordinates, so 640 becomes -10.
            double Height = -height / 64.0, Distance = distance / 64.0;

            if (kind == 3)
            {
                // Cloud plane: a square tile at (x, y) in VRAM, repeated at the given spacing.
                int x = Word(0), y = Word(1), tile = Word(2), planeHeight = Word(3), page = Word(5), palette = Word(6), spacing = Word(7);
                // The tile must be a power of two from 1 to 256, x a multiple of 64 and y a
                // multiple of 256.
                if (tile == 0 || tile > 256 || (tile & (tile - 1)) != 0 || spacing == 0 || x % 64 != 0 || y % 256 != 0)
                    throw new InvalidDataException($"Arena {arena} cloud plane {index}: tile {tile}, spacing {spacing} at ({x},{y}) is not a page-aligned power-of-two tile.");
                string key = $"clouds-{index}";
                // The page number is (x/64) | ((y/256) << 4), so x = 320 and y = 256 give 5 | 16 =
                // 21.
                pictures[key] = vram.DecodePage(x / 64 | y / 256 << 4,
                    palette * 64 + page / 16, 0, 0, tile, tile);
                // The configuration's U and V scroll speeds and the tilt reaction.
                short uScrollFirst = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(0x454));
                short vScrollFirst = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(0x456));
                short reaction = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(0x452));
                // Tilt by pitch, sampled over half a turn.
                var curve = new double[65][];
                // There are 65 samples from -π/2 to π/2 in steps of π/64. Angle -π/2 gives offset
                // 1024 and tilt 0. Angle 0 with reaction 512 gives -256, then -256 again after the
                // fade, so the tilt is π/8.
                for (int index2 = 0; index2 <= 64; index2++)
                {
                    double angle = -System.Math.PI / 2 + index2 * System.Math.PI / 64;
                    int offset = (int)System.Math.Round(-angle * 0x1000 / (2 * System.Math.PI), MidpointRounding.ToEven);
                    double truncated = System.Math.Truncate((offset - 0x100) * reaction / 512.0);
                    truncated = System.Math.Truncate(truncated * (0x400 - System.Math.Abs(offset)) / 1024.0);
                    curve[index2] = [angle, -truncated * 2 * System.Math.PI / 4096];
                }
                // The gradient goes before its cloud plane and has the same height and distance
                // but no angle shift.
                layers.Add(new ArenaGradient(Height, Distance, BandColors(config), null, 64));
                // The period is spacing*2/64. A U speed of 32 with tile 128 gives 32*60/2048 =
                // 0.9375.
                layers.Add(new ArenaCloudPlane(Height, Distance, key, planeHeight / 64.0, spacing * 2 / 64.0,
                    [uScrollFirst * 60.0 / (16 * tile), vScrollFirst * 60.0 / (16 * tile)], curve));
                continue;
            }
            if (kind is not (1 or 2))
                throw new InvalidDataException($"Arena {arena} environment descriptor {index} has kind {kind} (known: 1, 2 panorama, 3 cloud plane).");

            // Panoramas: 8-bit pixels in texture pages, pasted page by page.
            int u = Word(0), v = Word(1), width = Word(2), height2 = Word(3), tp = Word(5), pal = Word(6), depth = Word(7), shift = Word(8);
            // Only depth 1 is accepted, which is the only case the column arithmetic below
            // handles.
            if (depth != 1)
                throw new InvalidDataException($"Arena {arena} panorama {index} has colour depth {depth}; the panorama builder 800278f8 samples 8-bit pages.");
            // The picture must fit in the 256-line page row from v, stay within 1024 columns and
            // start above row 512.
            if (width == 0 || height2 <= 0 || height2 > 256 - v % 256 || u + width / 2 > 1024 || v >= 512)
                throw new InvalidDataException($"Arena {arena} panorama {index} extent {width}x{height2} at ({u},{v}) leaves its page row.");
            string picture = $"panorama-{index}";
            var baked = new RgbaImage(width, height2);
            // With u = 100 and width 300, the first piece starts at x0 = 72 in page 1 and is 184
            // pixels long; the second starts at 0 in page 3 and is 116 pixels long.
            for (int start = 0; start < width;)
            {
                int textureU = u + start / 2;
                // Two pixels per VRAM column; each piece runs to the end of its page.
                int x0 = textureU % 64 * 2 + start % 2;
                int length = System.Math.Min(256 - x0, width - start);
                // Bit 7 of the page number carries the depth.
                baked.Paste(vram.DecodePage(textureU / 64 | v / 256 << 4 | depth << 7, pal * 64 + tp / 16,
                    x0, v % 256, length, height2), start, 0);
                start += length;
            }
            pictures[picture] = baked;
            (double center, double halfEye)? horizon = null;
            // Only kind 2 adds a gradient before the panorama and a horizon; kind 1 has neither,
            // so its horizon stays null.
            if (kind == 2)
            {
                // Kind 2 adds a gradient and a horizon from the descriptor's angle shift,
                // distance divisor and centre shift.
                short angleShift = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(at + 34));
                short divisor = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(at + 36));
                short centerShift = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(config.AsSpan(at + 38));
                // The divisor must be positive, and it becomes the horizon's second value in
                // 64ths.
                if (divisor <= 0) throw new InvalidDataException($"Arena {arena} panorama {index} distance divisor {divisor} is not positive.");
                horizon = (centerShift / 64.0, divisor / 64.0);
                layers.Add(new ArenaGradient(Height, Distance, BandColors(config), angleShift / 256.0, null));
            }
            // Width, height and the shift word are passed as read, without scaling.
            layers.Add(new ArenaPanorama(Height, Distance, picture, width, height2, shift, horizon));
        }
        // Layers follow descriptor order, and a skipped descriptor leaves a gap in the picture key
        // numbers.
        return layers;
    }
}
