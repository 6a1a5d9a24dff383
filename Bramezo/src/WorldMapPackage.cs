using System.Buffers.Binary;
using System.Security.Cryptography;
using Bramezo.Battling;
using Bramezo.Disc;

namespace Bramezo;

/// <summary>One configuration's decoded map package: the metadata sections, the tables read from
/// them, and the terrain chunks (disc entry <c>b+9</c>). The terrain is unpacked once at load
/// time into <see cref="VertexWords"/>, <see cref="Materials"/> and <see cref="Cells"/>.</summary>
public sealed class WorldMapPackage
{
    /// <summary>The ten named metadata sections, in table order.</summary>
    private static readonly string[] SectionNames = ["tables", "models", "collision",
        "placements", "trees", "effects", "names", "section_20", "section_24", "section_28"];
    /// <summary>Sections with no consumer identified.</summary>
    public static readonly IReadOnlyDictionary<string, string> Unconverted =
        new Dictionary<string, string>
        {
            ["section_20"] = "+0x20 (read at 0x80074e5c): content not identified",
            ["section_24"] = "+0x24 (read at 0x80075034): content not identified",
            ["section_28"] = "+0x28: no reader identified",
        };
    private static readonly WorldMapExitKind[] ExitKinds = [WorldMapExitKind.Confirm,
        WorldMapExitKind.Contact, WorldMapExitKind.Dock, WorldMapExitKind.Progress, WorldMapExitKind.Message];

    private readonly Dictionary<string, (int Start, int End)> _sections = [];
    private byte[] _cells = [];
    private byte[] _terrain = [];
    private readonly int[] _originX = new int[16], _originZ = new int[16];
    private readonly int[] _normalX = new int[16], _normalZ = new int[16];
    private readonly int[] _slideX = new int[16], _slideZ = new int[16];
    /// <summary>
    /// Eight walking modes by eight terrain types, row-major by mode.
    /// </summary>
    private readonly bool[] _passable = new bool[8 * 8];

    /// <summary>The raw 2048-byte terrain chunk: four 324-byte vertex tiles, then the 16x16
    /// material words at +1296.</summary>
    public ReadOnlySpan<byte> TerrainChunk(int chunk) =>
        _terrain.AsSpan(chunk * 2048, 2048);
    /// <summary>The exits of the three parsed groups whose kind is confirm, contact or dock.</summary>
    public IEnumerable<WorldMapExit> FieldExits()
    {
        for (var group = 0; group < 3; group++)
            foreach (var exit in ExitGroups[group])
                if (exit.Kind <= WorldMapExitKind.Dock) yield return exit;
    }

    public string TerrainSha256 { get; private set; } = "";
    public byte[] Metadata { get; private init; } = [];
    public int Configuration { get; private init; }
    public WorldMapProgram Program { get; private init; } = null!;
    public int Base { get; private init; }
    public int ProgressFirst { get; private init; }
    public int? ProgressBefore { get; private init; }
    public WorldMapYggdrasilRules Yggdrasil { get; private set; } = null!;
    public WorldMapControlRules Controls { get; private set; } = null!;
    public int Width { get; private init; }
    public int Depth { get; private init; }
    public uint[] VertexWords { get; private set; } = [];
    public ushort[] Materials { get; private set; } = [];
    public int FootPeriod { get; private init; }
    public int AboardPeriod { get; private init; }
    public int FadeFrames { get; private init; }
    /// <summary>Entries keyed by <see cref="WorldMapEntry.Id"/>.</summary>
    public WorldMapEntry[] Entries { get; private set; } = [];
    public WorldMapPlacement[] Placements { get; private set; } = [];
    /// <summary>The four exit groups; groups 0..2 are parsed from the table section, group 3 is
    /// always empty.</summary>
    public readonly WorldMapExit[][] ExitGroups = new WorldMapExit[4][];
    public string[] Names { get; private set; } = [];
    /// <summary>Names that do not decode as plain messages, keyed by index; the decoder's reason
    /// is kept instead of failing the whole name table.</summary>
    public readonly Dictionary<int, string> LiveNames = [];
    public int EncounterCount { get; private init; } = 1;
    public readonly int[] Stages = new int[3];
    public readonly byte[] RegionRemap = new byte[16];
    /// <summary>The sixteen random-encounter regions of 0x260 bytes each, present only in
    /// 26-section metadata. <see cref="HasRegions"/> reports the format; configurations without
    /// it leave this empty.</summary>
    public readonly WorldMapEncounterRegion[] Regions = new WorldMapEncounterRegion[16];
    public bool HasRegions { get; private set; }
    public int[] CollisionPlacements { get; private set; } = [];
    public int RemappedTerrain { get; private init; }

