/*
 * Builds a world-map scene for one configuration. Picture groups 3 and 2 are uploaded into a new
 * PSX VRAM. Terrain file 9 is turned into 256 per-chunk mesh blocks and a deduplicated walk graph
 * whose triangles link to their neighbours. The configuration's models are then bound to
 * placements, and the minimap is cut from the same VRAM, so LoadVram must run first. TerrainWindow
 * and TerrainObject map an eye position to the 5×5 chunk slots to stream and to their scheduler
 * ids.
 */
using System.Buffers.Binary;
using Bramezo.Disc;

namespace Bramezo;

/// <summary>Visible terrain, walkable graph, landmarks, and minimap for one map-specific world-map configuration.</summary>
public sealed class WorldMapScene
{
    /// <summary>
    /// Movement mode passed to MayEnter when classifying each side of a cell.
    /// </summary>
    public const int FootMode = 1;
    /// <summary>
    /// Walk class given to a side that cannot be entered on foot; enterable sides get 0.
    /// </summary>
    public const int BlockedClass = 4;

    /// <summary>Scheduler object id for a streamed terrain chunk, 0..255.</summary>
    public static int TerrainObject(int chunk) => 2000 + chunk;

    /// <summary>Chunks visible around an eye target, a 5×5 window with inclusive bounds.</summary>
    public static IEnumerable<(int Slot, int Tx, int Tz)> TerrainWindow(int targetX, int targetZ, int width, int depth)
    {
        // A chunk is 2048 units wide, so shifting by 11 gives the chunk column and row.
        int cx = targetX >> 11, cz = targetZ >> 11;
        for (int z = cz - 2; z <= cz + 2; z++)
            for (int x = cx - 2; x <= cx + 2; x++)
            {
                // Wraps into 0..width-1 even for negatives, and Tx/Tz count the map widths
                // crossed: with width 16, x = -1 gives mx 15 and Tx -1, and x = 17 gives mx 1 and
                // Tx 1. Slot assumes 16 chunks per row.
                int mx = ((x % width) + width) % width, mz = ((z % depth) + depth) % depth;
                yield return (mz * 16 + mx, (x - mx) / width, (z - mz) / depth);
            }
    }

    public required WorldMapPackage Map { get; init; }
    public required PsxVram Vram { get; init; }
    public required VramPictureSet Pictures { get; init; }
    public required MeshModel Terrain { get; init; }
    /// <summary>
    /// One entry per distinct raw corner in scene coordinates; WalkTriangles index into it.
    /// </summary>
    public required List<double[]> WalkVertices { get; init; }
    public required List<WorldMapWalkTriangle> WalkTriangles { get; init; }
    public required List<WorldMapLandmark> Landmarks { get; init; }
    public required RgbaImage MinimapPicture { get; init; }

    /// <summary>Uploads map-specific + common world VRAM pages without constructing the walk surface.</summary>
    public static PsxVram LoadVram(BramezoDisc disc, WorldMapPackage map)
    {
        var vram = new PsxVram();
        // Group 3 is uploaded before group 2, so group 2 is written last wherever both cover the
        // same area.
        foreach (int group in new[] { 3, 2 })
        {
            // Each group is a packed container whose entries are read as TIM images and uploaded
            // in order.
            byte[] pictureGroup = BramezoDisc.Unpack(disc.File(map.Program.FileIndex(disc, map.Configuration, group)));
            foreach (int picture in ResourceContainer.Offsets(pictureGroup))
                vram.Upload(PsxTim.Read(pictureGroup, picture));
        }
        return vram;
    }

    /// <summary>Loads VRAM and the landmark placements with their model blocks, without building terrain.</summary>
    public static (VramPictureSet Pictures, List<WorldMapLandmark> Landmarks) LoadLandmarks(BramezoDisc disc, WorldMapPackage map)
    {
        var pictures = new VramPictureSet(LoadVram(disc, map));
        return (pictures, BuildLandmarks(map, pictures));
    }

    public static WorldMapScene Load(BramezoDisc disc, WorldMapPackage map)
    {
        var program = map.Program;
        var vram = LoadVram(disc, map);
        var pictures = new VramPictureSet(vram);

        // Terrain needs the picture set first because each cell names its texture through
        // pictures.Page.
        var terrain = BuildTerrain(disc, map, pictures, out var vertices, out var triangles);
        var landmarks = BuildLandmarks(map, pictures);
        var minimapRule = program.Minimap;
        // The minimap is decoded straight from VRAM using the rule's page, CLUT and UV box.
        var minimap = vram.DecodePage(minimapRule.TexturePage, minimapRule.TextureClut,
            minimapRule.TextureUv.U, minimapRule.TextureUv.V, minimapRule.TextureUv.Width, minimapRule.TextureUv.Height);
        return new WorldMapScene
        {
            Map = map,
            Vram = vram,
            Pictures = pictures,
            Terrain = terrain,
            WalkVertices = vertices,
            WalkTriangles = triangles,
            Landmarks = landmarks,
            MinimapPicture = minimap,
        };
    }

