using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace Bramezo.Disc;

/// <summary>A field as the engine assembles it: its archive on top of the shared overlay pages.</summary>
public sealed class FieldSceneData
{
    public required int Field { get; init; }
    public required FieldArchive Archive { get; init; }
    public required PsxVram Vram { get; init; }
    public required VramPictureSet Textures { get; init; }
    public required FieldModel[] SourceModels { get; init; }
    public required List<MeshModel> Models { get; init; }
    public required List<FieldSceneObject> Objects { get; init; }
    public required FieldWalkmesh Walkmesh { get; init; }
    public required List<FieldEntrance> Entrances { get; init; }
    public required FieldViewSetup View { get; init; }
    public required FieldCompassArt Compass { get; init; }
    public required int ArchiveImages { get; init; }
    public required string ArchiveSha256 { get; init; }
}

/// <summary>
/// Assembles a field scene: the shared VRAM, then the archive's sprite pages, texture stream
/// and own images on top of it, followed by the models, objects, walkmesh and entrances.
/// </summary>
public static class FieldSceneSource
{
    public static FieldSceneData Load(BramezoDisc disc, int field, FieldSharedResources shared,
        IReadOnlySet<int>? scrollingModels = null)
    {
        var archive = FieldArchive.Load(disc, field);
        // Cloned because the shared VRAM is cached per disc and reused by every field; uploading
        // into it directly would leak this field's pages into the next. The upload order sets
        // which data wins where regions overlap.
        var vram = shared.SharedVram.Clone();
        FieldVram.UploadSpritePages(vram, archive.Raw, archive.SpritePages);
        FieldVram.UploadStream(vram, archive.TextureStream);
        // The archive's own images last, over the shared pages where regions overlap.
        var images = FieldVram.UploadArchiveImages(vram, archive.Images);
        var pictures = new VramPictureSet(vram);
        var sourceModels = FieldModelDecoder.DecodeSet(archive.Models);
        var view = FieldViewSetup.Read(archive.View);
        var lighting = new FieldLighting(view);
        // Which models are drawn by plain objects and which by objects with flag 4 or 8 set.
        var placed = new List<MeshModel>(sourceModels.Length);
        var drawnPlain = new bool[sourceModels.Length];
        var drawnSoft = new bool[sourceModels.Length];
        foreach (var o in archive.Objects())
        {
            // Sprite objects and model indices past the decoded set are ignored, so a bad index
            // cannot reach the flag arrays.
            if (o is not { Sprite: false, Model: var m } || m >= sourceModels.Length) continue;
            if ((o.Flags & (4 | 8)) == 0) drawnPlain[m] = true;
            else drawnSoft[m] = true;
        }
        for (int i = 0; i < sourceModels.Length; i++)
        {
            try
            {
                // A model keeps its shade only when plain objects alone draw it; otherwise it is
                // built lit by the light matrices. Once any flag 4 or 8 object uses it, its
                // modulated colours also start unwritten, even if plain objects use it too.
                placed.Add(FieldModelMeshes.Build(sourceModels[i], pictures,
                    scrollingModels?.Contains(i) == true, lighting: lighting,
                    unwrittenColour: drawnSoft[i],
                    litBuild: !(drawnPlain[i] && !drawnSoft[i])));
            }
            catch (InvalidDataException e)
            {
                // Rethrown with the model index so a decode failure names which model broke.
                throw new InvalidDataException($"Model {i}: {e.Message}", e);
            }
        }
        var objects = new List<FieldSceneObject>();
        foreach (var object_ in archive.Objects())
        {
            var sprite = object_.Sprite;
            // 64 file units make one scene unit, with Y flipped: X = 128 gives 2.0, and Y = 64
            // gives -1.0.
            var position = new double[] { object_.X / 64.0, -object_.Y / 64.0, object_.Z / 64.0 };
            var rotation = SceneRotation(object_.RotationX, object_.RotationY, object_.RotationZ);
            // A flat model placed with flag 16 is lifted slightly above the surface it lies on.
            var liftHeight = 0.0;
            if (!sprite && (object_.Flags & 16) != 0 && object_.Model < placed.Count)
            {
                var low = double.PositiveInfinity;
                var high = double.NegativeInfinity;
                foreach (var block in placed[(int)object_.Model].Blocks)
                    foreach (var group in block.Groups)
                        for (int v = 1; v < group.Vertices.Count; v += 3)
                        {
                            low = Math.Min(low, group.Vertices[v]);
                            high = Math.Max(high, group.Vertices[v]);
                        }
                // A model with no vertices leaves low above high and gets no lift. A height span
                // under 1/4096 counts as flat.
                if (low <= high && high - low < 1 / 4096.0) liftHeight = 0.005;
            }
            // The visibility argument is true only for sprites without flag 128; models always
            // pass false.
            objects.Add(new FieldSceneObject(object_.Index, (int)object_.Flags, (int)object_.Model,
                position, rotation, sprite, sprite && (object_.Flags & 128) == 0, liftHeight));
        }
        // Groups without a cull mode of their own are drawn front faces only.
        foreach (var decoded in placed)
            foreach (var block in decoded.Blocks)
                foreach (var group in block.Groups)
                {
                    // This runs after every model is built, so a cull mode set during the build is
                    // kept.
                    if (group.Cull != null) continue;
                    group.Cull = "front";
                }
        return new FieldSceneData
        {
            Field = field,
            Archive = archive,
            Vram = vram,
            Textures = pictures,
            SourceModels = sourceModels,
            Models = placed,
            Objects = objects,
            Walkmesh = new FieldWalkmesh(archive.Walkmesh),
            Entrances = Entrances(archive.Script),
            View = view,
            Compass = shared.Compass,
            ArchiveImages = images,
            ArchiveSha256 = Convert.ToHexStringLower(SHA256.HashData(archive.Raw)),
        };
    }

