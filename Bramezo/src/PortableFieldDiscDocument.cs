/*
 * Turns decoded disc data (field scenes, battle arenas, character gear rigs and the world map)
 * into a PortableFieldDocument, or model array, plus a name-keyed dictionary of RasterImage
 * textures. Each Build method maps its source objects, walk meshes and background layers into
 * portable records, sends all mesh geometry through BuildModels and every picture through
 * ToRaster. Scene objects refer to models by their index in the list handed to BuildModels, so
 * objects, models and any billboard list must be built in step. Image dictionaries compare names
 * ordinally, and a later write under the same name replaces the earlier image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using CalnoDex.Imaging;
using CalnoDex.World;

namespace Bramezo;

/// <summary>Converts decoded field, battle arena and world map data into portable documents.</summary>
public static class PortableFieldDiscDocument
{
    /// <summary>
    /// Light set name given to every surface whose source group is MatrixLit in BuildModels.
    /// </summary>
    public const string ObjectLightSet = "field-objects";
    /// <summary>
    /// Resource names of the two disabled placeholder background layers that Build always adds to a
    /// field document.
    /// </summary>
    public const string PanoramaLayer = "field.panorama";
    public const string GradientLayer = "field.gradient";
    /// <summary>
    /// Name of the 1x1 pixel-less image that Build registers for the placeholder panorama layer.
    /// </summary>
    public const string PanoramaTexture = "field-panorama";
    /// <summary>Converts a decoded field scene into renderer-neutral documents.</summary>
    public static (PortableFieldDocument Document, Dictionary<string, RasterImage> PreBuiltImages) Build(Bramezo.Disc.FieldSceneData data)
    {
        // Null billboards leaves Billboard null on every field surface.
        var models = BuildModels(data.Models, null);
        var objects = new List<PortableSceneObject>(data.Objects.Count);
        // The sixth argument is true when bit 32 of Flags is clear or the object is a sprite:
        // Flags 0x21 on a non-sprite gives false, Flags 0x01 gives true. Scale is always one and
        // the last argument is always null.
        foreach (var o in data.Objects)
            objects.Add(new PortableSceneObject(o.Id.ToString(), o.Model, Vec3(o.Position), Vec3(o.RotationRadians), Vector3.One, (o.Flags & 32) == 0 || o.Sprite, o.Flags, o.Sprite, o.Grounded, (float)o.SurfaceOffset, null));
        var entrances = new List<PortableFieldEntrance>(data.Entrances.Count);
        // Entrance X and Z are divided by 64 and Y is fixed at 0, so X = 320, Z = -128 becomes (5,
        // 0, -2).
        foreach (var e in data.Entrances)
            entrances.Add(new PortableFieldEntrance(new Vector3(e.X / 64f, 0, e.Z / 64f), e.Layer, e.Camera, (float)e.Facing));
        var walkmeshes = new List<PortableWalkLayer>(data.Walkmesh.Layers.Length);
        for (var layerIndex = 0; layerIndex < data.Walkmesh.Layers.Length; layerIndex++)
        {
            var layer = data.Walkmesh.Layers[layerIndex];
            // Vertices are packed three values per vertex, and only VertexCount of them are read,
            // so the flat array must hold at least 3 × VertexCount entries.
            var vertices = new Vector3[layer.VertexCount];
            // Each coordinate is divided by 64 and Y is negated: raw (64, -128, 0) becomes (1, 2,
            // 0).
            for (var i = 0; i < layer.VertexCount; i++)
                vertices[i] = new Vector3(
                    layer.Vertices[i * 3] / 64f,
                    -layer.Vertices[i * 3 + 1] / 64f,
                    layer.Vertices[i * 3 + 2] / 64f);
            var triangles = new PortableWalkTriangle[layer.Triangles.Length];
            for (var i = 0; i < layer.Triangles.Length; i++)
            {
                var t = layer.Triangles[i];
                // Triangle fields are copied one to one. Only MaterialFlags changes type, being
                // cast to int.
                triangles[i] = new PortableWalkTriangle(t.A, t.B, t.C, t.AB, t.BC, t.CA, t.Walkable, t.Material, (int)t.MaterialFlags, t.BlockedClasses, t.JumpBlockedClasses, t.Steep, t.Flags);
            }
            // Only layer 0 is marked with UnwalkableBlocks.
            walkmeshes.Add(new PortableWalkLayer { Vertices = vertices, Triangles = triangles, UnwalkableBlocks = layerIndex == 0 });
        }
        // Movement layers are 0 through n − 2, so the last walk layer is left out: three layers
        // give [0, 1]. Math.Max keeps the array empty instead of negative-sized when there are no
        // layers.
        var walkableLayers = new int[Math.Max(0, data.Walkmesh.Layers.Length - 1)];
        for (var i = 0; i < walkableLayers.Length; i++)
            walkableLayers[i] = i;
        var images = new Dictionary<string, RasterImage>(StringComparer.Ordinal);
        foreach (var (name, image) in Bramezo.Disc.FieldScenePictures.Collect(data)) images[name] = ToRaster(image);
        // Assigned after the collected pictures, so it replaces any collected picture with the
        // same name.
        images[PanoramaTexture] = new RasterImage(1, 1, RasterFormat.Rgba8, null);
        // Both layers start disabled. The panorama placeholder has priority -127 and the black
        // three-stop gradient has -128.
        var backgroundLayers = new List<PortableBackgroundLayerSpec>
        {
            new()
            {
                Resource = PanoramaLayer,
                Mode = "panorama",
                Texture = PanoramaTexture,
                Enabled = false,
                ReferenceSize = new Vector2(320, 224),
                PixelSize = Vector2.One,
                Distance = 64,
                Height = 0,
                Turns = 0,
                Priority = -127,
            },
            new()
            {
                Resource = GradientLayer,
                Mode = "gradient",
                Enabled = false,
                ReferenceSize = new Vector2(320, 224),
                Distance = 64,
                Height = 0,
                Colors = new[] { Vector3.Zero, Vector3.Zero, Vector3.Zero },
                Priority = -128,
            },
        };
        // Apart from the scene data, every value here is a fixed constant. Ambient light is 30/255
        // grey, and the one directional light has components given over 4096, about (0.123, 0.985,
        // -0.123).
        var document = new PortableFieldDocument
        {
            FieldId = data.Field,
            Models = models,
            Objects = objects,
            Entrances = entrances,
            Walkmeshes = walkmeshes,
            PresentationHz = 30,
            MovementClasses = new Dictionary<string, int> { ["player"] = 4, ["actor"] = 1 },
            MovementLayers = walkableLayers,
            ActorSpeed = 1.875f,
            Lighting = new PortableFieldLighting(
                new Vector3(30f / 255f, 30f / 255f, 30f / 255f),
                new[] { new PortableDirectionalLightSpec("0", new Vector3(504 / 4096f, 4033 / 4096f, -504 / 4096f), new Vector3(0.5f, 0.5f, 0.5f), "linear") },
                "linear"),
            Shadow = new PortableShadowSpec("actor-shadow", new Vector2(3 / 4f, 3 / 4f)),
            Compass = new PortableCompassSpec(new Vector2(266, 166), 128, 4224, 1024, 1280, new Vector2(16, 10), 256, 768, 1536, 0.015625f, 4, "compass-dial", "compass-letters", "compass-pointer", "compass-shadow"),
            BackgroundLayers = backgroundLayers,
            SourceArchiveSha256 = data.ArchiveSha256,
        };
        // The caller receives the document and the image dictionary, both built fresh on each
        // call.
        return (document, images);
    }

    /// <summary>Converts a decoded battle arena into renderer-neutral documents.</summary>
    public static (PortableFieldDocument Document, Dictionary<string, RasterImage> PreBuiltImages) BuildArena(Bramezo.Disc.BattleArenaData data)
    {
        // Model modes become billboard names: 1 gives "y", 2 gives "full", anything else "none".
        // BuildModels indexes this list by model index, so it needs an entry for every model.
        var modes = data.ModelModes.ConvertAll(static mode => mode switch { 1 => "y", 2 => "full", _ => "none" });
        var models = BuildModels(data.Models, modes);
        var objects = new List<PortableSceneObject>(data.Objects.Count);
        // Arena objects get zero rotation, unit scale and a true sixth argument, and carry their
        // own Mode as the last argument.
        foreach (var o in data.Objects)
            objects.Add(new PortableSceneObject(o.Id.ToString(), o.Model, Vec3(o.Position), Vector3.Zero, Vector3.One, true, 0, false, false, 0, o.Mode));
        var walkmeshes = new List<PortableWalkLayer>();
        // A walk layer is added only when terrain triangles exist, so an arena without terrain
        // gets an empty walkmesh list.
        if (data.TerrainTriangles.Length != 0)
        {
            // Terrain vertices are flat x, y, z triples with no scaling. Integer division drops
            // any trailing partial triple.
            var vertices = new Vector3[data.TerrainVertices.Length / 3];
            for (var i = 0; i < vertices.Length; i++)
                vertices[i] = new Vector3((float)data.TerrainVertices[i * 3], (float)data.TerrainVertices[i * 3 + 1], (float)data.TerrainVertices[i * 3 + 2]);
            var encoded = data.TerrainTriangles;
            // Seven ints per triangle: the first six fill the three corner and three edge slots,
            // and the seventh goes to the last argument. Every triangle is walkable with zero
            // material. A length of 15 gives two triangles, and the last value is ignored.
            var triangles = new PortableWalkTriangle[encoded.Length / 7];
            for (var i = 0; i < triangles.Length; i++)
            {
                // Triangle 2 reads encoded[14] through encoded[20].
                var j = i * 7;
                triangles[i] = new PortableWalkTriangle(encoded[j], encoded[j + 1], encoded[j + 2], encoded[j + 3], encoded[j + 4], encoded[j + 5], true, 0, 0, 0, 0, false, encoded[j + 6]);
            }
            walkmeshes.Add(new PortableWalkLayer { Vertices = vertices, Triangles = triangles });
        }
        var backgroundLayers = new List<PortableBackgroundLayerSpec>();
        // Layer names use the count of layers already added, so recognised layers are named
        // arena.layer0, arena.layer1 and so on in order. Unrecognised layer types are skipped and
        // use up no index.
        foreach (var layer in data.Layers)
        {
            switch (layer)
            {
                case Bramezo.Disc.ArenaGradient gradient:
                {
                    var colours = new Vector3[gradient.Colors.Length];
                    // Gradient colours keep their source order and count.
                    for (var i = 0; i < colours.Length; i++) colours[i] = Vec3(gradient.Colors[i]);
                    backgroundLayers.Add(new PortableBackgroundLayerSpec
                    {
                        Resource = ArenaLayerResource(backgroundLayers.Count),
                        Mode = "gradient",
                        Colors = colours,
                        ReferenceSize = new Vector2(320, 224),
                        Height = (float)gradient.Height,
                        Distance = (float)gradient.Distance,
                        BandWidth = gradient.BandWidth is { } width ? width : null,
                        LowerAnchorScale = gradient.LowerAnchorScale is { } anchor ? (float)anchor : null,
                        Priority = -128,
                    });
                    break;
                }
                case Bramezo.Disc.ArenaCloudPlane clouds:
                {
                    var curve = new Vector2[clouds.PitchTiltCurve.Length];
                    // Each curve entry must hold at least two values, read as x then y.
                    for (var i = 0; i < curve.Length; i++) curve[i] = new Vector2((float)clouds.PitchTiltCurve[i][0], (float)clouds.PitchTiltCurve[i][1]);
                    backgroundLayers.Add(new PortableBackgroundLayerSpec
                    {
                        Resource = ArenaLayerResource(backgroundLayers.Count),
                        Mode = "plane",
                        Texture = clouds.Texture,
                        Height = (float)clouds.PlaneHeight,
                        CameraHeightScale = 0.25f,
                        WorldPeriod = (float)clouds.WorldPeriod,
                        UvVelocity = new Vector2((float)clouds.UvVelocity[0], (float)clouds.UvVelocity[1]),
                        PitchTiltCurve = curve,
                        Priority = -127,
                    });
                    break;
                }
                case Bramezo.Disc.ArenaPanorama panorama:
                    // Priorities rise by layer kind: gradient -128, cloud plane -127, panorama
                    // -126.
                    backgroundLayers.Add(new PortableBackgroundLayerSpec
                    {
                        Resource = ArenaLayerResource(backgroundLayers.Count),
                        Mode = "panorama",
                        Texture = panorama.Texture,
                        PixelSize = new Vector2(panorama.Width, panorama.PixelHeight),
                        ReferenceSize = new Vector2(320, 224),
                        Height = (float)panorama.Height,
                        Distance = (float)panorama.Distance,
                        Turns = (float)panorama.Turns,
                        DistanceScaleOffset = panorama.DistanceScale is { } scale ? (float)scale.Offset : null,
                        DistanceScaleStep = panorama.DistanceScale is { } step ? (float)step.Step : null,
                        FillBackground = false,
                        Priority = -126,
                    });
                    break;
            }
        }
        var images = new Dictionary<string, RasterImage>(StringComparer.Ordinal);
        // Textures are added in Order. Layer pictures follow and replace any texture with the same
        // name.
        foreach (var name in data.Textures.Order) images[name] = ToRaster(data.Textures.Pictures[name]);
        foreach (var (name, image) in data.LayerPictures) images[name] = ToRaster(image);
        // Arena documents set no field id, entrances, lighting or presentation rate.
        // EnvironmentModelCount equals the number of arena models.
        var document = new PortableFieldDocument
        {
            Models = models,
            Objects = objects,
            Walkmeshes = walkmeshes,
            InitialCameraEye = Vec3(data.CameraEye),
            InitialCameraTarget = Vec3(data.CameraTarget),
            BackgroundLayers = backgroundLayers,
            EnvironmentModelCount = data.Models.Count,
        };
        return (document, images);
    }

    /// <summary>
    /// Index 2 gives "arena.layer2". BuildArena names its layers in order with these names.
    /// </summary>
    public static string ArenaLayerResource(int index) => $"arena.layer{index}";

    /// <summary>Converts a character gear rig into renderer-neutral models
    /// and texture resources.</summary>
    public static (PortableModel[] Models, Dictionary<string, RasterImage> PreBuiltImages) BuildGearModels(Bramezo.Disc.GearRigData rig, string prefix)
    {
        // Each texture key gets the prefix in front, and group texture names below get the same
        // prefix, so surfaces still find their renamed images. For example, prefix "a_" and
        // texture "t0" give "a_t0".
        var images = new Dictionary<string, RasterImage>(StringComparer.Ordinal);
        foreach (System.Collections.Generic.KeyValuePair<string, Bramezo.Disc.RgbaImage> texture in rig.Textures.Pictures)
            images[prefix + texture.Key] = ToRaster(texture.Value);
        // One slot per bone. A bone whose Model index falls outside the geometry blocks keeps a
        // null entry.
        var models = new PortableModel[rig.Bones.Length];
        for (var i = 0; i < rig.Bones.Length; i++)
        {
            var block = rig.Bones[i].Model;
            if (block < 0 || block >= rig.Geometry.Blocks.Count)
                continue;
            var source = rig.Geometry.Blocks[block];
            // Copied groups differ only in Texture. The vertex, UV, colour and other lists are
            // assigned by reference, not rebuilt. Null or empty texture names are left unprefixed.
            var groups = new List<Bramezo.Disc.MeshGroup>(source.Groups.Count);
            foreach (Bramezo.Disc.MeshGroup group in source.Groups)
                groups.Add(new Bramezo.Disc.MeshGroup
                {
                    Texture = string.IsNullOrEmpty(group.Texture) ? group.Texture : prefix + group.Texture,
                    Blend = group.Blend,
                    Opacity = group.Opacity,
                    Cull = group.Cull,
                    Unshaded = group.Unshaded,
                    Vertices = group.Vertices,
                    Uv = group.Uv,
                    Colors = group.Colors,
                    Normals = group.Normals,
                    Morphs = group.Morphs,
                    EnvironmentNormals = group.EnvironmentNormals,
                    EnvironmentOrigin = group.EnvironmentOrigin,
                    EnvironmentSize = group.EnvironmentSize,
                    LightNormals = group.LightNormals,
                    OrderCorners = group.OrderCorners,
                    MatrixLit = group.MatrixLit,
                    DepthCued = group.DepthCued,
                });
            // The single block is wrapped in a one-block model, and element 0 of BuildModels'
            // result becomes this bone's model.
            models[i] = BuildModels(new[] { new Bramezo.Disc.MeshModel
            {
                Blocks = new List<Bramezo.Disc.MeshBlock>(1) { new Bramezo.Disc.MeshBlock { Flags = source.Flags, Groups = groups } },
            } }, null)[0];
        }
        return (models, images);
    }

    public static List<PortableModel> BuildModels(IReadOnlyList<Bramezo.Disc.MeshModel> source, IReadOnlyList<string>? billboards)
    {
        // Each source model gives one PortableModel, each block one PortableModelBlock and each
        // mesh group one PortableSurface, keeping source order.
        var models = new List<PortableModel>(source.Count);
        for (var modelIndex = 0; modelIndex < source.Count; modelIndex++)
        {
            var blocks = new List<PortableModelBlock>(source[modelIndex].Blocks.Count);
            foreach (var block in source[modelIndex].Blocks)
            {
                var surfaces = new List<PortableSurface>(block.Groups.Count);
                foreach (var group in block.Groups)
                {
                    // Vertices and normals are flat x, y, z lists, UVs flat pairs and colours flat
                    // RGBA quadruples. Each is cut into vectors by its To…Array helper.
                    var positions = ToVec3Array(group.Vertices);
                    var uv = ToVec2Array(group.Uv);
                    var col = ToVec4Array(group.Colors);
                    // Counts compare raw double totals, so normals are kept only when there is one
                    // normal per vertex. Otherwise the surface gets an empty array.
                    var normals = (group.Normals.Count > 0 && group.Normals.Count == group.Vertices.Count)
                        ? ToVec3Array(group.Normals) : Array.Empty<Vector3>();
                    // Light normals are null for unshaded or environment-mapped groups, or when
                    // the counts differ. With no vertices and no light normals, a shaded group
                    // gets an empty array, not null.
                    var lightNormals = (!group.Unshaded && group.EnvironmentNormals == null && group.LightNormals.Count == group.Vertices.Count)
                        ? ToVec3Array(group.LightNormals) : null;
                    // The required count is four times the raw vertex value count, or 12 per
                    // vertex: six vertices (18 doubles) need 72 order corners.
                    float[]? orderCorners = group.OrderCorners.Count != 0 && group.OrderCorners.Count == group.Vertices.Count * 4 ? ToFloatArray(group.OrderCorners) : null;
                    List<Vector3[]>? morphs = null;
                    // Morphs stay null when the group has none. Otherwise each morph becomes its
                    // own vector array.
                    if (group.Morphs.Count != 0)
                    {
                        morphs = new List<Vector3[]>(group.Morphs.Count);
                        foreach (var morph in group.Morphs) morphs.Add(ToVec3Array(morph));
                    }
                    // Environment maps are built only when EnvironmentNormals is non-null, always
                    // with the fixed size 128 by 128.
                    PortableEnvironmentMap? env = group.EnvironmentNormals != null
                        ? new PortableEnvironmentMap(ToVec3Array(group.EnvironmentNormals), ToFloatArray(group.EnvironmentOrigin), ToFloatArray(group.EnvironmentSize), 128, 128)
                        : null;
                    surfaces.Add(new PortableSurface
                    {
                        TextureName = group.Texture,
                        Blend = group.Blend,
                        Opacity = (float)group.Opacity,
                        Cull = group.Cull ?? "none",
                        Unshaded = group.Unshaded,
                        LightSet = group.MatrixLit ? ObjectLightSet : null,
                        DepthCue = group.DepthCued,
                        OrderCorners = orderCorners,
                        Billboard = billboards != null ? billboards[modelIndex] : null,
                        Positions = positions,
                        Normals = normals,
                        LightNormals = lightNormals,
                        Uvs = uv,
                        FloatColours = col,
                        Morphs = morphs,
                        Environment = env,
                    });
                }
                blocks.Add(new PortableModelBlock { Flags = block.Flags, Surfaces = surfaces });
            }
            models.Add(new PortableModel { Blocks = blocks });
        }
        return models;
    }

    /// <summary>
    /// Builds a world map document with terrain blocks, landmarks, instanced trees and a player
    /// placeholder. It has a single sky gradient and no walkmesh or entrances.
    /// </summary>
    public static (PortableFieldDocument Document, Dictionary<string, RasterImage> PreBuiltImages) BuildWorldMap(WorldMapScene scene)
    {
        // The extra slot in each capacity is for the tree model. The 512 added to the object
        // capacity is only an initial size.
        var source = new List<Bramezo.Disc.MeshModel>(scene.Terrain.Blocks.Count + scene.Landmarks.Count + 1);
        var billboards = new List<string>(scene.Terrain.Blocks.Count + scene.Landmarks.Count + 1);
        var objects = new List<PortableSceneObject>(scene.Terrain.Blocks.Count + scene.Landmarks.Count + 512);
        // Each terrain block becomes its own one-block model, so model i belongs to terrain object
        // i.
        for (var i = 0; i < scene.Terrain.Blocks.Count; i++)
        {
            source.Add(new Bramezo.Disc.MeshModel { Blocks = new List<Bramezo.Disc.MeshBlock> { scene.Terrain.Blocks[i] } });
            billboards.Add("none");
            objects.Add(new PortableSceneObject(WorldMapScene.TerrainObject(i).ToString(CultureInfo.InvariantCulture), source.Count - 1, Vector3.Zero, Vector3.Zero, Vector3.One, true, 0, false, false, 0, null));
        }
        // Landmark object ids are 100 plus their Placement, written in invariant culture.
        foreach (var landmark in scene.Landmarks)
        {
            source.Add(new Bramezo.Disc.MeshModel { Blocks = new List<Bramezo.Disc.MeshBlock> { landmark.Block } });
            billboards.Add("none");
            var p = landmark.Source;
            // 4096 angle units make a full turn: 1024 units gives π/2 radians.
            const double Angle = 2 * Math.PI / 4096.0;
            objects.Add(new PortableSceneObject(
                (100 + landmark.Placement).ToString(CultureInfo.InvariantCulture), source.Count - 1,
                new Vector3(p.X / 64f, -p.Y / 64f, p.Z / 64f),
                new Vector3((float)(-p.RotationX * Angle), (float)(p.RotationY * Angle), (float)(-p.RotationZ * Angle)),
                Vector3.One, true, 0, false, false, 0, null));
        }
        var images = new Dictionary<string, RasterImage>(scene.Pictures.Pictures.Count + 1, StringComparer.Ordinal);
        foreach (var (name, image) in scene.Pictures.Pictures) images[name] = ToRaster(image);
        // One model block -- a textured double-sided quad -- is instanced at
        // each chunk's tree positions as a billboard.
        try
        {
            // If anything in this block throws, the exception is discarded and whatever was
            // already added stays in the results.
            var tree = scene.Vram.DecodePage(30, 31759, 0, 64, 32, 48, false);
            images["wm-tree"] = ToRaster(tree);
            // The quad is 0.75 units wide and 1.125 tall, with its base at y = 0. It is two
            // triangles of six vertices in the XY plane, and UV (0, 0) is the top-left corner.
            const double Half = 0.375, Height = 1.125;
            var group = new Bramezo.Disc.MeshGroup { Texture = "wm-tree", Cull = "none", Unshaded = true };
            var quad = new double[] { -Half, Height, 0, Half, Height, 0, -Half, 0, 0, Half, Height, 0, Half, 0, 0, -Half, 0, 0 };
            var quadUv = new double[] { 0, 0, 1, 0, 0, 1, 1, 0, 1, 1, 0, 1 };
            group.Vertices.AddRange(quad); group.Uv.AddRange(quadUv);
            // Every one of the six vertices gets opaque white.
            for (var i = 0; i < 6; i++) group.Colors.AddRange(new double[] { 1, 1, 1, 1 });
            // Taken before the Add, so it equals the new tree model's index.
            var treeModel = source.Count;
            source.Add(new Bramezo.Disc.MeshModel { Blocks = new List<Bramezo.Disc.MeshBlock> { new Bramezo.Disc.MeshBlock { Groups = new List<Bramezo.Disc.MeshGroup> { group } } } });
            // Only the tree model is a full billboard. Keeping billboards in step with source
            // matters because BuildModels reads billboards[modelIndex].
            billboards.Add("full");
            var trees = new WorldMapTrees(scene.Map);
            // Chunks 0 through 255 are scanned.
            for (var chunk = 0; chunk < 256; chunk++)
                foreach (var (x, y, z) in trees.Chunk(chunk))
                    objects.Add(new PortableSceneObject($"tree_{objects.Count - scene.Terrain.Blocks.Count - scene.Landmarks.Count}", treeModel, new Vector3((ushort)x / 64f, -y / 64f, -(ushort)z / 64f), Vector3.Zero, Vector3.One, true, 0, false, false, 0, null));
        }
        catch
        {
        }
        // The player object is added last, after all trees, with model index -1.
        objects.Add(new PortableSceneObject("player", -1, Vector3.Zero, Vector3.Zero, Vector3.One, true, 0, false, false, 0, null));
        var models = BuildModels(source, billboards);
        // The only layer is an enabled gradient whose colours are decoded by Bgr24.
        var backgroundLayers = new List<PortableBackgroundLayerSpec> { new()
        {
            Resource = "worldmap.sky",
            Mode = "gradient",
            Enabled = true,
            ReferenceSize = new Vector2(320, 224),
            Distance = 64,
            Height = 0,
            Colors = new[] { Bgr24(0xC03745), Bgr24(0xFF7A70), Bgr24(0xFFF5E0) },
            Priority = -128,
        } };
        return (new PortableFieldDocument
        {
            Models = models,
            Objects = objects,
            PresentationHz = 30,
            BackgroundLayers = backgroundLayers,
        }, images);
    }

    /// <summary>
    /// The low byte becomes the first component: 0x0000FF gives (1, 0, 0) and 0xFF0000 gives (0, 0,
    /// 1).
    /// </summary>
    private static Vector3 Bgr24(uint c) =>
        new((c & 0xFF) / 255f, ((c >> 8) & 0xFF) / 255f, ((c >> 16) & 0xFF) / 255f);

    /// <summary>Converts a rendered image to the backend-neutral RGBA raster.</summary>
    public static RasterImage ToRaster(Bramezo.Disc.RgbaImage img) =>
        img.Width <= 0 || img.Height <= 0
            ? new RasterImage(1, 1, RasterFormat.Rgba8, null)
            : new RasterImage(img.Width, img.Height, RasterFormat.Rgba8, img.Pixels);

    /// <summary>
    /// Reads only the first three elements, so the array needs at least three.
    /// </summary>
    private static Vector3 Vec3(double[] v) => new((float)v[0], (float)v[1], (float)v[2]);
    /// <summary>
    /// Converts each element to float, keeping the same count.
    /// </summary>
    private static float[] ToFloatArray(IReadOnlyList<double> v)
    {
        float[] a = new float[v.Count];
        for (var i = 0; i < a.Length; i++) a[i] = (float)v[i];
        return a;
    }
    private static Vector2[] ToVec2Array(IReadOnlyList<double> v)
    {
        // Integer division drops a trailing odd value: five doubles give two vectors.
        var a = new Vector2[v.Count / 2];
        for (var i = 0; i < a.Length; i++) a[i] = new Vector2((float)v[i * 2], (float)v[i * 2 + 1]);
        return a;
    }
    private static Vector3[] ToVec3Array(IReadOnlyList<double> v)
    {
        // Seven doubles give two vectors, and the seventh is ignored.
        var a = new Vector3[v.Count / 3];
        for (var i = 0; i < a.Length; i++) a[i] = new Vector3((float)v[i * 3], (float)v[i * 3 + 1], (float)v[i * 3 + 2]);
        return a;
    }
    private static Vector4[] ToVec4Array(IReadOnlyList<double> v)
    {
        // Only whole quadruples are read, so ten values give two vectors.
        var a = new Vector4[v.Count / 4];
        for (var i = 0; i < a.Length; i++) a[i] = new Vector4((float)v[i * 4], (float)v[i * 4 + 1], (float)v[i * 4 + 2], (float)v[i * 4 + 3]);
        return a;
    }
}