    private static MeshModel BuildTerrain(BramezoDisc disc, WorldMapPackage map, VramPictureSet pictures,
        out List<double[]> vertices, out List<WorldMapWalkTriangle> triangles)
    {
        // 256 terrain chunks, one mesh block each. Walk triangles and heights come from the same tile words.
        var raw = disc.File(map.Program.FileIndex(disc, map.Configuration, 9));
        var blocks = new List<MeshBlock>();
        List<MeshGroup>? meshGroups = null;
        Dictionary<string, MeshGroup>? meshByTexture = null;
        vertices = [];
        // Keyed by raw position and height, so a corner shared by cells, tiles or chunks becomes
        // one walk vertex, but only when both sides store the same height.
        var vertexIndex = new Dictionary<(int X, int Height, int Z), int>();
        // Edges still waiting for a partner, keyed by sorted vertex-id pair, with the owning
        // triangle and edge slot.
        var edges = new Dictionary<(int, int), (int Triangle, int Edge)>();
        var walkTriangles = new List<WorldMapWalkTriangle>();
        var program = map.Program;

        Span<int> ids = stackalloc int[4];
        double[][] points = new double[4][];
        (int U, int V)[] uvs = new (int, int)[4];
        for (int chunk = 0; chunk < 256; chunk++)
        {
            int chunkX = chunk % 16, chunkZ = chunk / 16;
            // Groups are reset for each chunk, so block index equals chunk number 0..255.
            meshGroups = [];
            meshByTexture = new(StringComparer.Ordinal);
            blocks.Add(new MeshBlock { Groups = meshGroups });
            for (int tile = 0; tile < 4; tile++)
            {
                int lowX = tile % 2, lowZ = tile / 2;
                // A chunk is 2048 bytes holding four 324-byte tiles, each a 9×9 word grid; cells
                // read their own word, and the extra row and column give the far corners' heights.
                uint Word(int index) => BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(chunk * 2048 + tile * 324 + index * 4));
                for (int tz = 0; tz < 8; tz++)
                    for (int tx = 0; tx < 8; tx++)
                    {
                        uint word = Word(tz * 9 + tx);
                        int tsb = (int)((word >> 8) & 7);
                        // Bits 8-10 pick one of eight pages: tsb 1 gives 0x80 | (512+128)/64 =
                        // 0x8A, and tsb 5 gives 0x90 | (384+128)/64 = 0x98.
                        int page = tsb < 4 ? 0x80 | ((0x200 + tsb * 128) / 64) : 0x90 | ((0x180 + (tsb - 4) * 128) / 64);
                        // Bit 11 picks CLUT row 480 or 481; multiplying by 64 places the row in
                        // the CLUT value's y field.
                        string texture = pictures.Page(page, (480 + ((word & 0x0800) != 0 ? 1 : 0)) * 64);
                        if (!meshByTexture.TryGetValue(texture, out var mesh))
                    {
                        mesh = new MeshGroup { Texture = texture, Cull = "none", Unshaded = true };
                            meshByTexture[texture] = mesh;
                            meshGroups.Add(mesh);
                        }
                        // Bits 16-19 and 20-23 give the cell's 16×16 texel origin in steps of 16;
                        // opposite corners are 15 texels apart.
                        int u0 = (int)((word >> 12) & 0x0f0), v0 = (int)((word >> 16) & 0x0f0);
                        uvs[0] = (u0, v0); uvs[1] = (u0 + 15, v0); uvs[2] = (u0, v0 + 15); uvs[3] = (u0 + 15, v0 + 15);
                        // Bit 13 swaps the left and right UV columns, and bit 14 swaps the top and
                        // bottom rows.
                        uint flip = (word >> 13) & 3;
                        if ((flip & 1) != 0) (uvs[0], uvs[1], uvs[2], uvs[3]) = (uvs[1], uvs[0], uvs[3], uvs[2]);
                        if ((flip & 2) != 0) (uvs[0], uvs[1], uvs[2], uvs[3]) = (uvs[2], uvs[3], uvs[0], uvs[1]);
                        int baseX = chunkX * 2048 + lowX * 1024 + tx * 128;
                        int baseZ = chunkZ * 2048 + lowZ * 1024 + tz * 128;
                        for (int i = 0; i < 4; i++)
                        {
                            // Corner 0 is the base corner, 1 is at x+1, 2 is at z+1 and 3 is
                            // diagonal to 0.
                            int dx = i & 1, dz = i >> 1;
                            int height = (sbyte)(Word((tz + dz) * 9 + tx + dx) & 0xff);
                            int x = baseX + dx * 128, zDos = baseZ + dz * 128;
                            // Scene coordinates divide x and z by 64 and height by 8, and negate
                            // height and z.
                            points[i] = [x / 64.0, -height / 8.0, -zDos / 64.0];
                            if (!vertexIndex.TryGetValue((x, height, zDos), out int id))
                            {
                                id = vertices.Count;
                                vertexIndex[(x, height, zDos)] = id;
                                vertices.Add(points[i]);
                            }
                            ids[i] = id;
                        }
                        // Materials is a 256×256 cell grid. For chunk 17, tile 3, tz 2 and tx 5,
                        // the row is 16+8+2 = 26 and the column is 16+8+5 = 29, giving index 6685.
                        int material = map.Materials[(chunkZ * 16 + lowZ * 8 + tz) * 256 + chunkX * 16 + lowX * 8 + tx];
                        // Bits 4-6 and 7-9 type the two sides of the cell's split line; bits 0-3
                        // select that line.
                        int cornerType = (material >> 4) & 7;
                        int edgeType = (material >> 7) & 7;
                        var walkModes = new int?[] { map.MayEnter(FootMode, cornerType) ? 0 : BlockedClass,
                                                     map.MayEnter(FootMode, edgeType) ? 0 : BlockedClass };
                        WorldMapWalkRegion? region = null;
                        int? fixedType = null;
                        // When both sides share a type, the triangle gets a single walk class and
                        // no region.
                        if (cornerType == edgeType)
                        {
                            fixedType = walkModes[0];
                        }
                        else
                        {
                            // The split origin, in 1/32768 units, is added to the cell's base
                            // corner, and the normal's V is negated to match the flipped Z.
                            var (originU, originV) = program.SplitOrigins[material & 15];
                            var (normalU, normalV) = program.SplitNormals[material & 15];
                            region = new WorldMapWalkRegion(normalU, -normalV,
                                baseX / 64.0 + originU / 32768.0, -baseZ / 64.0 - originV / 32768.0,
                                walkModes[0]!.Value, walkModes[1]!.Value);
                        }
                        // Bit 15 chooses the diagonal: set splits along corners 0-3, and clear
                        // splits along 1-2.
                        foreach (int[] half in (word & 0x8000) != 0 ? new[] { new[] { 0, 3, 2 }, new[] { 0, 1, 3 } }
                                                                   : new[] { new[] { 0, 1, 2 }, new[] { 1, 3, 2 } })
                        {
                            foreach (int corner in half)
                            {
                                // Render vertices are unindexed: three positions per triangle, UVs
                                // divided by 256, and white colours.
                                mesh.Vertices.AddRange(points[corner]);
                                mesh.Uv.Add(uvs[corner].U / 256.0); mesh.Uv.Add(uvs[corner].V / 256.0);
                                mesh.Colors.AddRange(new double[] { 1, 1, 1, 1 });
                            }
                            int index = walkTriangles.Count;
                            // The record receives this array before it is filled, so the later
                            // writes show through.
                            var neighbours = new int[] { -1, -1, -1 };
                            var face = new int[] { ids[half[0]], ids[half[1]], ids[half[2]] };
                            walkTriangles.Add(new WorldMapWalkTriangle(face[0], face[1], face[2], neighbours, material, fixedType, region));
                            for (int edge = 0; edge < 3; edge++)
                            {
                                int a = face[edge], b = face[(edge + 1) % 3];
                                var key = a < b ? (a, b) : (b, a);
                                // The second triangle on an edge links both sides and removes the
                                // key. Edges used only once stay -1, and a third user of the edge
                                // would open a new entry.
                                if (edges.Remove(key, out var other))
                                {
                                    walkTriangles[other.Triangle].Neighbours[other.Edge] = index;
                                    neighbours[edge] = other.Triangle;
                                }
                                else edges[key] = (index, edge);
                            }
                        }
                    }
            }
        }
        triangles = walkTriangles;
        var terrain = new MeshModel(); terrain.Blocks.AddRange(blocks);
        return terrain;
    }

    /// <summary>Decodes the configuration's models and binds each visible placement to its model block.</summary>
    private static List<WorldMapLandmark> BuildLandmarks(WorldMapPackage map, VramPictureSet pictures)
    {
        // Models are textured from the same picture set as the terrain.
        var model = FieldModelMeshes.Build(FieldModelDecoder.Decode(map.Section("models").ToArray()), pictures);
        var result = new List<WorldMapLandmark>();
        for (int placement = 0; placement < map.Placements.Length; placement++)
        {
            // The hidden placement is skipped, so Placement numbers in the result can have a gap.
            if (placement == map.Program.HiddenPlacement) continue;
            var record = map.Placements[placement];
            // The unsigned compare rejects negative and too-large block numbers in one test.
            if ((uint)record.Model >= (uint)model.Blocks.Count)
                throw new InvalidDataException($"World-map {map.Configuration} placement {placement} names model block {record.Model} of {model.Blocks.Count}.");
            result.Add(new WorldMapLandmark(placement, record, model.Blocks[record.Model]));
        }
        // This runs after binding and covers unused blocks too; the landmark blocks hold these
        // same groups, so they see the change.
        foreach (var block in model.Blocks)
            foreach (var group in block.Groups)
            {
                group.Cull = "none";
                group.Unshaded = true;
            }
        return result;
    }
}

/// <summary>One visible overworld placement bound to its model block.</summary>
public sealed record WorldMapLandmark(int Placement, WorldMapPlacement Source, MeshBlock Block);