    /// <summary>An object's rotation (4096 units per turn on each axis) as an Euler triple in
    /// radians.</summary>
    public static double[] SceneRotation(int x, int y, int z)
    {
        // 4096 units make a full turn: 1024 gives π/2. Pitch and roll are negated and yaw is not.
        double p = -x * Math.Tau / 4096, yaw = y * Math.Tau / 4096, roll = -z * Math.Tau / 4096;
        double cp = Math.Cos(p), sp = Math.Sin(p), cw = Math.Cos(yaw), sw = Math.Sin(yaw),
            cr = Math.Cos(roll), sr = Math.Sin(roll);
        double m00 = sw, m01 = -sp * cw, m02 = cp * cw;
        double m20 = sp * sw * cr + cp * sr, m21 = cp * cr - sp * sw * sr;
        // Rounding can push -m01 just past ±1, where Asin returns NaN.
        double xr = Math.Asin(Math.Clamp(-m01, -1.0, 1.0));
        return new[]
        {
            xr,
            Math.Atan2(m00, m02),
            Math.Atan2(m20, m21),
        };
    }

    /// <summary>The archive's entrance table: the script's actor 0 opens with a 0xFF and then
    /// seven bytes per entry, entry 0 the default.</summary>
    public static List<FieldEntrance> Entrances(byte[] script)
    {
        var rows = new List<FieldEntrance>();
        var code = EntranceCode(script);
        // This word is the table's byte length, one 0xFF marker plus seven bytes per entry: 22
        // gives three entries.
        int end = BinaryPrimitives.ReadUInt16LittleEndian(script.AsSpan(132));
        // A missing marker or a length that does not fit the seven-byte rows yields an empty list
        // rather than an error.
        if (script[code] != 255 || end == 0 || (end - 1) % 7 != 0) return rows;
        for (int i = 0; i < (end - 1) / 7; i++)
        {
            // The marker was checked above, so this always fills the row. An entry past the script
            // throws rather than being skipped.
            TryEntrance(script, i, out var row);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Entrance <paramref name="entry"/> as the game declared it.</summary>
    public static bool TryEntrance(byte[] script, int entry, out FieldEntrance row)
    {
        int code = EntranceCode(script);
        row = default;
        if (script[code] != 255) return false;
        // Computed in long so a large entry cannot wrap to an in-range int.
        long at = code + 1L + 7L * entry;
        if (at < 0 || at > script.Length - 7)
            throw new InvalidDataException($"Field entrance {entry} reads seven bytes outside its {script.Length}-byte script (8009fa54).");
        int o = (int)at;
        row = new FieldEntrance(
            BinaryPrimitives.ReadInt16LittleEndian(script.AsSpan(o)),
            BinaryPrimitives.ReadInt16LittleEndian(script.AsSpan(o + 2)),
            script[o + 4], script[o + 5], script[o + 6]);
        return true;
    }

    private static int EntranceCode(byte[] script)
    {
        // 134 bytes covers the actor count at 128 and the two-byte table length at 132.
        if (script.Length < 134) throw new InvalidDataException("Field script is shorter than its header.");
        int actors = BinaryPrimitives.ReadInt32LittleEndian(script.AsSpan(128));
        // Actors take 64 bytes each after offset 132, so three actors put the code at 324. Long
        // arithmetic keeps a huge count from wrapping.
        long code = 132L + 64L * actors;
        if (actors < 0 || code >= script.Length)
            throw new InvalidDataException($"Field script lists {actors} actors past its end.");
        return (int)code;
    }
}