    public static WorldMapPackage Load(BramezoDisc disc, int configuration, WorldMapProgram? program = null)
    {
        program ??= WorldMapProgram.Load(disc);
        return Decode(program, configuration,
            BramezoDisc.Unpack(disc.File(program.FileIndex(disc, configuration, 1))),
            Terrain(disc, program.FileIndex(disc, configuration, 9)));
    }

    public static WorldMapPackage Load(BramezoDiscSet set, int disc, int configuration, WorldMapProgram? program = null)
    {
        var image = set.Disc(disc);
        program ??= WorldMapProgram.Load(image);
        return Decode(program, configuration,
            set.Unpacked(disc, program.FileIndex(image, configuration, 1), 0).Span,
            Terrain(image, program.FileIndex(image, configuration, 9)));
    }

    private static byte[] Terrain(BramezoDisc disc, int index)
    {
        if (disc.IsStream(index))
            throw new InvalidDataException($"World-map terrain entry {index} is a stream.");
        return disc.File(index);
    }

    public static WorldMapPackage Decode(WorldMapProgram program, int configuration,
        ReadOnlySpan<byte> metadata, ReadOnlySpan<byte> terrain)
    {
        // The unsigned compare also rejects negative configurations.
        if ((uint)configuration >= (uint)program.MapRecords.Length)
            throw new ArgumentOutOfRangeException(nameof(configuration), configuration,
                "The world-map program has twenty map records (0x8009b584).");
        var configured = configuration < program.Configurations.Length;
        // Configuration 2 spans thresholds[1] up to thresholds[2]; configuration 0 starts at 0.
        // Records past Configurations get 0 and no upper bound, as does the last threshold's
        // configuration.
        var package = new WorldMapPackage
        {
            Configuration = configuration,
            Program = program,
            Base = program.MapRecords[configuration].Item1,
            Width = 256,
            Depth = 256,
            Yggdrasil = program.Yggdrasil,
            Controls = program.Controls,
            Metadata = metadata.ToArray(),
            ProgressFirst = !configured || configuration == 0 ? 0 : program.ProgressThresholds[configuration - 1],
            ProgressBefore = !configured || configuration >= program.ProgressThresholds.Length
                ? null : program.ProgressThresholds[configuration],
            FootPeriod = program.FootPeriod,
            AboardPeriod = program.AboardPeriod,
            EncounterCount = program.EncounterCount,
            FadeFrames = program.FadeFrames,
            RemappedTerrain = program.RemappedTerrain,
        };
        for (var i = 0; i < 16; i++)
        {
            (package._originX[i], package._originZ[i]) = program.SplitOrigins[i];
            (package._normalX[i], package._normalZ[i]) = program.SplitNormals[i];
            (package._slideX[i], package._slideZ[i]) = program.SlideNormals[i];
        }
        for (var mode = 0; mode < 8; mode++)
            for (var type = 0; type < 8; type++)
                package._passable[mode * 8 + type] = program.Passability[mode, type];
        // ReadSections must stay first among the readers below: the others look up _sections, and
        // ReadRegions tests HasRegions.
        program.EncounterStages.CopyTo(package.Stages, 0);
        program.RegionRemap.CopyTo(package.RegionRemap, 0);
        package.ReadSections();
        package.ReadTables();
        package.ReadRegions();
        package.ReadPlacements();
        package.ReadTerrain(terrain);
        return package;
    }

    private void ReadSections()
    {
        var metadata = Metadata;
        var sectionCount = metadata.Length < 4 ? 0 : (int)BinaryPrimitives.ReadUInt32LittleEndian(metadata);
        // && binds tighter than ||, so the length check and its arithmetic only run once the count
        // is 10 or 26. Metadata under four bytes reads as count 0 and fails here.
        if (sectionCount != 0x0a && sectionCount != 0x1a
            || metadata.Length < 4 + (sectionCount + 1) * 4)
            throw new InvalidDataException(
                $"World-map {Configuration} metadata (b+1) has {sectionCount} sections, " +
                "neither 26 nor 10.");
        var offsets = new int[sectionCount + 1];
        for (var i = 0; i <= sectionCount; i++)
            offsets[i] = (int)BinaryPrimitives.ReadInt32LittleEndian(
                metadata.AsSpan(4 + i * 4));
        var monotonic = true;
        for (var i = 1; i <= sectionCount; i++) monotonic &= offsets[i] >= offsets[i - 1];
        // The first offset must sit right after the table: 48 for ten sections, 112 for
        // twenty-six. Up to seven bytes may follow the last section; eight or more are rejected.
        if (offsets[0] != 4 + (sectionCount + 1) * 4 || !monotonic
                || offsets[^1] > metadata.Length || metadata.Length >= offsets[^1] + 8)
            throw new InvalidDataException(
                $"Invalid world-map {Configuration} metadata section table.");
        // Only the first ten offsets get names. In 26-section metadata the rest are the sixteen
        // regions registered below, the last ending at offsets[26].
        for (var i = 0; i < SectionNames.Length; i++)
            _sections[SectionNames[i]] = (offsets[i], offsets[i + 1]);
        HasRegions = sectionCount == 0x1a;
        if (!HasRegions) return;
        for (var i = 0; i < 16; i++)
        {
            var (start, end) = (offsets[10 + i], offsets[11 + i]);
            if (end - start != 0x260)
                throw new InvalidDataException(
                    $"World-map {Configuration} encounter region {i} is {end - start:x} bytes, not 0x260.");
            _sections[$"region.{i}"] = (start, end);
        }
    }

