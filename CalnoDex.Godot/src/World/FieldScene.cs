/*
 * Builds a whole field scene from a parsed field document and a table of loaded textures in one
 * call to LoadField. It checks and reads the document's sections in a fixed order: shadow and
 * particle shapes, then walkmesh layers, model geometry with one actor node per object, navigation
 * and collision from the first walkmesh, screen drawings, camera and background layers, texture
 * patches, and animated texture strips. Most checks return an Error at once. Nodes, materials and
 * fields set before a failing check stay in place, because nothing is rolled back. Later steps
 * depend on earlier ones: Actors and _modelViews must exist before presentation poses are
 * prepared, and Materials must exist before texture-strip surfaces are bound.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    public Error LoadField(Godot.Collections.Dictionary document, Godot.Collections.Dictionary textures)
    {
        // Poses are restored on the SceneManager node, if one exists, before anything is loaded.
        // This happens even when the Busy check below then rejects the load.
        _presentation = GetNodeOrNull<SceneManager>("/root/SceneManager");
        _presentation?.RestorePresentationPoses();
        // A load is refused while dialogue waits or completed dialogues are still queued.
        if (_dialogueWaitAddresses.Count != 0 || _completedDialogues.Count != 0) return Error.Busy;
        // Only schema 1 is accepted, and models, objects and walkmeshes must all be arrays. Later
        // code indexes these three keys directly without further type checks.
        if (document.GetValueOrDefault("schema", 0).AsInt32() != 1 ||
            document.GetValueOrDefault("models").VariantType != Variant.Type.Array ||
            document.GetValueOrDefault("objects").VariantType != Variant.Type.Array ||
            document.GetValueOrDefault("walkmeshes").VariantType != Variant.Type.Array) return Error.InvalidData;
        if (Display.DisplaySpace.Active) PrepareEnvironment();
        // If presentation_hz is missing it defaults to 60; NaN, infinity, zero and negative rates
        // are rejected.
        PresentationHz = document.GetValueOrDefault("presentation_hz", 60).AsDouble();
        if (!double.IsFinite(PresentationHz) || PresentationHz <= 0) return Error.InvalidData;

        if (document.TryGetValue("shadow", out var shadowValue))
        {
            using var shadow = shadowValue.AsGodotDictionary();
            // A shadow needs a two-element size and a texture key that resolves to a Texture2D in
            // textures.
            if (shadow["size"].AsGodotArray() is not { Count: 2 } size ||
                !textures.TryGetValue(shadow["texture"], out var texture) ||
                texture.AsGodotObject() is not Texture2D shadowTexture)
                return Error.InvalidData;
            var shadowSize = new Vector2(size[0].AsSingle(), size[1].AsSingle());
            // Both shadow dimensions must be finite and strictly positive. For example, a size of
            // [32, 0] fails.
            if (!shadowSize.IsFinite() || shadowSize.X <= 0 || shadowSize.Y <= 0)
                return Error.InvalidData;
            ShadowTexture = shadowTexture;
            ShadowSize = shadowSize;
        }
        if (document.TryGetValue("particle_shapes", out var particleShapesValue))
        {
            using var particleShapes = particleShapesValue.AsGodotDictionary();
            foreach (var item in particleShapes)
            {
                using var shape = item.Value.AsGodotDictionary();
                // Each particle shape needs a two-element size, a two-element offset and a
                // resolvable Texture2D. The offset only has to be finite and may be negative.
                if (shape["size"].AsGodotArray() is not { Count: 2 } size ||
                    shape["offset"].AsGodotArray() is not { Count: 2 } offset ||
                    !textures.TryGetValue(shape["texture"], out var textureValue) ||
                    textureValue.AsGodotObject() is not Texture2D texture)
                    return Error.InvalidData;
                var textureSize = new Vector2(size[0].AsSingle(), size[1].AsSingle());
                var textureOffset = new Vector2(offset[0].AsSingle(), offset[1].AsSingle());
                if (!textureSize.IsFinite() || textureSize.X <= 0 || textureSize.Y <= 0 ||
                    !textureOffset.IsFinite()) return Error.InvalidData;
                // Shapes are keyed by their dictionary key. Only the exact filter string "linear"
                // turns linear filtering on; a missing or different value gives false.
                ParticleShapes.Add(item.Key.AsString(), new ParticleShape(
                    texture, textureSize, textureOffset,
                    shape.GetValueOrDefault("filter", "").AsString() == "linear"));
            }
        }

        // If actor_speed is missing it defaults to 150/64, which is 2.34375.
        DefaultActorSpeed = document.GetValueOrDefault("actor_speed", 150.0 / 64.0).AsSingle();
        // Missing movement classes default to 0 for both player and actor.
        var classes = document.GetValueOrDefault("movement_classes", new Godot.Collections.Dictionary()).AsGodotDictionary();
        MovementClasses = new MovementClassSet(
            classes.GetValueOrDefault("player", 0).AsInt32(),
            classes.GetValueOrDefault("actor", 0).AsInt32());
        var walkmeshes = document["walkmeshes"].AsGodotArray();
        // One WalkSurface is built per walkmeshes entry, and its array index is the layer number
        // that movement_layers and grounding use.
        WalkmeshLayers = new WalkSurface[walkmeshes.Count];
        for (var layer = 0; layer < walkmeshes.Count; ++layer)
            using (var walkmesh = walkmeshes[layer].AsGodotDictionary())
                WalkmeshLayers[layer] = WalkSurface.Load(walkmesh);
        if (document.TryGetValue("movement_layers", out var movementValue))
        {
            if (movementValue.VariantType != Variant.Type.Array) return Error.InvalidData;
            var layers = new List<int>();
            foreach (Variant value in movementValue.AsGodotArray())
            {
                // Each movement layer must be an integral, non-negative number below the layer
                // count. For example, with two walkmeshes, 1 and 1.0 pass, but 1.5, 2 and -1
                // return InvalidData.
                if (value.VariantType is not (Variant.Type.Int or Variant.Type.Float) ||
                    !double.IsFinite(value.AsDouble()) || value.AsDouble() < 0 ||
                    value.AsDouble() >= WalkmeshLayers.Length ||
                    Math.Truncate(value.AsDouble()) != value.AsDouble()) return Error.InvalidData;
                layers.Add(value.AsInt32());
            }
            MovementLayers = layers.ToArray();
        }

        // All actor nodes are parented under Geometry, and WarmUpDrawingsUnder walks this node at
        // the end of loading.
        Geometry = new Node3D { Name = "Geometry" };
        AddChild(Geometry);
        // Models, flipbooks and the dome load in this order. The first error stops the load, and
        // ModelMeshes is read only after LoadModels has succeeded.
        Error modelError = LoadModels(document["models"].AsGodotArray(), textures);
        if (modelError != Error.Ok) return modelError;
        Error flipbookError = LoadFlipbooks(document, textures);
        if (flipbookError != Error.Ok) return flipbookError;
        Error domeError = LoadDome(document);
        if (domeError != Error.Ok) return domeError;
        SyncFixedYBillboardMirror();

        var meshes = ModelMeshes;
        foreach (Variant value in document["objects"].AsGodotArray())
        {
            // Each object becomes a Node3D named Actor plus its id, stored in Actors under the id
            // as a string. The position array is read as three floats with no length check.
            var obj = value.AsGodotDictionary(); var position = obj["position"].AsGodotArray();
            int id = obj["id"].AsInt32();
            string key = id.ToString();
            var actor = new Node3D { Name = $"Actor{key}", Position = new Vector3(position[0].AsSingle(), position[1].AsSingle(), position[2].AsSingle()) };
            if (obj.ContainsKey("rotation_radians"))
            {
                var rotation = obj["rotation_radians"].AsGodotArray();
                actor.Rotation = new Vector3(rotation[0].AsSingle(), rotation[1].AsSingle(), rotation[2].AsSingle());
            }
            Geometry.AddChild(actor);
            Actors[key] = actor;
            // Sprite objects and objects with model -1 keep a bare actor node with no mesh. They
            // also add nothing to Bounds.
            if (obj.GetValueOrDefault("sprite", false).AsBool()) continue;
            int modelId = obj["model"].AsInt32();
            if (modelId == -1) continue;
            // Any other model index must fall inside ModelMeshes.
            if (modelId < 0 || modelId >= meshes.Count) return Error.InvalidData;
            // surface_offset raises the mesh along local Y inside its actor, and the default is 0.
            var meshInstance = new ModelInstance { Mesh = meshes[modelId], Position = new Vector3(0, obj.GetValueOrDefault("surface_offset", 0.0).AsSingle(), 0) };
            actor.AddChild(meshInstance);
            // The mesh's starting Basis is recorded with its actor key, and _modelViews is later
            // used to prepare presentation poses for every model node.
            _modelViews.Add((key, meshInstance, meshInstance.Basis, true));
            // Bounds are taken in Geometry space, from the actor transform, the mesh offset and
            // the mesh's own AABB. They are computed before any duplication below.
            var localBounds = actor.Transform * meshInstance.Transform * meshInstance.Mesh.GetAabb();
            if (obj.TryGetValue("texture_uv_period", out var uvPeriodValue))
            {
                using var uvPeriod = uvPeriodValue.AsGodotArray();
                if (uvPeriod.Count != 2) return Error.InvalidData;
                // Duplicating the mesh gives this actor its own Mesh resource instead of the entry
                // shared through meshes[modelId]. This happens before the style and
                // texture-coordinate steps run for the actor.
                meshInstance.Mesh = (Mesh)meshInstance.Mesh.Duplicate();
                Error styleError = PrepareModelStyle(key, out _);
                if (styleError != Error.Ok) return styleError;
                // texture_uv_period must have exactly two entries, which become the X and Y period
                // passed to PrepareTextureCoordinates.
                styleError = meshInstance.PrepareTextureCoordinates(new Vector2(uvPeriod[0].AsSingle(), uvPeriod[1].AsSingle()));
                if (styleError != Error.Ok) return styleError;
            }
            // The first mesh object sets Bounds, and each later one grows it by merging.
            Bounds = HasBounds ? Bounds.Merge(localBounds) : localBounds;
            HasBounds = true;
        }
        // A model asset can store different local-lighting flags for distinct actors.
        // Prepare each actor's style and owned materials after all object transforms exist.
        foreach (string key in Actors.Keys) PrepareActorPresentation(key);

        // The DisplaySettings node, when present, decides curved-model rounding and the texture
        // filter. Both filter options use anisotropic mipmaps; only nearest or linear sampling
        // differs.
        if (GetNodeOrNull<Display.DisplaySettings>("/root/DisplaySettings") is { } display)
        {
            _roundCurvedModels = display.RoundGeometry;
            TextureFilter = display.SmoothField
                ? BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic
                : BaseMaterial3D.TextureFilterEnum.NearestWithMipmapsAnisotropic;
        }
        if (_roundCurvedModels) BeginCurvedModelRounding();

        // Navigation and collision come only from walkmesh layer 0, and only from its walkable
        // triangles.
        if (WalkmeshLayers.Length != 0)
        {
            var layer = WalkmeshLayers[0];
            var worldVerts = layer.Vertices;
            using var navigationMesh = new NavigationMesh();
            navigationMesh.SetVertices(worldVerts);
            var navigationTriangles = new List<Vector3>();
            var triangles = layer.Triangles.AsSpan();
            for (int index = 0; index < triangles.Length; index++)
            {
                ref readonly var triangle = ref triangles[index];
                if (!triangle.Walkable) continue;
                // The collision shape gets the triangles' vertex positions written out in order.
                // The navigation polygon reuses the same vertex indices into worldVerts.
                foreach (int vertex in triangle.Vertices) navigationTriangles.Add(worldVerts[vertex]);
                navigationMesh.AddPolygon(triangle.Vertices);
            }
            Navigation = new NavigationRegion3D { NavigationMesh = navigationMesh };
            AddChild(Navigation);
            // The collision body and the navigation region share the same walkable triangles from
            // layer 0.
            using var collision = new ConcavePolygonShape3D { Data = navigationTriangles.ToArray() };
            var body = new StaticBody3D();
            var shape = new CollisionShape3D { Shape = collision };
            body.AddChild(shape);
            AddChild(body);
        }

        // Start grounded actors on the surface of the first walkmesh layer.
        foreach (Variant value in document["objects"].AsGodotArray())
        {
            var obj = value.AsGodotDictionary();
            // Grounding only uses layer 0. An actor whose surface query fails keeps its authored
            // position.
            if (obj.GetValueOrDefault("grounded", false).AsBool() && WalkmeshLayers.Length != 0)
            {
                var actor = Actors[obj["id"].AsInt32().ToString()];
                var hit = SurfacePosition(actor.Position, -1, WalkmeshLayers[0]);
                if (hit.Ok) actor.Position = hit.Position;
            }
        }

        // A field with no screen_drawings gets an empty array, so this loop is skipped.
        var screenDrawings = document.GetValueOrDefault("screen_drawings", new Godot.Collections.Array()).AsGodotArray();
        foreach (Variant screenDrawingsValue in screenDrawings)
        {
            using var screenDrawing = screenDrawingsValue.AsGodotDictionary();
            using var drawings = screenDrawing["drawings"].AsGodotArray();
            string drawingId = screenDrawing["id"].AsString();
            var quads = new List<ScreenQuad>(drawings.Count);
            foreach (Variant value in drawings)
            {
                using var drawing = value.AsGodotDictionary();
                using var offset = drawing["offset"].AsGodotArray();
                using var size = drawing["size"].AsGodotArray();
                // Each drawing needs a two-element offset, a two-element size and a resolvable
                // Texture2D.
                if (offset.Count != 2 || size.Count != 2 ||
                    !textures.TryGetValue(drawing["texture"], out var textureValue) ||
                    textureValue.AsGodotObject() is not Texture2D texture) return Error.InvalidData;
                // Blend mode defaults to mix. A name other than mix, add or subtract is passed on
                // as the enum value -1.
                CanvasItemMaterial.BlendModeEnum drawingBlend = drawing.GetValueOrDefault("blend", "mix").AsString() switch
                {
                    "mix" => CanvasItemMaterial.BlendModeEnum.Mix,
                    "add" => CanvasItemMaterial.BlendModeEnum.Add,
                    "subtract" => CanvasItemMaterial.BlendModeEnum.Sub,
                    _ => (CanvasItemMaterial.BlendModeEnum)(-1)
                };
                quads.Add(new ScreenQuad(texture,
                    new Vector2(offset[0].AsSingle(), offset[1].AsSingle()),
                    new Vector2(size[0].AsSingle(), size[1].AsSingle()),
                    Colors.White, drawing.GetValueOrDefault("flip_x", false).AsBool(),
                    drawing.GetValueOrDefault("flip_y", false).AsBool(), drawingBlend));
            }
            // Each drawing set goes through ShowScreenQuads once with a zero offset, so any error
            // it reports fails the load. The set is then hidden, so it does not start on screen.
            Error showError = ShowScreenQuads(drawingId, quads, Vector2.Zero);
            if (showError != Error.Ok) return showError;
            HideScreenQuads(drawingId);
        }
        // The camera is created here because every background layer is parented to it below.
        Camera = new Camera3D { Current = true }; AddChild(Camera);
        var backgroundLayers = document.GetValueOrDefault("background_layers", new Godot.Collections.Array()).AsGodotArray();
        foreach (Variant layerValue in backgroundLayers)
        {
            var layer = layerValue.AsGodotDictionary();
            string mode = layer.GetValueOrDefault("mode", "panorama").AsString();
            // Only three modes exist, and panorama is the default.
            if (mode is not ("panorama" or "gradient" or "plane"))
                return Error.InvalidData;
            // The height key plus a second key are checked: camera_height_scale for plane,
            // distance otherwise. A missing key defaults to 0 and passes; a present non-numeric or
            // non-finite value fails.
            foreach (string key in new[] { "height", mode == "plane" ? "camera_height_scale" : "distance" })
            {
                var height = layer.GetValueOrDefault(key, 0);
                if (height.VariantType is not (Variant.Type.Int or Variant.Type.Float) ||
                    !float.IsFinite(height.AsSingle())) return Error.InvalidData;
            }
            // Panorama and gradient layers need a reference_size of two finite, positive numbers,
            // which become the shader's screen-pixel grid.
            if (mode != "plane")
            {
                var reference = layer.GetValueOrDefault("reference_size");
                if (reference.VariantType != Variant.Type.Array ||
                    reference.AsGodotArray().Count != 2)
                    return Error.InvalidData;
                foreach (var component in reference.AsGodotArray())
                    if (component.VariantType is not (Variant.Type.Int or Variant.Type.Float) ||
                        !float.IsFinite(component.AsSingle()) || component.AsSingle() <= 0)
                        return Error.InvalidData;
            }
            // Plane and gradient layers must state height explicitly; only panorama may leave it
            // out.
            if (mode != "panorama" && !layer.ContainsKey("height")) return Error.InvalidData;
            Texture2D? texture = null;
            // Plane and panorama layers need a texture. A missing or non-texture entry is reported
            // as FileMissingDependencies rather than InvalidData.
            if (mode != "gradient") {
                if ((texture = textures.GetValueOrDefault(layer.GetValueOrDefault("texture", ""))
                    .AsGodotObject() as Texture2D) == null) return Error.FileMissingDependencies;
            }
            string effect;
            // The plane shader draws a full-screen quad at the far clip depth and casts a ray per
            // pixel onto a horizontal plane. The plane is tilted toward the camera's forward
            // direction by tilt. Its height follows the eye by camera_height_scale: 0 keeps it
            // fixed, and 1 keeps it a constant offset from the eye. The hit point's XZ divided by
            // world_period, plus phase, gives a repeating UV. Rays parallel to the plane or
            // hitting it behind the eye stay transparent.
            if (mode == "plane")
                effect = "shader_type spatial; " +
"render_mode unshaded,depth_draw_never,cull_disabled,fog_disabled; " +
"void vertex(){POSITION=vec4(VERTEX.xy,CLIP_SPACE_FAR,1.0);}" +
"uniform sampler2D picture:source_color,filter_nearest,repeat_enable;" +
"uniform float height;" +
"uniform float camera_height_scale;" +
"uniform float world_period;" +
"uniform vec2 phase;" +
"uniform float tilt=0.0;" +
"void fragment(){" +
"vec4 ray=INV_PROJECTION_MATRIX*vec4(SCREEN_UV.x*2.0-1.0,SCREEN_UV.y*2.0-1.0,1.0,1.0);" +
"vec3 direction=(INV_VIEW_MATRIX*vec4(ray.xyz/ray.w,0.0)).xyz;" +
"vec3 eye=INV_VIEW_MATRIX[3].xyz;" +
"vec2 forward=normalize(-INV_VIEW_MATRIX[2].xz);" +
"vec3 normal=vec3(forward.x*sin(tilt),cos(tilt),forward.y*sin(tilt));" +
"float denominator=dot(direction,normal);" +
"float distance=(height+eye.y*camera_height_scale-eye.y)*normal.y/denominator;" +
"vec4 color=vec4(0.0);" +
"if(abs(denominator)>0.000001&&distance>0.0){" +
"vec2 uv=(eye.xz+direction.xz*distance)/world_period+phase;" +
"color=texture(picture,uv);" +
"}" +
"ALBEDO=solderen_in(color.rgb);ALPHA=color.a;}";
            else if (mode == "gradient")
                effect = "shader_type spatial; " +
"render_mode unshaded,depth_draw_never,cull_disabled,fog_disabled; " +
"void vertex(){POSITION=vec4(VERTEX.xy,CLIP_SPACE_FAR,1.0);}" +
"uniform vec4 top_color:source_color;" +
"uniform vec4 middle_color:source_color;" +
"uniform vec4 bottom_color:source_color;" +
"uniform vec2 reference_size;" +
"uniform float horizon;" +
"uniform float band_width;" +
"uniform float upper_band_width=64.0;" +
"void fragment(){" +
"float y=SCREEN_UV.y*reference_size.y;" +
"ALBEDO=y<horizon?" +
"mix(solderen_in(top_color.rgb),solderen_in(middle_color.rgb),clamp((y-horizon+upper_band_width)/max(upper_band_width,0.0001),0.0,1.0)):" +
"mix(solderen_in(middle_color.rgb),solderen_in(bottom_color.rgb),clamp((y-horizon)/band_width,0.0,1.0));" +
"}";
            else
                effect = "shader_type spatial; " +
"render_mode unshaded,depth_draw_never,cull_disabled,fog_disabled; " +
"void vertex(){POSITION=vec4(VERTEX.xy,CLIP_SPACE_FAR,1.0);}" +
"uniform sampler2D panorama:source_color,filter_linear,repeat_enable;" +
"uniform bool fill_background=false;" +
"uniform vec2 reference_size;" +
"uniform vec2 pixel_size;" +
"uniform float horizontal_offset;" +
"uniform float horizon;" +
"void fragment(){" +
"vec2 pixel=SCREEN_UV*reference_size;" +
"float y=(pixel.y-horizon+pixel_size.y)/pixel_size.y;" +
"vec4 color=vec4(0.0);" +
"if(fill_background||(y>=0.0&&y<=1.0))" +
"color=texture(panorama,vec2((pixel.x+horizontal_offset)/pixel_size.x," +
"clamp(y,0.5/pixel_size.y,1.0-0.5/pixel_size.y)));" +
"ALBEDO=solderen_in(color.rgb);ALPHA=fill_background?1.0:color.a;}";
            // Only plane layers are drawn additively over what is behind them.
            if (mode == "plane")
                effect = effect.Replace("render_mode unshaded,", "render_mode blend_add,unshaded,");
            // Every mode gets the two tint uniforms. Declaring them just before fragment keeps
            // them ahead of the code that uses them.
            effect = effect.Replace("void fragment(){",
                "uniform float geometry_tint_gain=1.0;uniform bool geometry_tint_grey=false;void fragment(){");
            // In all three templates the last brace closes fragment(), so the tint code is
            // inserted at the end of the fragment body, after ALBEDO is set.
            int fragmentEnd = effect.LastIndexOf('}');
            // Tinting works in encoded colour when output is linear and not in display space, then
            // converts back. In grey mode, 8-bit channels are pulled toward their average by
            // gain×32/32. For example, with (200,100,60), average 120 and gain 0.5 (keep 16), the
            // result is (160,110,90). Otherwise the colour is multiplied by the gain.
            effect = effect.Insert(fragmentEnd,
                "bool solderen_linear=!OUTPUT_IS_SRGB&&!solderen_display_space;" +
                "vec3 solderen_drawn=solderen_linear?solderen_encode(ALBEDO):ALBEDO;" +
                "if(geometry_tint_grey){" +
                "ivec3 level=ivec3(round(clamp(solderen_drawn,0.0,1.0)*255.0));" +
                "int grey=(level.r+level.g+level.b)/3;" +
                "int keep=int(round(geometry_tint_gain*32.0));" +
                "ivec3 offset=level-ivec3(grey);" +
                "ivec3 tinted=ivec3(grey)+ivec3(sign(vec3(offset)))*((abs(offset)*keep)/32);" +
                "solderen_drawn=vec3(tinted)/255.0;" +
                "}else solderen_drawn*=geometry_tint_gain;" +
                "ALBEDO=solderen_linear?solderen_decode(solderen_drawn):solderen_drawn;");
            // The final text, after Display.DisplaySpace.WithFunctions, is the cache key. Layers
            // whose mode and options give identical code share one Shader from BackgroundShaders.
            effect = Display.DisplaySpace.WithFunctions(effect);
            if (!BackgroundShaders.TryGetValue(effect, out var shader))
                BackgroundShaders.Add(effect, shader = new Shader { Code = effect });
            // Render priority defaults to -128 when the layer does not give one.
            var material = new ShaderMaterial { Shader = shader,
                RenderPriority = layer.GetValueOrDefault("priority", -128).AsInt32() };
            if (mode == "plane")
            {
                // A plane layer needs a finite, positive world_period and a two-element, finite
                // uv_velocity. The phase starts at zero, and the velocity is stored on the layer
                // below.
                var worldPeriod = layer.GetValueOrDefault("world_period");
                if (worldPeriod.VariantType is not (Variant.Type.Int or Variant.Type.Float)) return Error.InvalidData;
                double period = worldPeriod.AsDouble();
                var rawVelocity = layer.GetValueOrDefault("uv_velocity");
                if (!double.IsFinite(period) || period <= 0 || rawVelocity.VariantType != Variant.Type.Array ||
                    rawVelocity.AsGodotArray().Count != 2) return Error.InvalidData;
                foreach (var velocityComponent in rawVelocity.AsGodotArray())
                    if (velocityComponent.VariantType is not (Variant.Type.Int or Variant.Type.Float) ||
                        !float.IsFinite(velocityComponent.AsSingle())) return Error.InvalidData;
                material.SetShaderParameter("picture", texture);
                // This direct index is safe because the earlier check required height for plane
                // layers.
                material.SetShaderParameter("height", layer["height"]);
                material.SetShaderParameter("camera_height_scale",
                    layer.GetValueOrDefault("camera_height_scale", 0));
                material.SetShaderParameter("world_period", period);
                material.SetShaderParameter("phase", Vector2.Zero);
            }
            else
            {
                var reference = layer["reference_size"].AsGodotArray();
                material.SetShaderParameter("reference_size", new Vector2(reference[0].AsSingle(), reference[1].AsSingle()));
                if (mode == "gradient")
                {
                    // colors must be three RGB triples, applied in order as top, middle and
                    // bottom. Each channel must be a finite number.
                    var colorValues = layer.GetValueOrDefault("colors");
                    if (colorValues.VariantType != Variant.Type.Array || colorValues.AsGodotArray().Count != 3)
                        return Error.InvalidData;
                    var colors = colorValues.AsGodotArray();
                    for (int i = 0; i < 3; ++i)
                    {
                        if (colors[i].VariantType != Variant.Type.Array || colors[i].AsGodotArray().Count != 3)
                            return Error.InvalidData;
                        var channels = colors[i].AsGodotArray();
                        foreach (var channel in channels)
                            if (channel.VariantType is not (Variant.Type.Int or Variant.Type.Float)
                                || !float.IsFinite(channel.AsSingle()))
                                return Error.InvalidData;
                        material.SetShaderParameter(new[] { "top_color", "middle_color", "bottom_color" }[i],
                            new Color(channels[0].AsSingle(), channels[1].AsSingle(), channels[2].AsSingle()));
                    }
                    // band_width defaults to 64 and must be finite and positive.
                    float gradientBandWidth = layer.GetValueOrDefault("band_width", 64f).AsSingle();
                    if (!float.IsFinite(gradientBandWidth) || gradientBandWidth <= 0)
                        return Error.InvalidData;
                    material.SetShaderParameter("band_width", gradientBandWidth);
                }
                else
                {
                    // Panorama reads pixel_size by direct index, so a panorama layer needs that
                    // key.
                    var pixelSize = layer["pixel_size"].AsGodotArray();
                    material.SetShaderParameter("pixel_size", new Vector2(pixelSize[0].AsSingle(), pixelSize[1].AsSingle()));
                    material.SetShaderParameter("panorama", texture);
                    material.SetShaderParameter("fill_background", layer.GetValueOrDefault("fill_background", false));
                }
            }
            // The BackgroundLayer keeps the material, the mode and the numbers that are not shader
            // parameters, and it is added to BackgroundLayers below.
            var background = new BackgroundLayer
            {
                Material = material,
                Mode = mode == "plane" ? BackgroundMode.Plane : mode == "gradient" ? BackgroundMode.Gradient : BackgroundMode.Panorama
            };
            if (mode == "gradient")
            {
                // The upper band width starts equal to the lower band width. A lower_anchor_scale,
                // applied later, sets it back to 0.
                background.GradientBandWidth = layer.GetValueOrDefault("band_width", 64f).AsSingle();
                material.SetShaderParameter("upper_band_width", background.GradientBandWidth);
            }
            if (mode == "plane")
            {
                var raw = layer["uv_velocity"].AsGodotArray();
                background.UvVelocity = new Vector2(raw[0].AsSingle(), raw[1].AsSingle());
            }
            else
            {
                var reference = layer["reference_size"].AsGodotArray();
                // When pixel_size is missing, the reference size is used instead, which is the
                // usual case for gradients. Width and PixelHeight come from whichever array is
                // used.
                var size = layer.GetValueOrDefault("pixel_size", reference).AsGodotArray();
                background.ReferenceSize = new Vector2(reference[0].AsSingle(), reference[1].AsSingle());
                background.Width = size[0].AsSingle();
                background.PixelHeight = size[1].AsSingle();
                background.Distance = layer.GetValueOrDefault("distance", 0).AsSingle();
                background.Height = layer.GetValueOrDefault("height", 0).AsSingle();
                background.Turns = layer.GetValueOrDefault("turns", 0).AsSingle();
                // distance_scale is only allowed on panorama layers. It needs four finite numbers,
                // with step and levels above zero and quantum not negative.
                if (layer.TryGetValue("distance_scale", out var distanceScaleValue))
                {
                    if (mode != "panorama" || distanceScaleValue.VariantType != Variant.Type.Dictionary)
                        return Error.InvalidData;
                    using var distanceScale = distanceScaleValue.AsGodotDictionary();
                    foreach (string key in new[] { "offset", "step", "levels", "quantum" })
                    {
                        var value = distanceScale.GetValueOrDefault(key);
                        if (value.VariantType is not (Variant.Type.Int or Variant.Type.Float) ||
                            !float.IsFinite(value.AsSingle())) return Error.InvalidData;
                    }
                    background.DistanceScaleOffset = distanceScale["offset"].AsSingle();
                    background.DistanceScaleStep = distanceScale["step"].AsSingle();
                    background.DistanceScaleLevels = distanceScale["levels"].AsSingle();
                    background.DistanceScaleQuantum = distanceScale["quantum"].AsSingle();
                    if (background.DistanceScaleStep <= 0 || background.DistanceScaleLevels <= 0 ||
                        background.DistanceScaleQuantum < 0) return Error.InvalidData;
                }
                // lower_anchor_scale is only accepted on gradient layers. It also turns the upper
                // blend band off by setting its width to 0.
                if (layer.TryGetValue("lower_anchor_scale", out var lowerAnchorScaleValue))
                {
                    if (mode != "gradient" || lowerAnchorScaleValue.VariantType is not (Variant.Type.Int or Variant.Type.Float) ||
                        !float.IsFinite(lowerAnchorScaleValue.AsSingle()))
                        return Error.InvalidData;
                    background.LowerAnchorScale = lowerAnchorScaleValue.AsSingle();
                    material.SetShaderParameter("upper_band_width", 0f);
                }
            }
            if (mode == "plane" && layer.TryGetValue("pitch_tilt_curve", out var pitchTiltValue))
            {
                // A pitch-to-tilt curve needs at least two [pitch, tilt] points. Pitch lies in
                // ±π/2, tilt lies in ±π, and pitch rises strictly from point to point. For
                // example, [[-0.5,0],[0.5,0.2]] passes, but repeating pitch -0.5 fails.
                if (pitchTiltValue.VariantType != Variant.Type.Array || pitchTiltValue.AsGodotArray().Count < 2)
                    return Error.InvalidData;
                var curve = new Curve { MinDomain = -Mathf.Pi / 2, MaxDomain = Mathf.Pi / 2,
                    MinValue = -Mathf.Pi, MaxValue = Mathf.Pi };
                float previousPitch = float.NegativeInfinity;
                foreach (Variant pointValue in pitchTiltValue.AsGodotArray())
                {
                    if (pointValue.VariantType != Variant.Type.Array || pointValue.AsGodotArray().Count != 2)
                        return Error.InvalidData;
                    var point = pointValue.AsGodotArray();
                    foreach (Variant value in point)
                        if (value.VariantType is not (Variant.Type.Int or Variant.Type.Float) ||
                            !float.IsFinite(value.AsSingle())) return Error.InvalidData;
                    float pitch = point[0].AsSingle();
                    float tilt = point[1].AsSingle();
                    if (pitch <= previousPitch || pitch < curve.MinDomain || pitch > curve.MaxDomain ||
                        tilt < curve.MinValue || tilt > curve.MaxValue) return Error.InvalidData;
                    // Linear tangents on both sides make the curve a straight line between points.
                    curve.AddPoint(new Vector2(pitch, tilt), 0, 0,
                        Curve.TangentMode.Linear, Curve.TangentMode.Linear);
                    previousPitch = pitch;
                }
                background.PitchTilt = curve;
            }
            background.Resource = layer.GetValueOrDefault("resource", "").AsString();
            // BaseTurns keeps the turns value as loaded, separate from Turns, which the layer
            // object holds.
            background.BaseTurns = background.Turns;
            // The quad is 2×2 because the vertex shader writes VERTEX.xy straight into clip space.
            // The huge CustomAabb keeps the camera-parented quad from being frustum culled.
            var view = new MeshInstance3D { Visible = layer.GetValueOrDefault("enabled", true).AsBool(), Mesh = new QuadMesh { Size = new Vector2(2, 2) },
                CustomAabb = new Aabb(new Vector3(-1e5f, -1e5f, -1e5f), new Vector3(2e5f, 2e5f, 2e5f)),
                MaterialOverride = material };
            background.View = view; Camera.AddChild(view); BackgroundLayers.Add(background);
        }
        // Camera locks are renderer presentation state.
        _presentation?.PreparePresentationPose(Camera, true);
        // Every model node recorded in _modelViews has its presentation pose prepared, as the
        // camera does above.
        foreach ((_, Node3D node, _, _) in _modelViews)
            _presentation?.PreparePresentationPose(node, true);

        // .mim mappings are authored patches, so an id may hide another source by design.
        if (document.TryGetValue("texture_patches", out var patches))
        {
            // Each patch id maps surface names to texture keys. Any key that does not resolve
            // stops the load before PrepareTexturePatch runs for that id.
            using (var allPatches = patches.AsGodotDictionary())
            foreach (var item in allPatches)
            {
                using var surfaces = item.Value.AsGodotDictionary();
                var mapping = new Dictionary<string, Texture2D>();
                foreach (var entry in surfaces)
                {
                    if (!textures.TryGetValue(entry.Value, out var textureValue) ||
                        textureValue.AsGodotObject() is not Texture2D mappedTexture)
                        return Error.FileMissingDependencies;
                    mapping.Add(entry.Key.AsString(), mappedTexture);
                }
                Error patchError = PrepareTexturePatch(item.Key.AsString(), mapping);
                if (patchError != Error.Ok) return patchError;
            }
        }

        if (document.TryGetValue("texture_strips", out var stripDrawings))
        {
            using (var drawings = stripDrawings.AsGodotDictionary())
            foreach (var item in drawings)
            {
                using var dictionary = item.Value.AsGodotDictionary();
                // widthWords must be at least 1, strips from 1 to 256, shift from 0 to 15 and
                // velocity from -128 to 127. The velocity range is exactly what the sbyte cast
                // below can hold.
                int widthWords = dictionary["width_words"].AsInt32();
                int count = dictionary["strips"].AsInt32();
                int timerShift = dictionary["shift"].AsInt32();
                int scrollVelocity = dictionary["velocity"].AsInt32();
                if (widthWords < 1 || count is < 1 or > 256 ||
                    timerShift is < 0 or > 15 || scrollVelocity is < -128 or > 127)
                    return Error.InvalidData;
                using var sources = dictionary["drawings"].AsGodotArray();
                TextureStripDrawing[] drawingsBySource;
                drawingsBySource = new TextureStripDrawing[sources.Count];
                int drawingIndex = 0;
                // Sources fill drawingsBySource in array order, one TextureStripDrawing each.
                foreach (Variant sourceValue in sources)
                using (var source = sourceValue.AsGodotDictionary())
                {
                    string textureId = source["texture"].AsString();
                    string sourceId = source["source"].AsString();
                    // Each source names two texture keys: texture, which is drawn into, and
                    // source, which is read as the index image.
                    if (!textures.TryGetValue(textureId, out var referencedTextureValue) ||
                        referencedTextureValue.AsGodotObject() is not Texture2D referencedTexture ||
                        !textures.TryGetValue(sourceId, out var sourceTextureValue) ||
                        sourceTextureValue.AsGodotObject() is not Texture2D sourceTexture)
                        return Error.InvalidData;
                    // Keep a decompressed runtime-only index canvas.
                    Image indexImage = sourceTexture.GetImage();
                    // The index image is decompressed if needed, converted to RGBA8 and stripped
                    // of mipmaps, so its raw bytes have a fixed layout.
                    if (indexImage.IsCompressed() && indexImage.Decompress() != Error.Ok)
                        return Error.InvalidData;
                    indexImage.Convert(Image.Format.Rgba8);
                    indexImage.ClearMipmaps();
                    // Only one surface exists per texture id, so several strips and sources
                    // drawing into the same texture share one canvas and ImageTexture.
                    if (!_textureStripSurfaces.TryGetValue(textureId, out var surface))
                    {
                        Image colorCanvas = referencedTexture.GetImage();
                        if (colorCanvas.IsCompressed() && colorCanvas.Decompress() != Error.Ok)
                            return Error.InvalidData;
                        colorCanvas.Convert(Image.Format.Rgba8);
                        colorCanvas.ClearMipmaps();
                        // Draw into a private runtime-only canvas and bind its live ImageTexture.
                        surface = new TextureStripSurface
                        {
                            Id = textureId,
                            Texture = ImageTexture.CreateFromImage(colorCanvas),
                            Canvas = colorCanvas, Pixels = colorCanvas.GetData()
                        };
                        _textureStripSurfaces.Add(textureId, surface);
                        // Materials already using this texture id switch to the live ImageTexture,
                        // so drawing into the canvas reaches them.
                        foreach (var material in Materials)
                            if (_materialTextures.TryGetValue(material, out string? materialTextureId) &&
                                materialTextureId == textureId)
                                material.AlbedoTexture = surface.Texture;
                    }
                    Image referenceCanvas = surface.Canvas;
                    using (var rawSpans = source["spans"].AsGodotArray())
                    {
                        var spans = new TextureStripSpan[rawSpans.Count];
                        int spanCount = 0;
                        foreach (Variant spanValue in rawSpans)
                        using (var span = spanValue.AsGodotArray())
                        {
                            // Each span has eight fields: start strip, left, top, width, source
                            // left, source top, bits per index, and a copy-without-clipping flag.
                            if (span.Count != 8) return Error.InvalidData;
                            int start = span[0].AsInt32(), left = span[1].AsInt32(),
                                top = span[2].AsInt32(), width = span[3].AsInt32(),
                                sourceLeft = span[4].AsInt32(), sourceTop = span[5].AsInt32(),
                                bits = span[6].AsInt32();
                            bool copyWithoutClipping = span[7].AsBool();
                            // A span is one row: it must start at a strip below count and fit
                            // horizontally on the canvas. Bits must be 1, 2 or 4, and the index
                            // image width must equal widthWords × bits; for example, 4 words at 2
                            // bits require width 8. The source point must lie inside the index
                            // image. Clipped spans may not be wider than it.
                            if (start < 0 || start >= count || left < 0 || top < 0 || width < 1 ||
                                left + width > referenceCanvas.GetWidth() || top >= referenceCanvas.GetHeight() ||
                                bits is not (1 or 2 or 4) ||
                                indexImage.GetWidth() != widthWords * bits ||
                                sourceLeft < 0 || sourceLeft >= indexImage.GetWidth() ||
                                sourceTop < 0 || sourceTop >= indexImage.GetHeight() ||
                                !copyWithoutClipping && width > indexImage.GetWidth())
                                return Error.InvalidData;
                            // spanCount ends equal to the number of spans, because any bad span
                            // returns before the array is used.
                            spans[spanCount++] = new TextureStripSpan(start,
                                new Rect2I(left, top, width, 1), new Vector2I(sourceLeft, sourceTop),
                                bits, copyWithoutClipping);
                        }
                        // The drawing keeps the index image's bytes and width, so the Image itself
                        // is disposed right after.
                        drawingsBySource[drawingIndex++] = new TextureStripDrawing(
                            surface, indexImage.GetData(), indexImage.GetWidth(), spans);
                    }
                    indexImage.Dispose();
                }
                string stripId = item.Key.AsString();
                // Each strip gets a short array and an sbyte array with one entry per strip. An id
                // already in _textureStrips returns InvalidData.
                if (!_textureStrips.TryAdd(stripId, new TextureStripAnimation(
                        widthWords, timerShift, (sbyte)scrollVelocity, new short[count],
                        new sbyte[count], drawingsBySource)))
                    return Error.InvalidData;
            }
        }
        // The last steps run only when every section has loaded: WarmUpDrawingsUnder(Geometry),
        // then ResetPhysicsInterpolation so no blend from old transforms is drawn, then the
        // presentation is marked dirty.
        WarmUpDrawingsUnder(Geometry);
        ResetPhysicsInterpolation();
        _presentationDirty = true;
        return Error.Ok;
    }
}