    public ReadOnlySpan<byte> Section(string name)
    {
        // The three unconverted sections are in _sections but refused here, so their bytes are
        // reachable only through Metadata.
        if (Unconverted.TryGetValue(name, out var reason))
            throw new InvalidOperationException(
                $"World-map metadata {name} is not converted: {reason}.");
        if (!_sections.TryGetValue(name, out var range))
            throw new ArgumentException("No world-map metadata section " + name);
        return Metadata.AsSpan(range.Start, range.End - range.Start);
    }
    /// <summary>The table section: sentinel-terminated entries of eight bytes, then three exit
    /// groups of sixteen-byte records behind an offset table; names come from the names section.</summary>
    private void ReadTables()
    {
        var (start, end) = _sections["tables"];
        var data = Metadata;
        var entriesOffset = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(start));
        var groupsOffset = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(start + 4));
        var entries = new List<WorldMapEntry>();
        for (var at = start + entriesOffset; ; at += 8)
        {
            // at < start catches a negative offset. The scan must reach id -1 before the section
            // ends.
            if (at < start || at + 8 > end)
                throw new InvalidDataException($"Unterminated world-map {Configuration} entry table.");
            var x = Half(at); var id = Half(at + 2); var z = Half(at + 4); var padding = Half(at + 6);
            if (id == -1) break;
            if (padding != 0)
                throw new InvalidDataException(
                    $"World-map {Configuration} entry {id} has fourth word {padding}, which no reader uses.");
            // Ids are unique, so Entry returns the only match.
            if (entries.Exists(entry => entry.Id == id))
                throw new InvalidDataException($"Duplicate world-map {Configuration} entry id {id}.");
            entries.Add(new WorldMapEntry(id, x, z));
        }
        Entries = [.. entries];
        var namesData = Section("names").ToArray();
        Names = new string[BramezoText.Count(namesData)];
        // One terminator per language: 0xF8 for Japanese, 0xFE otherwise.
        var terminator = Program.IsJapanese ? 0xF8 : 0xFE;
        for (var index = 0; index < Names.Length; index++)
        {
            // On failure Names[index] stays null.
            try { Names[index] = BramezoText.PlainMessage(namesData, index, terminator); }
            catch (Exception ex) when (ex is NotSupportedException or InvalidDataException)
            {
                LiveNames[index] = ex.Message;
            }
        }
        var kinds = ExitKinds;
        ExitGroups[3] = []; // group 3 is not parsed
        for (var group = 0; group < 3; group++)
        {
            // Both the group offset table and each group's first record are relative to the
            // section start.
            var at = start + BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(start + groupsOffset + group * 4));
            var list = new List<WorldMapExit>();
            for (; ; at += 16)
            {
                if (at < start || at + 16 > end)
                    throw new InvalidDataException($"Unterminated world-map {Configuration} exit group {group}.");
                var exit = (X: Half(at), Y: Half(at + 2), Width: Half(at + 4), Depth: Half(at + 6),
                    Destination: Half(at + 8), Flags: Half(at + 10), Name: Half(at + 12), Kind: Half(at + 14));
                // The terminator is recognised by its destination alone, before the kind and name
                // checks, so its other fields are never validated.
                if (exit.Destination == -1) break;
                if ((uint)exit.Kind >= kinds.Length)
                    throw new InvalidDataException(
                        $"World-map {Configuration} exit group {group} record at {at:x} has unknown kind {exit.Kind}.");
                // Name is only checked against the table length. An index whose decoding failed
                // has a null entry in Names and its reason in LiveNames.
                if ((uint)exit.Name >= (uint)Names.Length || exit.Width < 0 || exit.Depth < 0)
                    throw new InvalidDataException(
                        $"Invalid world-map {Configuration} exit record at {at:x} " +
                        $"(name {exit.Name}, size {exit.Width}x{exit.Depth}).");
                if (kinds[exit.Kind] == WorldMapExitKind.Message
                        && (exit.Destination != 0 || exit.Flags != 0))
                    throw new InvalidDataException(
                        $"World-map {Configuration} message region at {at:x} names a destination.");
                list.Add(new WorldMapExit(
                    exit.X, exit.Y, exit.Width, exit.Depth,
                    exit.Destination & 0x3FFF,
                    exit.Destination & 0xC000,
                    exit.Flags, exit.Name, kinds[exit.Kind]));
            }
            ExitGroups[group] = [.. list];
        }
        // Progress exits have no established layout.
        var groupThree = false;
        // A progress exit in any group fails the whole load, so a loaded package never holds one.
        foreach (var g in ExitGroups) foreach (var e in g) groupThree |= e.Kind == WorldMapExitKind.Progress;
        if (groupThree)
            throw new NotSupportedException(
                $"World-map {Configuration} has progress exits (group 3, kind 3, 0x80094364), " +
                "whose layout is not established.");
    }

    /// <summary>The sixteen random-encounter regions, split as documented in
    /// <see cref="WorldMapEncounterRegion"/>.</summary>
    private void ReadRegions()
    {
        if (!HasRegions) return;
        for (var i = 0; i < 16; i++)
        {
            var region = Section($"region.{i}");
            var block = region.ToArray();
            // Example: configuration 3, region 5 gives source 2048 + 48 + 5 = 2101.
            var split = new WorldMapEncounterRegion
            {
                Source = 2048 + Configuration * 16 + i, Block = block,
            };
            // Weights take 0x200..0x23F and UnreadWeights 0x240..0x25F, ending exactly at the
            // 0x260-byte region size.
            region.Slice(0x200, 0x40).CopyTo(split.Weights);
            region.Slice(0x240, 0x20).CopyTo(split.UnreadWeights);
            Regions[i] = split;
        }
    }

    /// <summary>The 16-byte records of the placement section (count word at +0); placements
    /// carrying the program's landmark-collision flag are listed in
    /// <see cref="CollisionPlacements"/>.</summary>
    private void ReadPlacements()
    {
        var (start, end) = _sections["placements"];
        var metadata = Metadata;
        var count = BinaryPrimitives.ReadUInt16LittleEndian(metadata.AsSpan(start));
        // The count is 16 bits and the records begin at +2, so the bound cannot overflow: at most
        // 65535 records of 16 bytes.
        if (start + 2 + count * 16 > end)
            throw new InvalidDataException(
                $"Truncated world-map {Configuration} placement table.");
        Placements = new WorldMapPlacement[count];
        var collisions = new List<int>();
        for (var i = 0; i < count; i++)
        {
            var at = start + 2 + i * 16;
            var placement = Placements[i] = new WorldMapPlacement(
                BinaryPrimitives.ReadUInt16LittleEndian(metadata.AsSpan(at)),
                BinaryPrimitives.ReadUInt16LittleEndian(metadata.AsSpan(at + 2)),
                Half(at + 4), Half(at + 6), Half(at + 8), Half(at + 10), Half(at + 12), Half(at + 14));
            if ((placement.Flags & Program.LandmarkCollisionFlag) != 0) collisions.Add(i);
        }
        CollisionPlacements = [.. collisions];
    }

    /// <summary>
    /// The read is signed; the -1 sentinels and the negative width and depth checks depend on it.
    /// </summary>
    private short Half(int offset) => BinaryPrimitives.ReadInt16LittleEndian(Metadata.AsSpan(offset));

    /// <summary>Parse the 256 terrain chunks into the vertex words, the material words and their
    /// packed per-cell form.</summary>
    private void ReadTerrain(ReadOnlySpan<byte> raw)
    {
        if (raw.Length != 256 * 2048)
            throw new InvalidDataException(
                $"World-map {Configuration} terrain (b+9) is {raw.Length} bytes, not 256 chunks.");
        TerrainSha256 = Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant();
        _terrain = raw.ToArray();
        VertexWords = new uint[256 * 256];
        Materials = new ushort[256 * 256];
        _cells = new byte[256 * 256 * 4];
        for (var cz = 0; cz < 16; cz++) for (var cx = 0; cx < 16; cx++)
        {
            var source = raw.Slice((cz * 16 + cx) * 0x800);
            // 2 x 2 tiles per chunk: 324 bytes per tile, rows of 9
            for (var tile = 0; tile < 4; tile++) for (var x = 0; x < 8; x++) for (var z = 0; z < 8; z++)
            {
                var at = tile * 324 + (x * 9 + z) * 4;
                var word = BinaryPrimitives.ReadUInt32LittleEndian(source[at..]);
                // Bits 26..29 carry the region and bit 15 the split flag read by the height
                // readers; the low byte is the signed corner height.
                if ((word & 0xc3000000) != 0)
                    throw new InvalidDataException(
                        $"World-map {Configuration} vertex word {word:x8} (chunk {cx},{cz}) " +
                        "uses bits 24, 25, 30 or 31, which have no established meaning.");
                // Each tile holds rows of nine words (324 = 81 x 4), but only rows and columns
                // 0..7 are copied. Here x counts rows and z the word within a row. The row goes to
                // the map's z axis and the column to x, so tile bit 0 picks the x half and bit 1
                // the z half, as VertexAt's quadrant does. Example: chunk (1,0), tile 3, x 2, z 5
                // lands at row 10, column 29.
                VertexWords[((cz * 16 + tile / 2 * 8 + x) * 256) + cx * 16 + (tile & 1) * 8 + z] = word;
            }
            for (var z = 0; z < 16; z++) for (var x = 0; x < 16; x++)
            {
                var material = BinaryPrimitives.ReadUInt16LittleEndian(source[(1296 + (z * 16 + x) * 2)..]);
                if (material >> 10 != 0)
                    throw new InvalidDataException(
                        $"World-map {Configuration} material word {material:x4} (chunk {cx},{cz}) " +
                        "uses bits 10..15, which no called routine reads.");
                Materials[(cz * 16 + z) * 256 + cx * 16 + x] = material;
            }
        }
        // Packed 4 bytes per cell: the three material fields, then the region
        for (var cell = 0; cell < 256 * 256; cell++)
        {
            var material = Materials[cell];
            var word = VertexWords[cell];
            // Bits 0..3 give the split group 0..15, the index into the sixteen origin, normal and
            // slide entries. Bits 4..6 and 7..9 give two terrain types 0..7, which keep MayEnter
            // inside its 8 x 8 table. Bits above 9 were rejected on read.
            _cells[cell * 4] = (byte)(material & 0xF);
            _cells[cell * 4 + 1] = (byte)((material >> 4) & 7);
            _cells[cell * 4 + 2] = (byte)((material >> 7) & 7);
            _cells[cell * 4 + 3] = (byte)((word >> 26) & 0xF);
        }
    }
    /// <summary>The 256x256 cells, four bytes each: split group, two terrain types and region;
    /// the map is 16x16 chunks of 16x16 cells.</summary>
    public ReadOnlySpan<byte> Cells => _cells;

    /// <summary>The encounter regions reachable on foot from the map entries: the cells that
    /// walking mode 1 may enter are flood-filled over 4-neighbours from each entry's cell, and
    /// each enterable terrain of a reached cell contributes its region, through the remap where
    /// the terrain is the remapped one.</summary>
    public int[] FootRegions()
    {
        var enterable = new bool[256 * 256];
        for (var i = 0; i < enterable.Length; i++)
            enterable[i] = MayEnter(1, _cells[i * 4 + 1]) || MayEnter(1, _cells[i * 4 + 2]);
        var visited = new bool[enterable.Length];
        var stack = new Stack<int>();
        foreach (var entry in Entries)
        {
            // Entry coordinates use 128 units per cell, so >> 7 gives the cell. An entry on a cell
            // that mode 1 cannot enter starts nothing; if no entry starts, the result is empty.
            var start = (entry.Z >> 7) * 256 + (entry.X >> 7);
            if ((uint)start < enterable.Length && enterable[start] && !visited[start])
            {
                // Marking on push means each cell is pushed at most once, so the stack never holds
                // more than 65536 cells.
                visited[start] = true;
                stack.Push(start);
            }
        }
        while (stack.Count > 0)
        {
            var cell = stack.Pop();
            var cellX = cell / 256;
            var cellZ = cell % 256;
            // cellX is the row and cellZ the column of the row-major index. neighbour is rebuilt
            // in the same order, so the four neighbours come out the same. Testing each axis
            // against 256, rather than the flat index, stops a step from wrapping into the next
            // row.
            foreach (var (nx, nz) in new[]
                {
                    (cellX - 1, cellZ), (cellX + 1, cellZ), (cellX, cellZ - 1), (cellX, cellZ + 1),
                })
            {
                if ((uint)nx >= 256 || (uint)nz >= 256) continue;
                var neighbour = nx * 256 + nz;
                if (enterable[neighbour] && !visited[neighbour])
                {
                    visited[neighbour] = true;
                    stack.Push(neighbour);
                }
            }
        }
        // Each enterable terrain of a reached cell adds its region, remapped for the remapped terrain.
        var set = new SortedSet<int>();
        for (var cell = 0; cell < visited.Length; cell++)
        {
            if (!visited[cell]) continue;
            for (var group = 1; group <= 2; group++)
            {
                var terrain = _cells[cell * 4 + group];
                var region = _cells[cell * 4 + 3];
                if (MayEnter(1, terrain)) set.Add(terrain == RemappedTerrain ? RegionRemap[region] : region);
            }
        }
        return set.ToArray();
    }

    private int Cell(int x, int z)
    {
        var (_, width, _, _) = Program.MapRecords[Configuration];
        // One chunk spans 8 << 20 map units per axis, and the record's width turns chunk row and
        // column into an index. Example: x = 0x1800000, z = 0x800000 gives column 3, row 1, index
        // width + 3. The short cast wraps large values, which the range check below then rejects.
        var chunkIndex = (short)((z >> 20) / 8 * width + (x >> 20) / 8);
        if ((uint)chunkIndex >= 256)
            throw new ArgumentOutOfRangeException(nameof(x),
                $"The point ({x:x}, {z:x}) lies outside the record's chunk table.");
        // Each cell spans 0x80000 units, so the masked bits give 0..15 within the chunk. Cells
        // lays chunks out sixteen to a row, whatever the record's width. The result is a byte
        // offset into _cells, not a cell index; callers add 1..3 for the other fields.
        var cellZ = chunkIndex / 16 * 16 + ((z & 0x7FF000) >> 19);
        var cellX = chunkIndex % 16 * 16 + ((x & 0x7FF000) >> 19);
        return (cellZ * Width + cellX) * 4;
    }
    /// <summary>Interpolated height of the surface mesh at a map-space position, with the
    /// clock- and phase-driven wobble added to each corner (0x80093a5c).</summary>
    public int SurfaceHeight(int x, int z, int clock, int phase)
    {
        Program.ExpectSurfaceHeight();
        var offset = VertexAt(x, z);
        int Corner(int at, int localX, int localZ)
        {
            // The wobble: a sine of the phase along z times a sine of the clock along x, >>20
            var pattern = BattlingMath.Sin(phase + (localZ << 9)) << 4 >> 3;
            return (BattlingMath.Sin(clock + (localX << 9)) * pattern >> 20)
                + ((sbyte)_terrain[offset + at] << 3);
        }
        var cornerX = (x >>> 19) & 7;
        var cornerZ = (z >>> 19) & 7;
        var (h0, h1, h2, h3) = ((short)Corner(0, cornerX, cornerZ), (short)Corner(4, cornerX + 1, cornerZ),
            (short)Corner(36, cornerX, cornerZ + 1), Corner(40, cornerX + 1, cornerZ + 1));
        var split = (_terrain[offset + 1] & 0x80) != 0;
        var direction = TriangleNormal(x, z, split, h0, h1, h2, h3, 0x80);
        var fractionX = (x >> 12) & 0x7F;
        var fractionZ = -((z >> 12) & 0x7F);
        var localX = split ? 0 : 128;
        var anchor = split ? h0 : h1;
        if (direction.Y == 0) // a vertical-normal triangle faults the retail division
            throw new InvalidOperationException(
                $"80093a5c: the surface triangle under ({x:x}, {z:x}) is vertical (the retail division traps).");
        // + binds tighter than <<, so the anchor is added before the whole sum is shifted by 12.
        return (-(direction.X * (fractionX - localX)) - direction.Z * fractionZ) / direction.Y + anchor << 12;
    }

    /// <summary>The ground height at a map-space position, in 1/4096 world units: the
    /// terrain reader at 0x80093978 with its return scaled by <c>&lt;&lt;3</c>.</summary>
    public int GroundHeight(int x, int z)
    {
        Program.ExpectGroundHeight();
        var offset = VertexAt(x, z);
        var h0 = (sbyte)_terrain[offset];
        // +4 is the next word in the row of nine, +36 the next row (9 x 4) and +40 the diagonal.
        // So the ninth word and ninth row, which ReadTerrain leaves out of VertexWords, are read
        // here as the far corners of the last block.
        var h1 = (sbyte)_terrain[offset + 4];
        var h2 = (sbyte)_terrain[offset + 36];
        var h3 = (sbyte)_terrain[offset + 40];
        var split = (_terrain[offset + 1] & 0x80) != 0;
        var direction = TriangleNormal(x, z, split, h0, h1, h2, h3, 16);
        // Adding 7 to negatives makes >> 3 round toward zero like a division by 8: x = -1 gives 0,
        // not -1. The 16-bit mask keeps the position within one block (0x80000 / 8 = 0x10000).
        // When the block is not split, the 65536 measures from the block's far x edge, where h1
        // sits.
        var fractionX = (x < 0 ? x + 7 : x) >> 3 & 0xffff;
        var fractionZ = -((z < 0 ? z + 7 : z) >> 3 & 0xffff);
        var localX = split ? 0 : 65536;
        var anchor = (split ? h0 : h1) << 12;
        if (direction.Y == 0) // a vertical-normal triangle faults the retail division
            throw new InvalidOperationException(
                $"80093978: the terrain triangle under ({x:x}, {z:x}) is vertical (the retail division traps).");
        return ((-(direction.X * (fractionX - localX)) - direction.Z * fractionZ) / direction.Y + anchor) << 3;
    }

    /// <summary>The normalized normal of the terrain triangle a map-space point falls in,
    /// built with a 16-unit edge.</summary>
    public BattlingDirection GroundNormal(int x, int z)
    {
        Program.ExpectGroundHeight();
        var offset = VertexAt(x, z);
        var h0 = (sbyte)_terrain[offset];
        var h1 = (sbyte)_terrain[offset + 4];
        var h2 = (sbyte)_terrain[offset + 36];
        var h3 = (sbyte)_terrain[offset + 40];
        return TriangleNormal(x, z, (_terrain[offset + 1] & 0x80) != 0, h0, h1, h2, h3, 16);
    }

    /// <summary>A corner's byte height (world eighths, unscaled).</summary>
    public int VertexHeight(int x, int z) => (sbyte)_terrain[VertexAt(x, z)];

    /// <summary>The terrain vertex offset of a map-space point, shared by both height readers.</summary>
    private int VertexAt(int x, int z)
    {
        var (_, width, _, _) = Program.MapRecords[Configuration];
        var chunkIndex = (short)((z >> 20) / 8 * width + (x >> 20) / 8);
        var localX = (x >> 12) & 0x7FF;
        var localZ = (z >> 12) & 0x7FF;
        var quadrant = 0;
        if (localX >= 0x400) { quadrant |= 1; localX -= 0x400; }
        if (localZ >= 0x400) { quadrant |= 2; localZ -= 0x400; }
        // localX and localZ run 0..0x3FF within the quadrant, and each block spans 0x80 of them
        // (0x80000 map units), eight blocks to a row of nine words. Example: x = 0x1C0000 gives
        // localX 0x1C0, quadrant 0, column 3.
        var block = (short)((localZ >> 4) / 8 * 9 + (localX >> 4) / 8);
        var offset = chunkIndex * 2048 + quadrant * 324 + block * 4;
        // The furthest read is the word at +40, hence offset + 44. chunkIndex is tested on its own
        // because the short cast can wrap it negative.
        if (chunkIndex < 0 || offset + 44 > _terrain.Length)
            throw new ArgumentOutOfRangeException(nameof(x),
                $"The point ({x:x}, {z:x}) lies outside the record's terrain.");
        return offset;
    }

    /// <summary>The normalized outer-product normal of the triangle a point falls in, choosing
    /// the triangle of the block by its split flag and the program's selector words.</summary>
    private BattlingDirection TriangleNormal(int x, int z, bool split, int h0, int h1, int h2, int h3, int edge)
    {
        var fractionX = (x < 0 ? x + 7 : x) >> 3 & 0xffff;
        var fractionZ = (z < 0 ? z + 7 : z) >> 3 & 0xffff;
        // The selector's sign picks which of the block's two triangles holds the point. The split
        // flag picks the diagonal, and with it whether the triangle vectors start at h0 or h1.
        var selector = split
            ? fractionX * Program.Word(0x8009b254) + -fractionZ * Program.Word(0x8009b25c)
            : (fractionX - 0x10000) * Program.Word(0x8009b244) + -fractionZ * Program.Word(0x8009b24c);
        BattlingVector cross0, cross1;
        if (split)
        {
            if (selector < 0)
            {
                cross0 = new BattlingVector(edge, h3 - h0, -edge);
                cross1 = new BattlingVector(0, h2 - h0, -edge);
            }
            else
            {
                cross0 = new BattlingVector(edge, h1 - h0, 0);
                cross1 = new BattlingVector(edge, h3 - h0, -edge);
            }
        }
        else
        {
            if (selector < 0)
            {
                cross0 = new BattlingVector(-edge, h2 - h1, -edge);
                cross1 = new BattlingVector(-edge, h0 - h1, 0);
            }
            else
            {
                cross0 = new BattlingVector(0, h3 - h1, -edge);
                cross1 = new BattlingVector(-edge, h2 - h1, -edge);
            }
        }
        // The operand order fixes which way the normal points. Swapping cross0 and cross1 negates
        // it, and with it the sign of both height readers' division.
        var normal = BattlingMath.OuterProduct0(in cross1, in cross0);
        BattlingMath.Normalize(normal.X, normal.Y, normal.Z, out var direction);
        return direction;
    }

    /// <summary>The terrain type under a map-space point: the cell's second terrain type where
    /// the split dot is non-positive, its first otherwise.</summary>
    public int TerrainType(int x, int z)
    {
        var cell = Cell(x, z);
        var group = _cells[cell];
        var fractionX = (x < 0 ? x + 7 : x) >> 3 & 0xffff;
        var fractionZ = (z < 0 ? z + 7 : z) >> 3 & 0xffff;
        // Each axis term is shifted by 12 before the sum. A dot of exactly 0 counts as the second
        // terrain.
        var dot = ((fractionX - _originX[group]) * _normalX[group] >> 12)
            + ((fractionZ - _originZ[group]) * _normalZ[group] >> 12);
        return _cells[cell + (dot <= 0 ? 2 : 1)];
    }
    /// <summary>The slide normal of the terrain under a map-space point.</summary>
    public (int X, int Z) SlideNormal(int x, int z)
    {
        var group = _cells[Cell(x, z)];
        return (_slideX[group], _slideZ[group]);
    }

    /// <summary>The region id of a position's cell.</summary>
    public int Region(int x, int z) => _cells[Cell(x, z) + 3];

    /// <summary>The region a position's cell draws against: the region itself, or its remapped
    /// region where the cell's terrain type is the remapped one.</summary>
    public int EncounterRegion(int x, int z)
    {
        var region = Region(x, z);
        // Only the terrain type under the point is tested, not both types of the cell as in
        // FootRegions.
        if (TerrainType(x, z) != RemappedTerrain) return region;
        return RegionRemap[region];
    }

    /// <summary>Whether a walking mode may enter a terrain type (the program's passability table).</summary>
    public bool MayEnter(int mode, int terrain) => _passable[mode * 8 + terrain];

    /// <summary>The map-space position of an entry (12-bit shifts).</summary>
    public (int X, int Z) Entry(int id)
    {
        foreach (var entry in Entries)
            if (entry.Id == id) return (entry.X << 12, entry.Z << 12);
        // An entry at the origin gives the same result, so callers cannot tell it from a missing
        // id.
        return (0, 0); // a missing id gives (0, 0)
    }

    /// <summary>The exit of group <paramref name="group"/> at a position, or -1: the position is
    /// shifted down by 12 bits and masked to 16 bits per axis; both bounds are closed.</summary>
    public int ExitAt(int group, int x, int z)
    {
        (x, z) = (x >> 12 & 0xFFFF, z >> 12 & 0xFFFF);
        var exits = ExitGroups[group];
        for (var i = 0; i < exits.Length; i++)
        {
            ref readonly var exit = ref exits[i];
            // Both bounds are closed: X 100 with Width 10 covers 100..110, and a zero width still
            // covers one column. The first matching record wins. Group 3 is empty, so it always
            // gives -1.
            if (x >= exit.X && exit.X + exit.Width >= x && z >= exit.Z && exit.Z + exit.Depth >= z)
                return i;
        }
        return -1;
    }

    /// <summary>What an exit at a position shows: the name index and the exit index for
    /// confirm, contact and dock exits, the message index for message regions, -1 elsewhere.</summary>
    public (int Name, int Message, int Exit) ExitShown(int group, int x, int z)
    {
        var index = ExitAt(group, x, z);
        if (index < 0) return (-1, -1, -1);
        var exit = ExitGroups[group][index];
        return exit.Kind switch
        {
            WorldMapExitKind.Message => (-1, exit.Name, -1),
            _ => (exit.Name, -1, index),
        };
    }

    /// <summary>The encounter-table row a story progress value selects: the count of the three
    /// stage thresholds at or below it; values of 0xffff and above are rejected.</summary>
    public int EncounterRow(int progress)
    {
        if ((uint)progress >= 0xffff)
            throw new ArgumentOutOfRangeException(nameof(progress),
                "Story progress lies past the encounter stage table.");
        // The loop stops at the first stage above progress, so the row is 0..3. With stages 100,
        // 200, 300, progress 250 gives 2. The unsigned compare also rejects negative progress.
        var row = 0;
        while (row < 3 && progress >= Stages[row]) row++;
        return row;
    }
}
