/*
 * Adapts the engine-neutral field presentation calls, which use System.Numerics vectors, matrices
 * and byte colours, to a Godot field presentation: values are converted to Godot types and
 * forwarded to the wrapped IFieldPresentation. Features that only the concrete FieldScene offers
 * are reached through a cast that is null for any other implementation, and most such members then
 * return false, a default value or do nothing. Whole fields and models are first serialised into
 * nested Godot dictionaries and arrays laid out as a schema-1 document that the inner presentation
 * parses. Alongside forwarding, the class owns node pools and caches keyed by actor, group or
 * effect key: skeletons, equipment attachments, billboards, lights, shadow discs, floating labels,
 * atlas regions and textures. These are created on first use and reused or freed by the matching
 * clear and remove calls, and textures from field, character and screen calls share one name table
 * so later updates can find them.
 */
using System.Numerics;
using Godot;
using CalnoDex.Display;
using CalnoDex.Flow;
using CalnoDex.Imaging;
using CalnoDex.Models;
using static Godot.BoneAttachment3D;
using static Godot.Camera3D;
using static Godot.CanvasItemMaterial;
using static Godot.GltfDocument;
using static Godot.GltfState;
using static Godot.Light3D;
using static Godot.MeshInstance3D;
using static Godot.ShaderMaterial;
using static Godot.Skeleton3D;
using static Godot.Skin;
using static Godot.Transform3D;
using static Godot.Vector2;
using static Godot.Vector3;
using System;
using System.Collections.Generic;
using System.Globalization;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using Basis = Godot.Basis;
using Color = Godot.Color;
using Image = Godot.Image;
using Dictionary = Godot.Collections.Dictionary;

namespace CalnoDex.World;

/// <summary>
/// Godot binding of the portable field-presentation contract. Calls are delegated to the wrapped
/// presentation and, where the feature needs it, to the <see cref="FieldScene"/> behind it.
/// </summary>
public sealed class GodotPortableFieldPresentation : IPortableFieldPresentation {

    /// <summary>
    /// The presentation every call is forwarded to; its Actors, Camera, Node and WalkmeshLayers
    /// members are also read directly by many methods here.
    /// </summary>
    private readonly IFieldPresentation _inner;
    /// <summary>
    /// The same object as _inner when that is a FieldScene, otherwise null; members that need
    /// FieldScene-only features test this and fall back to false, a default or no action.
    /// </summary>
    private readonly FieldScene _field;
    /// <summary>
    /// Created on first use by AttachCompiledEquipment or SpawnCompiledModel and then kept, so both
    /// instantiate compiled artifacts through one backend instance.
    /// </summary>
    private GodotAssetBackend _modelsBackend;

    /// <summary>
    /// The cast is made once here, so whether the FieldScene-only features are available is fixed
    /// for the lifetime of this object.
    /// </summary>
    public GodotPortableFieldPresentation(IFieldPresentation inner) {
        _inner = inner;
        _field = inner as FieldScene;
    }

    /// <summary>The wrapped Godot presentation.</summary>
    public IFieldPresentation Inner => _inner;

    /// <summary>
    /// Counts and player state pass straight through to the inner presentation without conversion.
    /// </summary>
    public int LoadedModels => _inner.LoadedModels;

    public int WalkmeshLayerCount => _inner.WalkmeshLayers.Length;

    public string PlayerId { get => _inner.PlayerId; set => _inner.PlayerId = value; }
    public int PlayerTriangle => _inner.PlayerTriangle;
    public bool ControlEnabled { get => _inner.ControlEnabled; set => _inner.ControlEnabled = value; }
    public bool CameraScriptMode { get => _inner.CameraScriptMode; set => _inner.CameraScriptMode = value; }
    public bool MirrorView { get => _inner.MirrorView; set => _inner.MirrorView = value; }

    /// <summary>
    /// Eye and target cross the boundary by copying X, Y and Z unchanged; no axis flip or unit
    /// scaling is applied in either direction.
    /// </summary>
    public Vector3 CameraEye { get => FromGodot(_inner.CameraEye); set => _inner.CameraEye = ToGodot(value); }
    public Vector3 CameraTarget { get => FromGodot(_inner.CameraTarget); set => _inner.CameraTarget = ToGodot(value); }
    /// <summary>
    /// Read from the camera node's global position rather than from the inner presentation's
    /// CameraEye property.
    /// </summary>
    public Vector3 CameraGlobalPosition => FromGodot(_inner.Camera.GlobalPosition);

    public bool HasActor(string actorId) => _inner.Actors.ContainsKey(actorId);

    /// <summary>
    /// Returns the node's parent-relative Position, not its global one, and Vector3.Zero for an
    /// unknown id, so a zero result cannot tell a missing actor from one at the origin; HasActor
    /// separates the two.
    /// </summary>
    public Vector3 ActorPosition(string actorId) {
        return _inner.Actors.TryGetValue(actorId, out Node3D node) ? FromGodot(node.Position) : Vector3.Zero;
    }

    /// <summary>
    /// Only the node's own Visible flag is read; an unknown id reports false.
    /// </summary>
    public bool ActorVisible(string actorId) => _inner.Actors.TryGetValue(actorId, out Node3D node) && node.Visible;

    /// <summary>
    /// An unknown actor yields the identity matrix rather than a failure.
    /// </summary>
    public Matrix4x4 ActorWorldMatrix(string actorId) {
        if (!_inner.Actors.TryGetValue(actorId, out Node3D node)) {
            return Matrix4x4.Identity;
        }
        // A row-vector product v * M, with rows as the world basis vectors.
        Transform3D t = node.GlobalTransform;
        // FromGodotTransform builds the same layout and ToGodotTransform reverses it, so matrices
        // round-trip between the two representations.
        return new Matrix4x4(
            t.Basis.X.X, t.Basis.X.Y, t.Basis.X.Z, 0f,
            t.Basis.Y.X, t.Basis.Y.Y, t.Basis.Y.Z, 0f,
            t.Basis.Z.X, t.Basis.Z.Y, t.Basis.Z.Z, 0f,
            t.Origin.X, t.Origin.Y, t.Origin.Z, 1f);
    }

    /// <summary>
    /// Serialises the portable document into a schema-1 Godot dictionary and hands it, with the
    /// converted textures, to the inner LoadField, returning true only for Error.Ok. Optional
    /// values are written only when set or non-default, so the reader must treat an absent key as
    /// its default: a triangle with zero BlockedClasses has no blocked_classes entry at all.
    /// </summary>
    public bool LoadField(PortableFieldDocument document, IReadOnlyDictionary<string, RasterImage> textures) {
        using Dictionary gdTextures = BuildTextures(textures);
        Godot.Collections.Array gdModels = new();
        // Models are written in document order; each scene object's ModelIndex refers to a
        // position in this array.
        foreach (PortableModel model in document.Models) {
            gdModels.Add(BuildModel(model));
        }
        Godot.Collections.Array gdObjects = new();
        foreach (PortableSceneObject source in document.Objects) {
            // Position, rotation in radians and scale go in as three-number arrays; the keys below
            // are added only for non-zero flags, true switches, a non-zero surface offset or a set
            // depth mode.
            Dictionary obj = new() {
                ["id"] = source.Id,
                ["model"] = source.ModelIndex,
                ["position"] = new Godot.Collections.Array { source.Position.X, source.Position.Y, source.Position.Z },
                ["rotation_radians"] = new Godot.Collections.Array { source.RotationRadians.X, source.RotationRadians.Y, source.RotationRadians.Z },
                ["scale"] = new Godot.Collections.Array { source.Scale.X, source.Scale.Y, source.Scale.Z },
                ["visible"] = source.Visible,
            };
            if (source.Flags != 0) {
                obj["flags"] = source.Flags;
            }
            if (source.Sprite) {
                obj["sprite"] = true;
            }
            if (source.Grounded) {
                obj["grounded"] = true;
            }
            if (source.SurfaceOffset != 0f) {
                obj["surface_offset"] = source.SurfaceOffset;
            }
            if (source.DepthMode is { } depthModeValue) {
                // The nullable depth mode is converted to a plain int so the dictionary stores an
                // integer variant.
                int depthMode = depthModeValue;
                obj["depth_mode"] = depthMode;
            }
            gdObjects.Add(obj);
        }
        Godot.Collections.Array gdLayers = new();
        // Each walk layer becomes a vertex list plus triangles that index into it; vertex and
        // neighbour indices are written as given, without range checks here.
        foreach (PortableWalkLayer layer in document.Walkmeshes) {
            Godot.Collections.Array vertices = new();
            foreach (Vector3 v in layer.Vertices) {
                vertices.Add(new Godot.Collections.Array { v.X, v.Y, v.Z });
            }
            Godot.Collections.Array triangles = new();
            foreach (PortableWalkTriangle t in layer.Triangles) {
                Dictionary tri = new() {
                    ["vertices"] = new Godot.Collections.Array { t.A, t.B, t.C },
                    ["neighbours"] = new Godot.Collections.Array { t.NeighbourA, t.NeighbourB, t.NeighbourC },
                    ["walkable"] = t.Walkable,
                    ["material_index"] = t.MaterialIndex,
                };
                // Material flags go under the key material, separate from material_index, which is
                // written for every triangle.
                if (t.MaterialFlags != 0) {
                    tri["material"] = t.MaterialFlags;
                }
                if (t.BlockedClasses != 0) {
                    tri["blocked_classes"] = t.BlockedClasses;
                }
                if (t.JumpBlockedClasses != 0) {
                    tri["jump_blocked_classes"] = t.JumpBlockedClasses;
                }
                if (t.JumpUphill) {
                    tri["jump_uphill"] = true;
                }
                if (t.Flags != 0) {
                    tri["flags"] = t.Flags;
                }
                triangles.Add(tri);
            }
            Dictionary layerDict = new() { ["vertices"] = vertices, ["triangles"] = triangles };
            if (layer.UnwalkableBlocks) {
                layerDict["unwalkable_blocks"] = true;
            }
            gdLayers.Add(layerDict);
        }
        // The required top-level keys; field-level options are added inside the try so the
        // dictionary is disposed even if building them throws.
        Dictionary doc = new() {
            ["schema"] = 1,
            ["models"] = gdModels,
            ["objects"] = gdObjects,
            ["walkmeshes"] = gdLayers,
        };
        try {
            if (document.FieldId is { } fieldId) {
                doc["field"] = fieldId;
            }
            // With no entrances the entries key is omitted, not written as an empty array.
            if (document.Entrances.Count > 0) {
                Godot.Collections.Array entries = new();
                foreach (PortableFieldEntrance entry in document.Entrances) {
                    entries.Add(new Dictionary {
                        ["position"] = new Godot.Collections.Array { entry.Position.X, entry.Position.Y, entry.Position.Z },
                        ["layer"] = entry.Layer,
                        ["camera"] = entry.Camera,
                        ["facing"] = entry.Facing,
                    });
                }
                doc["entries"] = entries;
            }
            if (document.PresentationHz is { } presentationHz) {
                // The rate is narrowed to an int before storing, so a fractional rate cannot reach
                // the document.
                int rate = presentationHz;
                doc["presentation_hz"] = rate;
            }
            if (document.MovementClasses is { } movementClasses) {
                Dictionary classes = new();
                // Class names map to bit values; if a name repeats, the last bit given for it is
                // kept.
                foreach ((string name, int bit) in movementClasses) {
                    classes[name] = bit;
                }
                doc["movement_classes"] = classes;
            }
            if (document.MovementLayers is { } movementLayers) {
                Godot.Collections.Array layers = new();
                foreach (int layerIndex in movementLayers) {
                    layers.Add(layerIndex);
                }
                doc["movement_layers"] = layers;
            }
            if (document.ActorSpeed is { } actorSpeed) {
                float speed = actorSpeed;
                doc["actor_speed"] = speed;
            }
            if (document.Lighting is { } lighting) {
                Godot.Collections.Array gdLights = new();
                // Each directional light carries its own colour space alongside the lighting
                // block's, and colours and ambient are written as RGB only.
                foreach (PortableDirectionalLightSpec l in lighting.Lights) {
                    gdLights.Add(new Dictionary {
                        ["color_space"] = l.ColorSpace,
                        ["id"] = l.Id,
                        ["direction"] = new Godot.Collections.Array { l.Direction.X, l.Direction.Y, l.Direction.Z },
                        ["color"] = new Godot.Collections.Array { l.Color.X, l.Color.Y, l.Color.Z },
                    });
                }
                doc["lighting"] = new Dictionary {
                    ["color_space"] = lighting.ColorSpace,
                    ["ambient"] = new Godot.Collections.Array { lighting.Ambient.X, lighting.Ambient.Y, lighting.Ambient.Z },
                    ["lights"] = gdLights,
                };
            }
            if (document.Shadow is { } shadow) {
                doc["shadow"] = new Dictionary {
                    ["texture"] = shadow.TextureName,
                    ["size"] = new Godot.Collections.Array { shadow.Size.X, shadow.Size.Y },
                };
            }
            if (document.Compass is { } compass) {
                doc["compass"] = new Dictionary {
                    ["center"] = new Godot.Collections.Array { compass.Center.X, compass.Center.Y },
                    ["projection"] = compass.Projection,
                    ["distance"] = compass.Distance,
                    ["dial_radius"] = compass.DialRadius,
                    ["letter_radius"] = compass.LetterRadius,
                    ["letter_size"] = new Godot.Collections.Array { compass.LetterSize.X, compass.LetterSize.Y },
                    ["pointer_half_width"] = compass.PointerHalfWidth,
                    ["pointer_length"] = compass.PointerLength,
                    ["shadow_radius"] = compass.ShadowRadius,
                    ["turn_step"] = compass.TurnStep,
                    ["startup_ticks"] = compass.StartupTicks,
                    ["dial"] = compass.DialTexture,
                    ["letters"] = compass.LettersTexture,
                    ["pointer"] = compass.PointerTexture,
                    ["shadow"] = compass.ShadowTexture,
                };
            }
            // A present but empty list writes no background_layers key, the same as a null list.
            if (document.BackgroundLayers is { } backgroundLayers && backgroundLayers.Count > 0) {
                Godot.Collections.Array layers = new();
                foreach (PortableBackgroundLayerSpec layer in backgroundLayers) {
                    Dictionary d = new() {
                        ["mode"] = layer.Mode,
                        ["enabled"] = layer.Enabled,
                        ["reference_size"] = new Godot.Collections.Array { layer.ReferenceSize.X, layer.ReferenceSize.Y },
                        ["distance"] = layer.Distance,
                        ["height"] = layer.Height,
                        ["priority"] = layer.Priority,
                    };
                    if (layer.Resource is not null) {
                        d["resource"] = layer.Resource;
                    }
                    if (layer.Texture is not null) {
                        d["texture"] = layer.Texture;
                    }
                    // Pixel size and turn count are written only when the mode is exactly the
                    // string panorama; other modes drop them even if they are set.
                    if (layer.Mode == "panorama") {
                        d["pixel_size"] = new Godot.Collections.Array { layer.PixelSize.X, layer.PixelSize.Y };
                        d["turns"] = layer.Turns;
                    }
                    if (layer.FillBackground is { } fill) {
                        d["fill_background"] = fill;
                    }
                    // Colour bands, like the pitch-tilt curve below, are written only when the
                    // list has at least one entry.
                    if (layer.Colors is { Count: > 0 } layerColors) {
                        Godot.Collections.Array cs = new();
                        foreach (Vector3 c in layerColors) {
                            cs.Add(new Godot.Collections.Array { c.X, c.Y, c.Z });
                        }
                        d["colors"] = cs;
                    }
                    if (layer.BandWidth is { } bandWidth) {
                        d["band_width"] = bandWidth;
                    }
                    if (layer.LowerAnchorScale is { } lowerAnchorScale) {
                        d["lower_anchor_scale"] = lowerAnchorScale;
                    }
                    if (layer.CameraHeightScale is { } cameraHeightScale) {
                        d["camera_height_scale"] = cameraHeightScale;
                    }
                    if (layer.WorldPeriod is { } worldPeriod) {
                        d["world_period"] = worldPeriod;
                    }
                    if (layer.UvVelocity is { } velocity) {
                        d["uv_velocity"] = new Godot.Collections.Array { velocity.X, velocity.Y };
                    }
                    if (layer.PitchTiltCurve is { Count: > 0 } curve) {
                        Godot.Collections.Array gdCurve = new();
                        foreach (Vector2 point in curve) {
                            gdCurve.Add(new Godot.Collections.Array { point.X, point.Y });
                        }
                        d["pitch_tilt_curve"] = gdCurve;
                    }
                    // distance_scale needs both offset and step; with either missing, the levels
                    // and quantum values are dropped too.
                    if (layer.DistanceScaleOffset is { } rangeOffset
                            && layer.DistanceScaleStep is { } rangeStep) {
                        d["distance_scale"] = new Dictionary {
                            ["offset"] = rangeOffset,
                            ["step"] = rangeStep,
                            ["levels"] = layer.DistanceScaleLevels,
                            ["quantum"] = layer.DistanceScaleQuantum,
                        };
                    }
                    layers.Add(d);
                }
                doc["background_layers"] = layers;
            }
            // The initial camera is written only when both eye and target are given; one alone is
            // ignored.
            if (document.InitialCameraEye is { } eye && document.InitialCameraTarget is { } target) {
                doc["camera"] = new Dictionary {
                    ["eye"] = new Godot.Collections.Array { eye.X, eye.Y, eye.Z },
                    ["target"] = new Godot.Collections.Array { target.X, target.Y, target.Z },
                };
            }
            if (document.EnvironmentModelCount is { } environmentModelCount) {
                doc["environment_model_count"] = environmentModelCount;
            }
            // The archive hash is nested under source as archive_sha256.
            if (document.SourceArchiveSha256 is not null) {
                doc["source"] = new Dictionary { ["archive_sha256"] = document.SourceArchiveSha256 };
            }
            // Each texture name maps to itself; the surfaces already carry their prefixed names.
            Dictionary textureMap = new();
            foreach (string name in textures.Keys) {
                textureMap[name] = name;
            }
            doc["textures"] = textureMap;
            // Any engine error becomes false; the error code itself is not passed on.
            return _inner.LoadField(doc, gdTextures) == Error.Ok;
        } finally {
            // The top-level dictionary is released here; gdTextures is released by its using
            // declaration when the method returns.
            doc.Dispose();
        }
    }

    /// <summary>
    /// Adds models without a whole field document, using the same BuildModel and BuildTextures
    /// conversions as LoadField, so these textures also enter _fieldTextures.
    /// </summary>
    public bool LoadModels(IReadOnlyList<PortableModel> models, IReadOnlyDictionary<string, RasterImage> textures) {
        using Dictionary gdTextures = BuildTextures(textures);
        Godot.Collections.Array gdModels = new();
        foreach (PortableModel model in models) {
            gdModels.Add(BuildModel(model));
        }
        return _inner.LoadModels(gdModels, gdTextures) == Error.Ok;
    }

    /// <summary>
    /// Forwarded unchanged; nothing here records whether it was called.
    /// </summary>
    public void PrepareEnvironment() {
        _inner.PrepareEnvironment();
    }

    /// <summary>
    /// The optional basis takes the upper 3x3 of the matrix, each row becoming one Godot basis axis
    /// as in ToGodotTransform; translation and the fourth column are ignored, and null is passed on
    /// as null.
    /// </summary>
    public bool AddActor(string actorId, int model, Vector3 position, Matrix4x4? basis = null) {
        Godot.Basis? gd = null;
        if (basis is { } m) {
            gd = new Godot.Basis(
                new Godot.Vector3(m.M11, m.M12, m.M13),
                new Godot.Vector3(m.M21, m.M22, m.M23),
                new Godot.Vector3(m.M31, m.M32, m.M33));
        }
        return _inner.AddActor(actorId, model, ToGodot(position), gd) == Error.Ok;
    }

    /// <summary>
    /// Writes the node's local position, rotation in degrees and scale directly instead of going
    /// through the inner presentation; returns false only when the id is unknown.
    /// </summary>
    public bool SetActorTransform(string actorId, Vector3 position, Vector3 rotationDegrees, Vector3 scale) {
        if (!_inner.Actors.TryGetValue(actorId, out Node3D node)) {
            return false;
        }
        node.Position = ToGodot(position);
        node.RotationDegrees = ToGodot(rotationDegrees);
        node.Scale = ToGodot(scale);
        return true;
    }

    /// <summary>
    /// Like SetActorTransform but with an explicit basis from the matrix's upper 3x3; assigning
    /// Basis replaces rotation and scale together.
    /// </summary>
    public bool SetActorBasisTransform(string actorId, Vector3 position, Matrix4x4 basis) {
        if (!_inner.Actors.TryGetValue(actorId, out Node3D node)) {
            return false;
        }
        node.Position = ToGodot(position);
        node.Basis = new Godot.Basis(
            new Godot.Vector3(basis.M11, basis.M12, basis.M13),
            new Godot.Vector3(basis.M21, basis.M22, basis.M23),
            new Godot.Vector3(basis.M31, basis.M32, basis.M33));
        return true;
    }

    /// <summary>
    /// Visibility of the whole actor, or of one surface by index below, is delegated with errors
    /// reduced to false.
    /// </summary>
    public bool SetActorVisible(string actorId, bool visible) => _inner.SetActorVisible(actorId, visible) == Error.Ok;

    public bool SetActorSurfaceVisible(string actorId, int surface, bool visible) =>
        _inner.SetActorSurfaceVisible(actorId, surface, visible) == Error.Ok;

    /// <summary>
    /// Picks a walk layer for the player: a negative or out-of-range index falls back to layer 0,
    /// so with three layers an index of 5 attaches to layer 0. With no layers at all it fails
    /// before calling the inner presentation.
    /// </summary>
    public bool AttachPlayer(string id, int layerIndex = -1, bool requireSurface = true) {
        WalkSurface[] layers = _inner.WalkmeshLayers;
        if (layers.Length == 0) {
            return false;
        }
        int index = layerIndex >= 0 && layerIndex < layers.Length ? layerIndex : 0;
        return _inner.AttachPlayer(id, layers[index], index, requireSurface) == Error.Ok;
    }

    /// <summary>
    /// Here an out-of-range index is not clamped but sent as a null layer, leaving the choice to
    /// the inner SurfacePosition; a failed hit becomes PortableSurfaceHit.Missing.
    /// </summary>
    public PortableSurfaceHit SurfacePosition(Vector3 point, int startTriangle = -1, int layerIndex = -1) {
        WalkSurface layer = layerIndex >= 0 && layerIndex < _inner.WalkmeshLayers.Length
            ? _inner.WalkmeshLayers[layerIndex] : null;
        SurfaceHit hit = _inner.SurfacePosition(ToGodot(point), startTriangle, layer);
        return hit.Ok ? new PortableSurfaceHit(true, FromGodot(hit.Position), hit.Triangle) : PortableSurfaceHit.Missing;
    }

    public bool FollowCamera(string actor, float ticks = 0f) => _inner.FollowCamera(actor, ticks) == Error.Ok;

    public bool SetCameraGeometry(
            float distance,
            float verticalFov,
            float azimuth,
            float pitchDegrees,
            float spriteNear = 0f) =>
        _inner.SetCameraGeometry(distance, verticalFov, azimuth, pitchDegrees, spriteNear) == Error.Ok;

    /// <summary>
    /// Null is accepted and clears the focus height; NaN or infinity is rejected and leaves the
    /// current value unchanged.
    /// </summary>
    public bool SetCameraFocusHeight(float? height) {
        if (height is { } value && !float.IsFinite(value)) {
            return false;
        }
        _inner.CameraFocusHeight = height;
        return true;
    }

    /// <summary>
    /// A null setting is sent as zero for every distance, transition and amount.
    /// </summary>
    public bool SetDepthOfField(PortableDepthOfField? field) => _inner.SetDepthOfField(
        field?.FarDistance ?? 0f,
        field?.FarTransition ?? 0f,
        field?.NearDistance ?? 0f,
        field?.NearTransition ?? 0f,
        field?.Amount ?? 0f) == Error.Ok;

    /// <summary>
    /// Limits cross as X/Y pairs without conversion.
    /// </summary>
    public bool SetCameraLimits(Vector2 minimum, Vector2 maximum) =>
        _inner.SetCameraLimits(
            new Godot.Vector2(minimum.X, minimum.Y),
            new Godot.Vector2(maximum.X, maximum.Y)) == Error.Ok;

    /// <summary>
    /// The field of view is clamped to 1..179 degrees, so 0 becomes 1 and 200 becomes 179; the lens
    /// shift is reapplied afterwards because ApplyLensShift reads the new field of view and near
    /// plane.
    /// </summary>
    public void SetCameraPerspective(float fovDegrees, float near, float far) {
        Camera3D camera = _inner.Camera;
        camera.Fov = Mathf.Clamp(fovDegrees, 1f, 179f);
        camera.Near = near;
        camera.Far = far;
        camera.Current = true;
        ApplyLensShift();
    }

    /// <summary>
    /// Last accepted lens shift, kept so SetCameraPerspective can rebuild the shifted frustum after
    /// changing the camera.
    /// </summary>
    private Godot.Vector2 _lensShift;

    /// <summary>
    /// Rejects non-finite components, and any non-zero shift when there is no FieldScene to receive
    /// the frustum offset; a zero shift is accepted either way and restores the plain perspective
    /// projection.
    /// </summary>
    public bool SetCameraLensShift(Vector2 shift) {
        if (!float.IsFinite(shift.X) || !float.IsFinite(shift.Y)
                || (_field is null && shift != Vector2.Zero)) {
            return false;
        }
        _lensShift = new Godot.Vector2(shift.X, shift.Y);
        ApplyLensShift();
        return true;
    }

    /// <summary>
    /// Without a shift, or without a FieldScene, the camera returns to an ordinary perspective
    /// projection. Otherwise it switches to a frustum as tall as the current perspective view at
    /// the near plane, and the shift reaches the field as a frustum offset.
    /// </summary>
    private void ApplyLensShift() {
        Camera3D camera = _inner.Camera;
        if (_lensShift == Godot.Vector2.Zero || _field is null) {
            camera.Projection = ProjectionType.Perspective;
            return;
        }
        // Aspect ratio of the visible viewport, falling back to 4:3 when there is no viewport or
        // its height is zero.
        float aspect = camera.GetViewport()?.GetVisibleRect().Size is { Y: > 0 } size
            ? size.X / size.Y : 4f / 3f;
        // Near-plane height of the current perspective: with near 0.05 and fov 60, h = 2 * 0.05 *
        // tan(30°) ≈ 0.0577, so the unshifted frustum matches the perspective view.
        var h = 2f * camera.Near *
            Mathf.Tan(Mathf.DegToRad(camera.Fov) / 2f);
        // Keeping the height fixed makes h the vertical size, with the width following the
        // viewport aspect.
        camera.KeepAspect = KeepAspectEnum.Height;
        // The offset passed here is zero; the displacement itself is applied by the field through
        // SetCameraFrustumOffset.
        camera.SetFrustum(h, Godot.Vector2.Zero, camera.Near, camera.Far);

        // The shift is halved, X is scaled by the aspect and negated: a shift of (0.2, 0.1) at
        // 16:9 gives an offset of about (-0.178, 0.05).
        _field.SetCameraFrustumOffset(new Godot.Vector2(
                -_lensShift.X * aspect / 2f, _lensShift.Y / 2f));
    }

    public void SetCameraTransform(Vector3 eye, Vector3 target, Vector3 up) {
        Camera3D camera = _inner.Camera;
        var godotEye = ToGodot(eye);
        var godotTarget = ToGodot(target);
        var godotUp = ToGodot(up);
        // Degenerate case: eye on target. Position only, no rotation.
        if (godotEye.DistanceSquaredTo(godotTarget) < 1e-6f) {
            // The squared threshold of 1e-6 treats any eye within 0.001 units of the target as on
            // it; the camera then keeps its previous rotation.
            camera.Position = godotEye;
            return;
        }
        // An up vector of near-zero length falls back to Vector3.Up; any other is normalised
        // before LookAtFromPosition.
        camera.LookAtFromPosition(godotEye, godotTarget, godotUp.LengthSquared() > 1e-6f ? godotUp.Normalized() : Godot.Vector3.Up);
    }

    public bool SetAmbientLight(Rgba32 color, bool linearColor = false) => _inner.SetAmbientLight(ToGodot(color), linearColor) == Error.Ok;

    public void PrepareDirectionalLight(string id) {
        _inner.PrepareDirectionalLight(id);
    }

    /// <summary>
    /// Colour and direction can each be left null and are passed on as null; only the given ones
    /// are converted.
    /// </summary>
    public bool SetDirectionalLight(string id, Rgba32? color = null, Vector3? direction = null, bool linearColor = false) {
        Godot.Color? c = color is { } rgba ? ToGodot(rgba) : null;
        Godot.Vector3? d = direction is { } v ? ToGodot(v) : null;
        return _inner.SetDirectionalLight(id, c, d, linearColor) == Error.Ok;
    }

    /// <summary>
    /// Colour bytes become 0..1 floats; the distances, span, strength and curve pass through
    /// unclamped.
    /// </summary>
    public bool SetDepthFog(
            Rgba32 color,
            float near,
            float far,
            float minimumSpan = 0f,
            bool affectBackground = true,
            float strength = 1f,
            float curve = 1f) =>
        _inner.SetDepthFog(ToGodot(color), near, far, minimumSpan, affectBackground, strength, curve) == Error.Ok;

    public bool SetDisplayFog(
            Rgba32 color,
            float near,
            float far,
            float nearDensity,
            float farDensity) =>
        _inner.SetDisplayFog(ToGodot(color), near, far, nearDensity, farDensity) == Error.Ok;

    /// <summary>
    /// Opens the channel's dialogue only the first time it is seen, with a one-space placeholder
    /// message, then replaces its contents through SetDialogueView on every call. A missing
    /// position or size falls back to DialogueStyle.Default, and the view's rectangle uses the
    /// resolved values.
    /// </summary>
    public void SetDialogueBox(string channelId, PortableDialogueBox box) {
        DialogueStyle style = DialogueStyle.Default with {
            Position = box.Position is { } position ? new Godot.Vector2(position.X, position.Y) : DialogueStyle.Default.Position,
            Size = box.Size is { } size ? new Godot.Vector2(size.X, size.Y) : DialogueStyle.Default.Size,
            ShowPortrait = box.ShowPortrait,
            Wrap = box.Wrap,
        };
        // HashSet.Add returns false for a channel already recorded, so repeated calls update the
        // box without reopening it; CloseDialogue and OpenDialogue keep the set in step.
        if (_openDialogues.Add(channelId)) {
            _inner.OpenDialogue(channelId, new DialogueMessage(" "), style);
        }
        Godot.Vector2? marker = box.Marker is { } m ? new Godot.Vector2(m.X, m.Y) : null;
        _inner.SetDialogueView(channelId, new DialogueView(
            box.Text,
            new Godot.Rect2(style.Position, style.Size),
            Godot.Colors.White,
            box.HighlightLine,
            Marker: marker,
            Fill: box.Fill is { } fill ? ToGodot(fill) : null,
            Edge: box.Edge is { } edge ? ToGodot(edge) : null,
            DisplayBlend: box.DisplayBlend,
            Lines: box.Lines is { } lines ? ToGodot(lines) : null,
            TextPadding: box.TextPadding is { } pad ? new Godot.Vector2(pad.X, pad.Y) : null,
            FontSize: box.FontSize,
            LineHeight: box.LineHeight,
            MarkerAfterText: box.MarkerAfterText,
            MarkerTint: box.MarkerTint is { } tint ? ToGodot(tint) : null,
            MarkerSize: box.MarkerSize is { } markerSize ? new Godot.Vector2(markerSize.X, markerSize.Y) : null));
    }

    /// <summary>
    /// Dropping the id from _openDialogues makes the next SetDialogueBox on it open the dialogue
    /// again.
    /// </summary>
    public void CloseDialogue(string actorId, bool removed = false) {
        _openDialogues.Remove(actorId);
        _inner.CloseDialogue(actorId, removed);
    }

    /// <summary>
    /// Builds a fresh Skeleton3D under the actor node from the bone list and binds it through a
    /// Skin with one bind per bone. A skeleton bound earlier for this actor is detached and queued
    /// for freeing first, so each actor keeps at most one skeleton made here.
    /// </summary>
    public bool BindActorRig(string actorId, IReadOnlyList<PortableBoneRest> bones) {
        if (!_inner.Actors.TryGetValue(actorId, out Node3D node)) {
            return false;
        }
        if (_skeletons.TryGetValue(actorId, out Skeleton3D previous) && GodotObject.IsInstanceValid(previous)) {
            previous.GetParent()?.RemoveChild(previous);
            previous.QueueFree();
        }
        Skeleton3D skeleton = new() { Name = "PortableSkeleton" };
        node.AddChild(skeleton);
        Skin skin = new();
        // Bones are added in list order, so a bone's index equals its list position and its Parent
        // must name a bone already added, or -1 for a root.
        for (int index = 0; index < bones.Count; index++) {
            PortableBoneRest bone = bones[index];
            skeleton.AddBone(bone.Name);
            skeleton.SetBoneParent(index, bone.Parent);
            Transform3D rest = ToGodotTransform(bone.LocalRest);
            skeleton.SetBoneRest(index, rest);
            // The pose starts equal to the rest, so the rig shows its rest shape until
            // SetActorRigPose writes poses.
            skeleton.SetBonePose(index, rest);
            skin.AddBind(index, ToGodotTransform(bone.InverseBind));
        }
        // Registering the skeleton here makes FindSkeleton, SetActorRigPose and the equipment
        // calls use it instead of searching the actor's children.
        _skeletons[actorId] = skeleton;
        return _inner.SetActorSkin(actorId, skin, skeleton.GetPath()) == Error.Ok;
    }

    /// <summary>
    /// Writes position, rotation and scale per bone by index, using only the first min(poses,
    /// bones) entries: 30 poses on a 25-bone skeleton set 25 bones, while 20 poses leave bones 20
    /// to 24 at their last pose. Fails when no skeleton was bound or it has been freed.
    /// </summary>
    public bool SetActorRigPose(string actorId, ReadOnlySpan<PortableBonePose> poses) {
        if (!_skeletons.TryGetValue(actorId, out Skeleton3D skeleton) || !GodotObject.IsInstanceValid(skeleton)) {
            return false;
        }
        // The field is told a source change is starting before any bone is touched; without a
        // FieldScene the poses are still written.
        _field?.BeginSourceChange();
        int count = Math.Min(poses.Length, skeleton.GetBoneCount());
        for (int index = 0; index < count; index++) {
            PortableBonePose pose = poses[index];
            skeleton.SetBonePosePosition(index, ToGodot(pose.Position));
            skeleton.SetBonePoseRotation(index,
                new Godot.Quaternion(pose.Rotation.X, pose.Rotation.Y, pose.Rotation.Z, pose.Rotation.W));
            skeleton.SetBonePoseScale(index, ToGodot(pose.Scale));
        }
        return true;
    }

    /// <summary>
    /// Keeps one pool of Sprite3D nodes per group: each call fills sprites from the front of the
    /// pool, creates more only when there are more billboards than pooled sprites, and hides the
    /// leftovers, so a shrinking group never frees nodes.
    /// </summary>
    public void SetEffectBillboards(string groupId, IReadOnlyList<PortableBillboard> billboards,
            Func<string, RasterImage> textureLoader) {
        if (!_billboards.TryGetValue(groupId, out List<Sprite3D> sprites)) {
            sprites = new List<Sprite3D>();
            _billboards[groupId] = sprites;
        }
        Camera3D camera = _inner.Camera;
        int used = 0;
        for (int index = 0; index < billboards.Count; index++) {
            PortableBillboard billboard = billboards[index];
            // Textures are decoded once per name and kept in _effectTextures; a loader returning
            // null skips that billboard without consuming a sprite.
            if (!_effectTextures.TryGetValue(billboard.TextureName, out Texture2D texture)) {
                RasterImage image = textureLoader(billboard.TextureName);
                if (image is null) {
                    continue;
                }
                using var gdImage = Image.CreateFromData(image.Width, image.Height, false, Image.Format.Rgba8, image.Pixels);
                texture = ImageTexture.CreateFromImage(gdImage);
                _effectTextures[billboard.TextureName] = texture;
            }
            // A null material also skips the billboard, so billboard indices and sprite-pool
            // positions can differ.
            Material material = _inner.PictureMaterial(texture, billboard.Blend, false);
            if (material is null) {
                continue;
            }
            Sprite3D sprite;
            if (used < sprites.Count) {
                sprite = sprites[used];
            } else {
                sprite = new Sprite3D { Visible = true };
                _inner.Node.AddChild(sprite);
                sprites.Add(sprite);
            }
            // Every property is reassigned because a reused sprite still carries the previous
            // billboard's settings.
            sprite.Visible = true;
            sprite.Texture = texture;
            sprite.PixelSize = billboard.PixelSize;
            sprite.MaterialOverride = material;
            sprite.Modulate = new Godot.Color(billboard.Colour.X, billboard.Colour.Y, billboard.Colour.Z, billboard.Colour.W);
            Godot.Vector3 scale = ToGodot(billboard.Scale);
            Godot.Basis basis;
            if (camera is null) {
                // Without a camera the sprite keeps an axis-aligned basis scaled per axis.
                basis = Godot.Basis.Identity.Scaled(scale);
            } else {
                // Face the camera, turned in the screen plane.
                Godot.Basis view = camera.GlobalTransform.Basis;
                float turn = Mathf.DegToRad(billboard.TurnDegrees);
                Godot.Vector3 right = view.X;
                Godot.Vector3 up = view.Y;
                // Right and up are rotated by the turn angle within the camera plane, then scaled:
                // at 90 degrees the sprite's X axis becomes the camera's up times Scale.X and its
                // Y axis minus the camera's right times Scale.Y. The Z axis is the camera's back
                // axis, unscaled.
                basis = new Godot.Basis(
                    (right * Mathf.Cos(turn) + up * Mathf.Sin(turn)) * scale.X,
                    (-right * Mathf.Sin(turn) + up * Mathf.Cos(turn)) * scale.Y,
                    view.Z);
            }
            sprite.GlobalTransform = new Transform3D(basis, ToGodot(billboard.WorldPosition));
            used++;
        }
        // Sprites beyond this call's count stay pooled but hidden.
        for (int index = used; index < sprites.Count; index++) {
            sprites[index].Visible = false;
        }
    }

    /// <summary>
    /// Hides every sprite of the group but keeps them pooled for the next SetEffectBillboards; an
    /// unknown group is ignored.
    /// </summary>
    public void ClearEffectBillboards(string groupId) {
        if (!_billboards.TryGetValue(groupId, out List<Sprite3D> sprites)) {
            return;
        }
        foreach (Sprite3D sprite in sprites) {
            sprite.Visible = false;
        }
    }

    /// <summary>
    /// Decodes each RGBA8 image into an ImageTexture, storing it both in the returned Godot
    /// dictionary and in _fieldTextures under the same name, so an earlier texture of that name is
    /// replaced.
    /// </summary>
    private Dictionary BuildTextures(IReadOnlyDictionary<string, RasterImage> textures) {
        Dictionary result = new();
        foreach ((string name, RasterImage image) in textures) {
            using var gdImage = Image.CreateFromData(image.Width, image.Height, false, Image.Format.Rgba8, image.Pixels);
            ImageTexture texture = ImageTexture.CreateFromImage(gdImage);
            _fieldTextures[name] = texture;
            result[name] = texture;
        }
        return result;
    }

    /// <summary>
    /// Models with blocks keep each block's flags and surface groups; a model without blocks is
    /// wrapped as a single block of its plain surfaces with no flags key. Either way the result
    /// holds exactly one blocks key.
    /// </summary>
    private static Dictionary BuildModel(PortableModel model) {
        if (model.Blocks is { Count: > 0 } blocks) {
            Godot.Collections.Array gdBlocks = new();
            foreach (PortableModelBlock block in blocks) {
                Godot.Collections.Array groups = new();
                foreach (PortableSurface surface in block.Surfaces) {
                    groups.Add(BuildSurface(model.TexturePrefix, surface));
                }
                gdBlocks.Add(new Dictionary { ["groups"] = groups, ["flags"] = block.Flags });
            }
            return new Dictionary { ["blocks"] = gdBlocks };
        }
        Godot.Collections.Array surfaces = new();
        foreach (PortableSurface surface in model.Surfaces) {
            surfaces.Add(BuildSurface(model.TexturePrefix, surface));
        }
        return new Dictionary {
            ["blocks"] = new Godot.Collections.Array { new Dictionary { ["groups"] = surfaces } },
        };
    }

    /// <summary>
    /// Flattens one surface into packed float arrays: three floats per position and normal, two per
    /// UV, four per colour. Optional features are emitted only when present or non-default, and
    /// normal or light-normal arrays whose counts differ from the positions are left out rather
    /// than truncated.
    /// </summary>
    private static Dictionary BuildSurface(string texturePrefix, PortableSurface surface) {
        float[] positions = new float[surface.Positions.Length * 3];
        float[] uvs = new float[surface.Uvs.Length * 2];
        for (int i = 0; i < surface.Positions.Length; i++) {
            positions[i * 3] = surface.Positions[i].X;
            positions[i * 3 + 1] = surface.Positions[i].Y;
            positions[i * 3 + 2] = surface.Positions[i].Z;
        }
        for (int i = 0; i < surface.Uvs.Length; i++) {
            uvs[i * 2] = surface.Uvs[i].X;
            uvs[i * 2 + 1] = surface.Uvs[i].Y;
        }
        float colourPeak = 1f;
        float[] colours;
        if (surface.FloatColours is { Length: > 0 } floatColours) {
            // Over-bright colours of an unlit, unordered surface are scaled down by their peak,
            // which travels along as colour_peak.
            if (surface.LightNormals is null && surface.OrderCorners is null) {
                // Example: colours (2.0, 0.5, 1.0) and (0.4, 0.4, 0.4) give a peak of 2 and are
                // stored as (1.0, 0.25, 0.5) and (0.2, 0.2, 0.2) with colour_peak 2. The peak
                // starts at 1, so RGB values already at or below 1 are not scaled and no
                // colour_peak key is written.
                foreach (Vector4 c in floatColours) {
                    colourPeak = MathF.Max(colourPeak, MathF.Max(c.X, MathF.Max(c.Y, c.Z)));
                }
            }
            // Alpha is copied unscaled; surfaces with light normals or order corners keep a peak
            // of 1, so their floats pass through unchanged even above 1.
            colours = new float[floatColours.Length * 4];
            for (int i = 0; i < floatColours.Length; i++) {
                colours[i * 4] = floatColours[i].X / colourPeak;
                colours[i * 4 + 1] = floatColours[i].Y / colourPeak;
                colours[i * 4 + 2] = floatColours[i].Z / colourPeak;
                colours[i * 4 + 3] = floatColours[i].W;
            }
        } else {
            // Byte colours map 0..255 to 0..1, so 255 becomes 1.0 and 51 becomes 0.2.
            colours = new float[surface.Colours.Length * 4];
            for (int i = 0; i < surface.Colours.Length; i++) {
                colours[i * 4] = surface.Colours[i].Red / 255f;
                colours[i * 4 + 1] = surface.Colours[i].Green / 255f;
                colours[i * 4 + 2] = surface.Colours[i].Blue / 255f;
                colours[i * 4 + 3] = surface.Colours[i].Alpha / 255f;
            }
        }
        Dictionary result = new() {
            ["texture"] = surface.TextureName.Length == 0 ? "" : texturePrefix + surface.TextureName,
            ["blend"] = surface.Blend,
            ["opacity"] = surface.Opacity,
            ["unshaded"] = surface.Unlit || surface.Unshaded,
            ["vertices"] = positions,
            ["uv"] = uvs,
            ["colors"] = colours,
        };
        if (surface.Cull is not null) {
            result["cull"] = surface.Cull;
        }
        if (colourPeak > 1f) {
            result["colour_peak"] = colourPeak;
        }
        if (surface.DisplayColours) {
            result["vertex_color_srgb"] = true;
        }
        if (surface.SoftEdge is { } softEdge) {
            result["soft_edge"] = softEdge;
        }
        // Only the false case of Mipmapped and Fogged is written.
        if (!surface.Mipmapped) {
            result["mipmaps"] = false;
        }
        if (!surface.Fogged) {
            result["fog"] = false;
        }
        // Normals are emitted only when there is exactly one per position; a partial set is
        // dropped entirely.
        if (surface.Normals.Length != 0 && surface.Normals.Length == surface.Positions.Length) {
            float[] normals = new float[surface.Normals.Length * 3];
            for (int i = 0; i < surface.Normals.Length; i++) {
                Vector3 normal = surface.Normals[i];
                if (!float.IsFinite(normal.X) || !float.IsFinite(normal.Y) || !float.IsFinite(normal.Z)
                        || normal.LengthSquared() == 0f) {
                    // An unusable normal falls back to its triangle's face normal, or straight up.
                    int first = i / 3 * 3;
                    if (first + 2 < surface.Positions.Length) {
                        Vector3 face = Vector3.Cross(
                            surface.Positions[first + 1] - surface.Positions[first],
                            surface.Positions[first + 2] - surface.Positions[first]);
                        normal = float.IsFinite(face.X) && float.IsFinite(face.Y) && float.IsFinite(face.Z)
                                && face.LengthSquared() > 0f
                            ? Vector3.Normalize(face)
                            : Vector3.UnitY;
                    } else {
                        normal = Vector3.UnitY;
                    }
                }
                normals[i * 3] = normal.X;
                normals[i * 3 + 1] = normal.Y;
                normals[i * 3 + 2] = normal.Z;
            }
            result["normals"] = normals;
        }
        // Light normals follow the same one-per-position rule but are copied without repair.
        if (surface.LightNormals is { Length: > 0 } lightNormals && lightNormals.Length == surface.Positions.Length) {
            float[] values = new float[lightNormals.Length * 3];
            for (int i = 0; i < lightNormals.Length; i++) {
                values[i * 3] = lightNormals[i].X;
                values[i * 3 + 1] = lightNormals[i].Y;
                values[i * 3 + 2] = lightNormals[i].Z;
            }
            result["light_normals"] = values;
        }
        if (surface.LightDiffuse is { } diffuse) {
            result["light_diffuse"] = new[] { diffuse.X, diffuse.Y, diffuse.Z };
        }
        if (surface.LightSpecular is { } specular) {
            // Specular packs five floats: colour RGB, the power, then 1 or 0 for LightSpecularOwn.
            result["light_specular"] = new[] {
                specular.X, specular.Y, specular.Z, surface.LightSpecularPower, surface.LightSpecularOwn ? 1f : 0f,
            };
        }
        // Reflection is written only with a window and a positive strength; the window's four
        // components precede the strength.
        if (surface.ReflectionWindow is { } reflection && surface.ReflectionStrength > 0f) {
            result["light_reflection"] = new[] {
                reflection.X, reflection.Y, reflection.Z, reflection.W, surface.ReflectionStrength,
            };
        }
        if (surface.LightSet is not null) {
            result["light_set"] = surface.LightSet;
        }
        if (surface.DepthCue) {
            result["depth_cue"] = true;
        }
        if (surface.OrderCorners is { Length: > 0 } orderCorners) {
            result["order_corners"] = orderCorners;
        }
        if (surface.Billboard is not null) {
            result["billboard"] = surface.Billboard;
        }
        // Each morph becomes its own array of per-vertex offset triples; an empty morph list
        // writes no key.
        if (surface.Morphs is { Count: > 0 } morphs) {
            Godot.Collections.Array gdMorphs = new();
            foreach (Vector3[] morph in morphs) {
                Godot.Collections.Array offsets = new();
                foreach (Vector3 offset in morph) {
                    offsets.Add(new Godot.Collections.Array { offset.X, offset.Y, offset.Z });
                }
                gdMorphs.Add(offsets);
            }
            result["morphs"] = gdMorphs;
        }
        if (surface.Environment is { } environment) {
            // Environment normals are flattened like the surface normals but without any count
            // check or repair.
            float[] environmentNormals = new float[environment.Normals.Length * 3];
            for (int i = 0; i < environment.Normals.Length; i++) {
                environmentNormals[i * 3] = environment.Normals[i].X;
                environmentNormals[i * 3 + 1] = environment.Normals[i].Y;
                environmentNormals[i * 3 + 2] = environment.Normals[i].Z;
            }
            result["environment"] = new Dictionary {
                ["normals"] = environmentNormals,
                ["origin"] = environment.Origin,
                ["size"] = environment.Size,
                ["texels"] = new Godot.Collections.Array { environment.TexelWidth, environment.TexelHeight },
            };
        }
        // Weights are written only alongside a non-empty bone array and are passed through in
        // whatever layout they arrive.
        if (surface.Bones.Length != 0) {
            result["bones"] = surface.Bones;
            result["weights"] = surface.Weights;
        }
        return result;
    }

    /// <summary>
    /// Skeleton per actor, either bound by BindActorRig or found by FindSkeleton; entries can
    /// outlive their nodes, so readers check IsInstanceValid before use.
    /// </summary>
    private readonly Dictionary<string, Skeleton3D> _skeletons = new(StringComparer.Ordinal);
    /// <summary>
    /// Sprite pools for SetEffectBillboards, one list per group id.
    /// </summary>
    private readonly Dictionary<string, List<Sprite3D>> _billboards = new(StringComparer.Ordinal);
    /// <summary>
    /// Effect textures by name: filled by SetEffectBillboards and both RegisterTexture overloads,
    /// read by DrawTriangles and as the last fallback of ResolveScreenTexture.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _effectTextures = new(StringComparer.Ordinal);
    /// <summary>
    /// Field textures by name from LoadField, LoadModels, SetCharacter and ResolveScreenTexture;
    /// UpdateTexture can only change textures listed here.
    /// </summary>
    private readonly Dictionary<string, ImageTexture> _fieldTextures = new(StringComparer.Ordinal);
    /// <summary>
    /// Dialogue channels recorded as open, so SetDialogueBox opens each channel only once.
    /// </summary>
    private readonly HashSet<string> _openDialogues = new(StringComparer.Ordinal);
    /// <summary>
    /// Point lights by index, each parented to the field node.
    /// </summary>
    private readonly Dictionary<int, OmniLight3D> _pointLights = new();
    /// <summary>
    /// Glow lights by effect key; RemoveTriangles removes the entry with the same key.
    /// </summary>
    private readonly Dictionary<string, OmniLight3D> _effectLights = new(StringComparer.Ordinal);
    /// <summary>
    /// Shadow discs by actor id, parented to the field node.
    /// </summary>
    private readonly Dictionary<string, MeshInstance3D> _shadows = new(StringComparer.Ordinal);
    /// <summary>
    /// Range ellipsoids by key, reused across Show and Hide calls.
    /// </summary>
    private readonly Dictionary<string, WireframeEllipsoid> _ellipsoids = new(StringComparer.Ordinal);
    /// <summary>
    /// Floating labels with their remaining frame count and per-frame rise, advanced by
    /// StepFloatingTexts.
    /// </summary>
    private readonly List<(Label3D Label, int FramesLeft, float RisePerFrame)> _floatingTexts = new();
    /// <summary>
    /// Near-plane projectors per actor, created on first ProjectActorNear.
    /// </summary>
    private readonly Dictionary<string, RigNearProjector> _nearProjectors = new(StringComparer.Ordinal);
    /// <summary>
    /// Skeleton local transforms saved by the first AttachActorToBone and restored by
    /// DetachActorFromBone.
    /// </summary>
    private readonly Dictionary<string, Transform3D> _savedSkeletonSpaces = new(StringComparer.Ordinal);
    /// <summary>
    /// Current weapon and shield models per actor; each sits under a BoneAttachment3D named Weapon
    /// or Shield on the actor's skeleton, and a null member means that slot is empty.
    /// </summary>
    private readonly Dictionary<string, (Node3D Weapon, Node3D Shield)> _equipment = new(StringComparer.Ordinal);
    /// <summary>
    /// Culler for room faces near the camera; SetRoomNearFaces fills it and UpdateRoomNearFaces
    /// drives it.
    /// </summary>
    private readonly RoomNearFaceCuller _roomFaces = new();

    /// <summary>
    /// Loads a glTF file only to borrow its animations: clips from the first AnimationPlayer in the
    /// generated scene are copied into the actor's default, empty-named library, which is created
    /// if missing. Clip names already in the library are kept, so loading the same file twice adds
    /// nothing.
    /// </summary>
    public bool AddActorAnimationSet(string actorId, string gltfPath) {
        AnimationPlayer target = FindAnimationPlayer(actorId);
        if (target is null) {
            return false;
        }
        GltfDocument document = new();
        GltfState state = new();
        if (document.AppendFromFile(gltfPath, state) != Error.Ok) {
            return false;
        }
        if (document.GenerateScene(state) is not Node3D scene) {
            return false;
        }
        try {
            Godot.Collections.Array<Node> players = scene.FindChildren("*", nameof(AnimationPlayer));
            if (players is not { Count: > 0 } || players[0] is not AnimationPlayer source) {
                return false;
            }
            AnimationLibrary library = target.HasAnimationLibrary("")
                ? target.GetAnimationLibrary("")
                : new AnimationLibrary();
            if (!target.HasAnimationLibrary("")) {
                target.AddAnimationLibrary("", library);
            }
            foreach (string clipName in source.GetAnimationList()) {
                if (!library.HasAnimation(clipName)) {
                    library.AddAnimation(clipName, source.GetAnimation(clipName));
                }
            }
            return true;
        } finally {
            // The temporary scene never enters the tree, so it is freed directly.
            scene.Free();
        }
    }

    /// <summary>
    /// Clears the per-actor equipment, skeleton, projector and saved-space entries first, then
    /// removes the actor from the FieldScene and queues its node for freeing. Without a FieldScene,
    /// or for an unknown id, it returns false but those entries are still cleared.
    /// </summary>
    public bool RemoveActor(string actorId) {
        ClearActorEquipment(actorId);
        _skeletons.Remove(actorId);
        _nearProjectors.Remove(actorId);
        _savedSkeletonSpaces.Remove(actorId);
        if (_inner is FieldScene field && field.Actors.TryGetValue(actorId, out Node3D node)) {
            field.RemoveActor(actorId);
            if (GodotObject.IsInstanceValid(node)) {
                node.QueueFree();
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Replaces the weapon or shield on a named bone with a model generated from a glTF file. The
    /// previous item is freed through its parent attachment node and the slot cleared before
    /// loading, so any failure below leaves the slot empty; an empty path only detaches and returns
    /// true.
    /// </summary>
    public bool AttachActorEquipment(
            string actorId,
            string boneName,
            string gltfPath,
            bool shield,
            Matrix4x4 localTransform) {
        _equipment.TryGetValue(actorId, out (Node3D Weapon, Node3D Shield) slot);
        Node3D previous = shield ? slot.Shield : slot.Weapon;
        if (previous is not null) {
            // The model's parent is the BoneAttachment3D created below, so freeing that parent
            // frees the model with it.
            previous.GetParent()?.QueueFree();
        }
        // Only the slot being replaced is cleared; the other item stays recorded.
        slot = shield ? (slot.Weapon, null) : (null, slot.Shield);
        _equipment[actorId] = slot;
        if (string.IsNullOrEmpty(gltfPath)) {
            return true;
        }
        Skeleton3D skeleton = FindSkeleton(actorId);
        if (skeleton is null) {
            return false;
        }
        int index = skeleton.FindBone(boneName);
        if (index < 0) {
            return false;
        }
        GltfDocument document = new();
        GltfState state = new();
        if (document.AppendFromFile(gltfPath, state) != Error.Ok) {
            return false;
        }
        if (document.GenerateScene(state) is not Node3D model) {
            return false;
        }
        // Named Weapon or Shield so ActorWeaponBoneGlobalTransform, ActorWeaponReach and
        // SetActorWeaponGlow can find the weapon attachment by name under the skeleton.
        BoneAttachment3D attachment = new() {
            Name = shield ? "Shield" : "Weapon",
            BoneName = skeleton.GetBoneName(index),
        };
        skeleton.AddChild(attachment);
        // The local transform places the model relative to the bone it follows.
        model.Transform = ToGodotTransform(localTransform);
        attachment.AddChild(model);
        _equipment[actorId] = shield ? (slot.Weapon, model) : (model, slot.Shield);
        return true;
    }

    /// <summary>
    /// Compiled variant of AttachActorEquipment: the bone is given by index and the model comes
    /// from a cached artifact. An empty key, an empty artifact or a negative index only detaches
    /// and returns true; an index at or past the bone count returns false after the old item is
    /// already gone.
    /// </summary>
    public bool AttachCompiledEquipment(string actorId, int boneIndex, string cacheKey,
        byte[] artifact, bool shield, Matrix4x4 localTransform, bool visible = true) {
        _equipment.TryGetValue(actorId, out var slot);
        var previous = shield ? slot.Shield : slot.Weapon;
        previous?.GetParent()?.QueueFree();
        slot = shield ? (slot.Weapon, null) : (null, slot.Shield);
        _equipment[actorId] = slot;
        if (string.IsNullOrEmpty(cacheKey) || artifact.Length == 0 || boneIndex < 0) return true;
        var skeleton = FindSkeleton(actorId);
        if (skeleton is null || boneIndex >= skeleton.GetBoneCount()) return false;
        // The lazily created backend is shared with SpawnCompiledModel.
        _modelsBackend ??= new GodotAssetBackend();
        var model = _modelsBackend.InstantiateModel(cacheKey, artifact);
        CharacterQuality.Apply(model, -1);
        var attachment = new BoneAttachment3D {
            Name = shield ? "Shield" : "Weapon",
            BoneName = skeleton.GetBoneName(boneIndex),
        };
        skeleton.AddChild(attachment);
        model.Transform = ToGodotTransform(localTransform);
        // Visibility is set before attaching, so a hidden item never shows for a frame;
        // SetActorEquipmentVisible can change it later.
        model.Visible = visible;
        attachment.AddChild(model);
        _equipment[actorId] = shield ? (slot.Weapon, model) : (model, slot.Shield);
        return true;
    }

    /// <summary>Shows or hides the weapon and the shield independently.</summary>
    public void SetActorEquipmentVisible(string actorId, bool weaponVisible, bool shieldVisible) {
        // Nothing happens for an actor with no recorded equipment, and freed items are skipped.
        if (!_equipment.TryGetValue(actorId, out (Node3D Weapon, Node3D Shield) slot)) {
            return;
        }
        if (slot.Weapon is not null && GodotObject.IsInstanceValid(slot.Weapon)) {
            slot.Weapon.Visible = weaponVisible;
        }
        if (slot.Shield is not null && GodotObject.IsInstanceValid(slot.Shield)) {
            slot.Shield.Visible = shieldVisible;
        }
    }

    /// <summary>
    /// Drops only the bookkeeping; the attachment nodes are not freed here.
    /// </summary>
    public void ClearActorEquipment(string actorId) {
        // RemoveActor frees the actor node and the attachments with it.
        _equipment.Remove(actorId);
    }

    /// <summary>
    /// Sets AlbedoColor on every BaseMaterial3D stored on the meshes of all MeshInstance3D
    /// descendants, with tinted false resetting them to white. The change lands on the mesh
    /// resources' own materials, not on per-instance overrides.
    /// </summary>
    public void SetActorTint(string actorId, Vector3 color, bool tinted) {
        if (!_inner.Actors.TryGetValue(actorId, out Node3D node) || !GodotObject.IsInstanceValid(node)) {
            return;
        }
        Godot.Color tint = new(color.X, color.Y, color.Z, 1f);
        foreach (Node child in node.FindChildren("*", nameof(MeshInstance3D))) {
            if (child is not MeshInstance3D mesh || mesh.Mesh is null) {
                continue;
            }
            for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++) {
                if (mesh.Mesh.SurfaceGetMaterial(surface) is BaseMaterial3D material) {
                    material.AlbedoColor = tinted ? tint : Godot.Colors.White;
                }
            }
        }
    }

    public void SetActorLight(string actorId, Vector3 color) {
        // The field applies it as the actor light; without a field it falls back to the material tint.
        if (_field is not null) {
            _field.SetActorLight(actorId, new Godot.Color(color.X, color.Y, color.Z, 1f));
            return;
        }
        SetActorTint(actorId, color, true);
    }

    /// <summary>
    /// Only a FieldScene draws sloped shadows; the world matrix is converted with the same
    /// row-to-axis mapping as ActorWorldMatrix.
    /// </summary>
    public void PlaceSlopedActorShadow(string actorId, Matrix4x4 worldTransform, float alpha, bool visible) {
        if (_inner is FieldScene field) {
            field.PlaceActorShadow(actorId, ToGodotTransform(worldTransform), alpha, visible);
        }
    }

    /// <summary>
    /// Dimming sets one fixed bluish colour as the field light and undimming sets white; excluded
    /// actors are passed on as given.
    /// </summary>
    public void SetRoomDim(bool dim, IEnumerable<string> excludeActors = null) {
        if (_inner is FieldScene field) {
            field.SetFieldLight(dim ? new Godot.Color(0.25f, 0.27f, 0.53f, 1f) : Godot.Colors.White, excludeActors);
        }
    }

    /// <summary>
    /// Like the other FieldScene-only forwards here, the call does nothing on other presentations.
    /// </summary>
    public void SetFieldNearCut(float pixelCut) {
        if (_inner is FieldScene field) {
            field.SetFieldNearCut(pixelCut);
        }
    }

    public void SetModelOrder(string actorId, bool depthOrder) {
        if (_inner is FieldScene field) {
            // True orders by world depth; false gives the ordering table's average-depth screen order.
            field.SetModelOrder(actorId, depthOrder ? ModelOrder.Depth : ModelOrder.Average);
        }
    }

    /// <summary>
    /// Rebuilds the culler's registrations from scratch on each call. An actor is registered only
    /// if its first child is a MeshInstance3D holding an ArrayMesh without blend shapes; any other
    /// actor's faces are silently skipped.
    /// </summary>
    public void SetRoomNearFaces(IReadOnlyList<(string Actor, int[][] Faces)> roomFaces) {
        _roomFaces.Clear();
        foreach ((string actorId, int[][] faces) in roomFaces) {
            if (!_inner.Actors.TryGetValue(actorId, out Node3D node)) {
                continue;
            }
            if (node.GetChildCount() == 0 || node.GetChild(0) is not MeshInstance3D instance) {
                continue;
            }
            if (instance.Mesh is not ArrayMesh source || source.GetBlendShapeCount() > 0) {
                continue;
            }
            _roomFaces.Register(instance, source, faces);
        }
    }

    /// <summary>
    /// Does nothing without a camera; the two callbacks reach the culler through lambdas that call
    /// the caller's functions unchanged.
    /// </summary>
    public void UpdateRoomNearFaces(float projection, float far, float near, float unitsPerMetre,
            bool firstPerson, Func<Vector3, float, float, float, (Vector2, Vector3)> project,
            Func<Vector2, Vector2, Vector2, bool> gpuDrops) {
        Camera3D camera = _inner.Camera;
        if (camera is null) {
            return; // headless presentation
        }
        _roomFaces.Update(camera, projection, far, near, unitsPerMetre, firstPerson,
            (v, p, l, n) => project(v, p, l, n), (a, b, c) => gpuDrops(a, b, c));
    }

    public void ClearScreenPictures() {
        if (_inner is FieldScene field) {
            field.ClearScreenPictures();
        }
    }

    public void StopCameraPoints() {
        if (_inner is FieldScene field) {
            field.StopCameraPoints();
        }
    }

    public void SetCameraAnchor(string actorId) {
        if (_inner is FieldScene field) {
            field.SetCameraAnchor(actorId);
        }
    }

    /// <summary>
    /// Empty string, not null, when there is no FieldScene or it reports no anchor.
    /// </summary>
    public string CameraAnchor => (_inner as FieldScene)?.CameraAnchor ?? "";

    public void ResetPhysicsInterpolation() {
        if (_inner is FieldScene field) {
            field.ResetPhysicsInterpolation();
        }
    }

    /// <summary>
    /// Builds an OrderingTable from a compact argument list, with a screen rectangle 2,097,152
    /// units wide centred on the origin, float.MaxValue for the lateral value, back-face culling
    /// off, a default touch rect, and lastEntry truncated to int (255.9 gives 255). Returns true
    /// whenever a FieldScene exists, changed or not.
    /// </summary>
    public bool SetOrderingTable(float unitScale, float nearBias, float farBias, float actorBias,
            int subdivisions, float nearClip, float lastEntry) {
        if (_inner is not FieldScene field) {
            return false;
        }
        var table = new OrderingTable(unitScale, nearBias, farBias, actorBias, subdivisions, nearClip,
            new Godot.Rect2(-1048576f, -1048576f, 2097152f, 2097152f),
            float.MaxValue, false, (int)lastEntry, default);
        // Re-applying an identical table would re-route every surface for no change.
        if (field.OrderingTable != table) {
            field.SetOrderingTable(table);
        }
        return true;
    }

    /// <summary>
    /// Component-wise copies between System.Numerics and Godot vectors, here and in FromGodot; no
    /// axis or handedness change.
    /// </summary>
    private static Godot.Vector3 ToGodot(Vector3 v) {
        return new Godot.Vector3(v.X, v.Y, v.Z);
    }

    private static Vector3 FromGodot(Godot.Vector3 v) {
        return new Vector3(v.X, v.Y, v.Z);
    }

    /// <summary>
    /// Byte channels are divided by 255: 255 becomes 1.0 and 128 about 0.502.
    /// </summary>
    private static Godot.Color ToGodot(Rgba32 c) {
        return new Godot.Color(c.Red / 255f, c.Green / 255f, c.Blue / 255f, c.Alpha / 255f);
    }

    /// <summary>
    /// Each of the first three matrix rows becomes one Godot basis axis and the fourth row the
    /// origin; the fourth column is ignored, so any perspective part of the matrix is dropped.
    /// </summary>
    private static Godot.Transform3D ToGodotTransform(Matrix4x4 m) {
        return new Godot.Transform3D(
            new Godot.Basis(
                new Godot.Vector3(m.M11, m.M12, m.M13),
                new Godot.Vector3(m.M21, m.M22, m.M23),
                new Godot.Vector3(m.M31, m.M32, m.M33)),
            new Godot.Vector3(m.M41, m.M42, m.M43));
    }

    /// <summary>
    /// Inverse layout of ToGodotTransform, with 0, 0, 0, 1 written into the fourth column.
    /// </summary>
    private static Matrix4x4 FromGodotTransform(Godot.Transform3D t) {
        return new Matrix4x4(
            t.Basis.X.X, t.Basis.X.Y, t.Basis.X.Z, 0f,
            t.Basis.Y.X, t.Basis.Y.Y, t.Basis.Y.Z, 0f,
            t.Basis.Z.X, t.Basis.Z.Y, t.Basis.Z.Z, 0f,
            t.Origin.X, t.Origin.Y, t.Origin.Z, 1f);
    }

    /// <summary>
    /// One OmniLight3D per index under the field node, created on first use and recreated if freed
    /// or moved to another parent. Range, attenuation, position and opaque colour are reassigned on
    /// every call, so the creation values are only initial.
    /// </summary>
    public void SetPointLight(int index, Vector3 position, Vector3 color, float range = 40f, float attenuation = 1f) {
        if (!GodotObject.IsInstanceValid(_inner.Node)) {
            return; // headless presentation
        }
        if (!_pointLights.TryGetValue(index, out OmniLight3D light) || !GodotObject.IsInstanceValid(light) || light.GetParent() != _inner.Node) {
            // Created at the field root.
            light = new OmniLight3D {
                Name = $"PointLight{index}",
                OmniRange = range,
                OmniAttenuation = attenuation,
            };
            _inner.Node.AddChild(light);
            _pointLights[index] = light;
        }
        light.OmniRange = range;
        light.OmniAttenuation = attenuation;
        light.Position = ToGodot(position);
        light.LightColor = new Color(color.X, color.Y, color.Z, 1f);
    }

    /// <summary>
    /// Queues every pooled light for freeing and empties the table, so the next SetPointLight
    /// recreates them.
    /// </summary>
    public void ClearPointLights() {
        foreach (OmniLight3D light in _pointLights.Values) {
            if (GodotObject.IsInstanceValid(light)) {
                light.QueueFree();
            }
        }
        _pointLights.Clear();
    }

    /// <summary>
    /// One disc per actor under the field node. Radius and alpha are fixed when the disc is
    /// created; later calls only move it and toggle its visibility.
    /// </summary>
    public void SetActorShadow(string actorId, Vector3 position, bool visible, float radius = 0.42f, float alpha = 0.35f) {
        if (!GodotObject.IsInstanceValid(_inner.Node)) {
            return; // headless presentation
        }
        if (!_shadows.TryGetValue(actorId, out MeshInstance3D shadow) || !GodotObject.IsInstanceValid(shadow) || shadow.GetParent() != _inner.Node) {
            // The actor's shadow: a thin, translucent black, unshaded disc.
            StandardMaterial3D material = new() {
                AlbedoColor = new Color(0f, 0f, 0f, alpha),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            };
            shadow = new MeshInstance3D {
                Name = "Shadow_" + actorId,
                Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = 0.01f, RadialSegments = 12 },
                MaterialOverride = material,
            };
            _inner.Node.AddChild(shadow);
            _shadows[actorId] = shadow;
        }
        shadow.Position = ToGodot(position);
        shadow.Visible = visible;
    }

    /// <summary>
    /// Queues every disc for freeing and empties the table, so the next SetActorShadow builds new
    /// discs with its current radius and alpha.
    /// </summary>
    public void ClearActorShadows() {
        foreach (MeshInstance3D shadow in _shadows.Values) {
            if (GodotObject.IsInstanceValid(shadow)) {
                shadow.QueueFree();
            }
        }
        _shadows.Clear();
    }

    /// <summary>
    /// Without a FieldScene the rate reads as 60 and writes are ignored.
    /// </summary>
    public float PresentationHz {
        get => (float)(_field?.PresentationHz ?? 60d);
        set { if (_field is not null) { _field.PresentationHz = value; } }
    }

    /// <summary>
    /// Without a FieldScene physics processing reads as off and the setter does nothing.
    /// </summary>
    public bool PhysicsProcessing {
        get => _field?.IsPhysicsProcessing() ?? false;
        set => _field?.SetPhysicsProcess(value);
    }

    /// <summary>
    /// Before each field advance, makes sure the character light exists, is valid and is in the
    /// tree, recreating it under the field geometry otherwise, then has it follow the camera and
    /// environment.
    /// </summary>
    public void AdvancePresentation() {
        if (_field is not null) {
            if (_characterLight is null || !GodotObject.IsInstanceValid(_characterLight)
                    || !_characterLight.IsInsideTree()) {
                _characterLight = Models.CharacterQuality.Light(_field.Geometry);
            }
            Models.CharacterQuality.Follow(_characterLight,
                _field.Camera, _field.FieldEnvironment);
        }
        _field?.AdvancePresentation();
    }

    /// <summary>
    /// Created lazily by AdvancePresentation; a freed or detached light is simply replaced there.
    /// </summary>
    private DirectionalLight3D _characterLight;

    public void CommitPresentationFrame() {
        _field?.CommitPresentationFrame();
    }

    public bool SetAffineTextures(int gridX, int gridY) =>
        _field is not null && _field.SetAffineTextures(new Godot.Vector2I(gridX, gridY)) == Error.Ok;

    /// <summary>
    /// With no FieldScene the call yields null, and null == Error.Ok is false, so these one-line
    /// forwards return false instead of throwing; the same holds for every member below written as
    /// _field?.X(...) == Error.Ok.
    /// </summary>
    public bool SetColourDepth(int bits) => _field?.SetColourDepth(bits) == Error.Ok;

    /// <summary>
    /// A null table is passed as null; both rectangles map X, Y, Z, W to position and size.
    /// </summary>
    public bool SetOrderingTable(PortableOrderingTable? table) =>
        _field is not null && _field.SetOrderingTable(table is { } t
            ? new OrderingTable(t.DepthPerUnit, t.Weight3, t.Weight4, t.ExtremeWeight, t.OrderPerEntry,
                t.EntryDepth, new Godot.Rect2(t.ScreenRect.X, t.ScreenRect.Y, t.ScreenRect.Z, t.ScreenRect.W),
                t.Lateral, t.CullBackFaces, t.LastEntry,
                new Godot.Rect2(t.TouchRect.X, t.TouchRect.Y, t.TouchRect.Z, t.TouchRect.W))
            : null) == Error.Ok;

    /// <summary>
    /// Near and far cue colours are opaque; a null cue is passed as null.
    /// </summary>
    public bool SetModelDepthCue(PortableModelDepthCue? cue) =>
        _field?.SetModelDepthCue(cue is { } c ? new ModelDepthCue(
            new Godot.Color(c.Near.X, c.Near.Y, c.Near.Z, 1f),
            new Godot.Color(c.Far.X, c.Far.Y, c.Far.Z, 1f),
            c.Bias, c.Scale) : null) == Error.Ok;

    /// <summary>
    /// Null clears the vertex light for the named set, empty by default. Directions and colours are
    /// converted into separate arrays of their own lengths; their counts are not matched here.
    /// </summary>
    public bool SetVertexLight(PortableVertexLight light, string set = "") {
        if (_field is null) {
            return false;
        }
        if (light is null) {
            return _field.SetVertexLight(null, set) == Error.Ok;
        }
        var directions = new Godot.Vector3[light.Directions.Count];
        for (int i = 0; i < directions.Length; i++) {
            directions[i] = ToGodot(light.Directions[i]);
        }
        var colours = new Godot.Vector3[light.Colours.Count];
        for (int i = 0; i < colours.Length; i++) {
            colours[i] = ToGodot(light.Colours[i]);
        }
        return _field.SetVertexLight(new VertexLight(
            ToGodot(light.Ambient), directions, colours,
            light.NormalStep, light.ShadeStep, light.Limit), set) == Error.Ok;
    }

    /// <summary>
    /// Null entries within the list stay null, so every converted group keeps the list position it
    /// had in the caller's list.
    /// </summary>
    public bool SetModelVertexColours(string actorId, IReadOnlyList<Vector4[]> colours, bool unshaded = false) {
        if (_field is null) {
            return false;
        }
        if (colours is null) {
            return _field.SetModelVertexColours(actorId, null, unshaded) == Error.Ok;
        }
        var converted = new List<Color[]>(colours.Count);
        foreach (Vector4[] group in colours) {
            if (group is null) {
                converted.Add(null);
                continue;
            }
            var values = new Color[group.Length];
            for (int i = 0; i < group.Length; i++) {
                values[i] = new Color(group[i].X, group[i].Y, group[i].Z, group[i].W);
            }
            converted.Add(values);
        }
        return _field.SetModelVertexColours(actorId, converted, unshaded) == Error.Ok;
    }

    public bool SetGeometryTint(int weight, int ticks) =>
        _field?.SetGeometryTint(weight, ticks) == Error.Ok;

    /// <summary>
    /// Only names already in _fieldTextures can be updated; unknown names are ignored. The image
    /// must match the registered texture's size and format, as ImageTexture.Update expects;
    /// ResolveScreenTexture is the path that replaces a texture of a different size.
    /// </summary>
    public void UpdateTexture(string textureName, RasterImage image) {
        if (!_fieldTextures.TryGetValue(textureName, out var texture)) {
            return;
        }
        using var image2D = Image.CreateFromData(image.Width, image.Height, false, Image.Format.Rgba8, image.Pixels);
        texture.Update(image2D);
    }

    public bool SetActorPosition(string actorId, Vector3 position, bool relative = false) =>
        _field?.SetActorPosition(actorId, ToGodot(position), relative) == Error.Ok;

    public bool SetActorScale(string actorId, Vector3 scale) =>
        _field?.SetActorScale(actorId, ToGodot(scale)) == Error.Ok;

    /// <summary>
    /// The axis integer is cast straight to Godot's Vector3.Axis, where 0, 1 and 2 are X, Y and Z.
    /// </summary>
    public bool SetActorModelRotation(string actorId, int axis, float radians) =>
        _field?.SetActorModelRotation(actorId, (Godot.Vector3.Axis)axis, radians) == Error.Ok;

    public bool SetActorAnimation(string actorId, string animation, bool defaultForIdle = false) =>
        _field?.SetActorAnimation(actorId, animation, defaultForIdle) == Error.Ok;

    /// <summary>
    /// The input axis is copied unchanged; speed scale and locomotion name go through as given.
    /// </summary>
    public bool SetActorControlInput(string actorId, Vector2 axis, bool jump = false,
            float speedScale = 1f, string locomotion = null) =>
        _field?.SetActorControlInput(actorId, new Godot.Vector2(axis.X, axis.Y), jump,
            speedScale, locomotion) == Error.Ok;

    /// <summary>
    /// The physics record is unpacked into separate arguments in a fixed order.
    /// </summary>
    public bool SetActorPhysics(string actorId, PortableActorPhysics p) =>
        _field?.SetActorPhysics(actorId, p.Ground, p.Elevation, p.Walkmesh, p.Collision,
            p.MovementClass, p.Restitution) == Error.Ok;

    public bool SetActorSpeed(string actorId, float speed) =>
        _field?.SetActorSpeed(actorId, speed) == Error.Ok;

    /// <summary>
    /// Byte-colour overload; unlike the Vector3 overload above, it has no tint fallback when the
    /// FieldScene is missing.
    /// </summary>
    public bool SetActorLight(string actorId, Rgba32 light) =>
        _field?.SetActorLight(actorId, ToGodot(light)) == Error.Ok;

    public bool SetActorColour(string actorId, Vector4 colour) =>
        _field?.SetActorColour(
            actorId,
            new Godot.Color(colour.X, colour.Y, colour.Z, colour.W)) == Error.Ok;

    public bool SetFieldLight(Rgba32 light, IEnumerable<string> keepLit = null) =>
        _field?.SetFieldLight(ToGodot(light), keepLit) == Error.Ok;

    public bool ParentActor(string actorId, string parentId, string anchorName = "") =>
        _field?.ParentActor(actorId, parentId, anchorName) == Error.Ok;

    public bool SetActorCameraSpace(string actorId, bool enabled) =>
        _field?.SetActorCameraSpace(actorId, enabled) == Error.Ok;

    /// <summary>
    /// Converts a portable character bank into the loose dictionary CharacterAsset.Load reads, with
    /// numbers as double or long. Frames are keyed by their list index as a string, textures share
    /// those keys, and clip steps refer to frames by that index. On load failure the asset is
    /// disposed and false returned; otherwise it goes to the field.
    /// </summary>
    public bool SetCharacter(string actorId, PortableCharacterBank bank,
            IReadOnlyDictionary<string, RasterImage> images, bool preservePresentation = false) {
        if (_field is null) {
            return false;
        }
        var frames = new Dictionary<string, object>(bank.Frames.Count);
        var frameIndices = new Dictionary<string, int>(bank.Frames.Count, StringComparer.Ordinal);
        var frameList = new PortableCharacterFrame[bank.Frames.Count];
        var imageTextures = new Dictionary<string, Texture2D>(images.Count, StringComparer.Ordinal);
        // Every image becomes a texture registered in _fieldTextures under its name, replacing an
        // earlier texture of that name.
        foreach ((string imageName, RasterImage image) in images) {
            using var gdImage = Image.CreateFromData(image.Width, image.Height, false, Image.Format.Rgba8, image.Pixels);
            ImageTexture texture = ImageTexture.CreateFromImage(gdImage);
            _fieldTextures[imageName] = texture;
            imageTextures[imageName] = texture;
        }
        var textures = new Dictionary<string, Texture2D>(bank.Frames.Count, StringComparer.Ordinal);
        for (int index = 0; index < bank.Frames.Count; index++) {
            PortableCharacterFrame frame = bank.Frames[index];
            string key = index.ToString(CultureInfo.InvariantCulture);
            // If two frames share an Id, the later index wins for clip lookups; both stay in the
            // frames table.
            frameIndices[frame.Id] = index;
            frameList[index] = frame;
            var entry = new Dictionary<string, object> {
                ["offset"] = new List<object> { (double)frame.Origin.X, (double)frame.Origin.Y },
                ["size"] = new List<object> { (double)frame.Size.X, (double)frame.Size.Y },
            };
            if (frame.Anchors is { Count: > 0 } anchors) {
                var gdAnchors = new List<object>(anchors.Count);
                foreach (Vector2 anchor in anchors) {
                    gdAnchors.Add(new List<object> { (double)anchor.X, (double)anchor.Y });
                }
                entry["anchors"] = gdAnchors;
            }
            frames[key] = entry;
            // A frame whose image is missing gets no texture entry but keeps its geometry entry.
            if (imageTextures.TryGetValue(frame.ImageName, out Texture2D texture)) {
                textures[key] = texture;
            }
        }
        var animations = new Dictionary<string, object>(bank.Clips.Count, StringComparer.Ordinal);
        var loops = new Dictionary<string, object>(bank.Clips.Count, StringComparer.Ordinal);
        var loopStarts = new Dictionary<string, object>(StringComparer.Ordinal);
        var instant = new List<object>();
        foreach (PortableCharacterClip clip in bank.Clips) {
            // Steps naming an unknown frame are skipped.
            var animationFrames = new List<object>(clip.Frames.Count);
            int animationTicks = 0;
            for (int i = 0; i < clip.Frames.Count; i++) {
                if (!frameIndices.TryGetValue(clip.Frames[i], out int frameIndex)) {
                    continue;
                }
                PortableCharacterFrame step = frameList[frameIndex];
                // Durations below 1 become 1 and missing durations default to 1: frames [a, b, c]
                // with durations [4, 0] give ticks 4, 1 and 1, a total of 6. Skipped unknown
                // frames add no ticks.
                int ticks = i < clip.Durations.Count ? Math.Max(1, clip.Durations[i]) : 1;
                animationTicks += ticks;
                var gdFrame = new Dictionary<string, object> {
                    ["frame"] = (long)frameIndex,
                    ["ticks"] = (long)ticks,
                };
                if (step.FlipH) {
                    gdFrame["flip_x"] = true;
                }
                if (step.FlipV) {
                    gdFrame["flip_y"] = true;
                }
                animationFrames.Add(gdFrame);
            }
            // A clip with no known frames is dropped entirely.
            if (animationFrames.Count == 0) {
                continue;
            }
            // A single-view clip is registered once per heading as "<name>.<heading>".
            if (clip.Views <= 1) {
                // Five heading names share one frame list: walk becomes walk.0 to walk.4, each
                // with the same loop flag, loop start and instant setting.
                for (int side = 0; side < 5; side++) {
                    string name = clip.Name + "." + side.ToString(CultureInfo.InvariantCulture);
                    animations[name] = animationFrames;
                    loops[name] = clip.Loop;
                    // A loop start is kept only strictly inside the clip: with 6 total ticks,
                    // LoopFrom 3 is written while 0 or 6 is not; the multi-view branch below
                    // applies the same test.
                    bool plain = clip.LoopFrom <= 0 || clip.LoopFrom >= animationTicks;
                    if (!plain) {
                        loopStarts[name] = (long)clip.LoopFrom;
                    }
                    if (clip.Instant) {
                        instant.Add(name);
                    }
                }
            } else {
                animations[clip.Name] = animationFrames;
                loops[clip.Name] = clip.Loop;
                if (clip.LoopFrom > 0 && clip.LoopFrom < animationTicks) {
                    loopStarts[clip.Name] = (long)clip.LoopFrom;
                }
                if (clip.Instant) {
                    instant.Add(clip.Name);
                }
            }
        }
        var document = new Dictionary<string, object> {
            ["schema"] = 1L,
            ["pixel_size"] = (double)bank.PixelSize,
            ["animation_hz"] = (double)bank.AnimationHz,
            ["ground_origin"] = bank.GroundOrigin,
            ["camera_facing"] = bank.CameraFacing,
            ["frames"] = frames,
            ["animations"] = animations,
            ["loops"] = loops,
            ["loop_starts"] = loopStarts,
            ["instant_animations"] = instant,
        };
        if (bank.AnchorDepthBias is { } anchorBias) {
            document["anchor_depth_bias"] = (double)anchorBias;
        }
        if (CharacterAsset.Load(document, textures, _field.PresentationHz, out CharacterAsset asset,
                bank.Prefix) != Error.Ok) {
            asset.Dispose();
            return false;
        }
        return _field.SetCharacter(actorId, asset, preservePresentation) == Error.Ok;
    }

    public bool SetCharacterVisibility(string actorId, bool visible) =>
        _field?.SetCharacterVisibility(actorId, visible) == Error.Ok;

    public bool SetCharacterScreenDrawn(string actorId, bool screenDrawn) =>
        _field?.SetCharacterScreenDrawn(actorId, screenDrawn) == Error.Ok;

    /// <summary>
    /// Copies the style fields one to one; tint channels and opacity are set only when a tint is
    /// given, and the second tint carries no opacity.
    /// </summary>
    public bool ApplySpriteStyle(string actorId, PortableSpriteStyle s) {
        if (_field is null) {
            return false;
        }
        SpriteStyle style = new SpriteStyle {
            Blend = s.Blend,
            Scale = s.Scale,
            Angle = s.Angle,
            AngleX = s.AngleX,
            AngleY = s.AngleY,
            Pivot = s.Pivot is { } pivot ? new Godot.Vector2(pivot.X, pivot.Y) : null,
            TransformMirror = s.TransformMirror,
            TintBypass = s.TintBypass,
            WorldSpace = s.WorldSpace,
            ScaleBeforeRotation = s.ScaleBeforeRotation,
            RepeatX = s.RepeatX,
            RenderPriority = s.RenderPriority,
            DrawLayers = s.DrawLayers,
            FacingFromHeading = s.FacingFromHeading,
            FacingFromActor = s.FacingFromActor,
            DepthFromActor = s.DepthFromActor,
            MotionLineToActor = s.MotionLineToActor,
        };
        if (s.Tint is { } tint) {
            style.Red = tint.X;
            style.Green = tint.Y;
            style.Blue = tint.Z;
            style.Opacity = tint.W;
        }
        if (s.SecondTint is { } second) {
            style.SecondRed = second.X;
            style.SecondGreen = second.Y;
            style.SecondBlue = second.Z;
        }
        return _field.ApplySpriteStyle(actorId, style) == Error.Ok;
    }

    public bool SetSpriteClip(string actorId, int side, float height) =>
        _field?.SetSpriteClip(actorId, side, height) == Error.Ok;

    /// <summary>
    /// A drawing without a size reports 0 by 0, and the last constructor argument is written as 1.
    /// </summary>
    public PortablePresentedDrawing? GetPresentedActorDrawing(string actorId) {
        CharacterDrawing drawing = _field?.GetPresentedActorDrawing(actorId);
        if (drawing is null) {
            return null;
        }
        Godot.Vector2 size = drawing.Size ?? Godot.Vector2.Zero;
        return new PortablePresentedDrawing(drawing.Id, size.X, size.Y,
            new Vector2(drawing.Offset.X, drawing.Offset.Y), 1);
    }

    /// <summary>
    /// On failure the offset is zero and false is returned, with or without a FieldScene.
    /// </summary>
    public bool TryGetDrawingAnchor(string actorId, int index, out Vector3 offset) {
        if (_field is not null && _field.TryGetDrawingAnchor(actorId, index, out Godot.Vector3 raw)) {
            offset = FromGodot(raw);
            return true;
        }
        offset = Vector3.Zero;
        return false;
    }

    public void UpdateCharacterDirection(string actorId, bool walking, float? requestedHeading = null,
            string locomotion = null) =>
        _field?.UpdateCharacterDirection(actorId, walking, requestedHeading, locomotion);

    /// <summary>
    /// The portable order is cast by numeric value, so both enums must keep matching values.
    /// </summary>
    public bool SetModelOrder(string actorId, PortableModelOrder order,
            Vector2? layer = null) =>
        _field?.SetModelOrder(actorId, (ModelOrder)order,
            layer is { } value ? new Godot.Vector2(value.X, value.Y) : null) == Error.Ok;

    /// <summary>
    /// A null bound clears it; otherwise the centre is converted and the margin copied as an X/Y
    /// pair.
    /// </summary>
    public bool SetModelScreenBound(string actorId, PortableModelScreenBound? bound) =>
        _field?.SetModelScreenBound(actorId, bound is { } v
            ? new ModelScreenBound(ToGodot(v.Centre), v.HalfSize,
                new Godot.Vector2(v.Margin.X, v.Margin.Y), v.NearestDepth)
            : null) == Error.Ok;

    public bool SetRigLight(string actorId, Rgba32 tint, Vector3? back = null) =>
        _field?.SetRigLight(actorId, ToGodot(tint), back is { } value ? ToGodot(value) : null) == Error.Ok;

    public bool SetActorSpecular(string actorId, float strength) =>
        _field?.SetActorSpecular(actorId, strength) == Error.Ok;

    public bool SetActorVertexLight(string actorId, PortableVertexLight light) {
        if (_field is null) {
            return false;
        }
        if (light is null) {
            return _field.SetActorVertexLight(actorId, null) == Error.Ok;
        }
        var directions = new Godot.Vector3[light.Directions.Count];
        for (int i = 0; i < directions.Length; i++) {
            directions[i] = ToGodot(light.Directions[i]);
        }
        var colours = new Godot.Vector3[light.Colours.Count];
        for (int i = 0; i < colours.Length; i++) {
            colours[i] = ToGodot(light.Colours[i]);
        }
        return _field.SetActorVertexLight(actorId, new VertexLight(
            ToGodot(light.Ambient), directions, colours,
            light.NormalStep, light.ShadeStep, light.Limit)) == Error.Ok;
    }

    public float GetRigDrawingHeight(string actorId) =>
        _field?.GetRigDrawingHeight(actorId) ?? 0f;

    /// <summary>
    /// The base is cast through byte to GeometryTintBase, so the two enums must share numeric
    /// values.
    /// </summary>
    public bool SetGeometryTintOffset(PortableGeometryTintOffset? offset) =>
        _field?.SetGeometryTintOffset(offset is { } o
            ? new GeometryTintOffset((GeometryTintBase)(byte)o.Base, o.Red, o.Green, o.Blue, o.Unit, o.Ceiling)
            : null) == Error.Ok;

    public bool SetCameraView(Vector3 eye, Vector3 target) =>
        _field?.SetCameraView(ToGodot(eye), ToGodot(target)) == Error.Ok;

    /// <summary>
    /// Defaults turn the orbit in quarter-pi steps over 8 ticks.
    /// </summary>
    public bool SetCameraOrbitControl(bool enabled, float step = MathF.PI / 4f, int ticks = 8) =>
        _field?.SetCameraOrbitControl(enabled, step, ticks) == Error.Ok;

    public bool SnapCamera(CameraPart component, Vector3 destination) =>
        _field?.SnapCamera(component, ToGodot(destination)) == Error.Ok;

    /// <summary>
    /// Returns the first background layer whose Resource equals the id exactly by ordinal
    /// comparison; null without a FieldScene or on no match.
    /// </summary>
    private BackgroundLayer FindBackgroundLayer(string resourceId) {
        if (_field is null) {
            return null;
        }
        foreach (BackgroundLayer layer in _field.BackgroundLayers) {
            if (string.Equals(layer.Resource, resourceId, StringComparison.Ordinal)) {
                return layer;
            }
        }
        return null;
    }

    /// <summary>
    /// Toggles the layer's view node directly; a layer without a view reports false.
    /// </summary>
    public bool SetBackgroundLayerEnabled(string resourceId, bool enabled) {
        BackgroundLayer layer = FindBackgroundLayer(resourceId);
        if (layer?.View is null) {
            return false;
        }
        layer.View.Visible = enabled;
        return true;
    }

    /// <summary>
    /// All three colours are opaque; fails when no layer matches or there is no FieldScene.
    /// </summary>
    public bool SetBackgroundColors(string resourceId, Vector3 top, Vector3 middle, Vector3 bottom,
            float? lowerAnchorScale = null) {
        BackgroundLayer layer = FindBackgroundLayer(resourceId);
        return layer is not null && _field is not null && _field.SetBackgroundColors(layer,
            new Godot.Color(top.X, top.Y, top.Z, 1f),
            new Godot.Color(middle.X, middle.Y, middle.Z, 1f),
            new Godot.Color(bottom.X, bottom.Y, bottom.Z, 1f),
            lowerAnchorScale) == Error.Ok;
    }

    public bool SetBackgroundPanorama(string resourceId, float turns) {
        BackgroundLayer layer = FindBackgroundLayer(resourceId);
        return layer is not null && _field is not null && _field.SetBackgroundPanorama(layer, turns) == Error.Ok;
    }

    /// <summary>
    /// A new texture is made from the image on every call; the decoded Image is disposed once the
    /// texture exists.
    /// </summary>
    public bool SetBackgroundPanoramaPicture(string resourceId, RasterImage image, Vector2 pixelSize) {
        BackgroundLayer layer = FindBackgroundLayer(resourceId);
        if (layer is null || _field is null) {
            return false;
        }
        using var texture = Image.CreateFromData(image.Width, image.Height, false,
            Image.Format.Rgba8, image.Pixels);
        return _field.SetBackgroundPanoramaPicture(layer,
            ImageTexture.CreateFromImage(texture),
            new Godot.Vector2(pixelSize.X, pixelSize.Y)) == Error.Ok;
    }

    public bool SetBackgroundAnchor(float distance, float height) =>
        _field is not null && _field.SetBackgroundAnchor(distance, height) == Error.Ok;

    /// <summary>
    /// Godot's UnprojectPosition maps a world point to viewport pixels. This variant makes no
    /// checks, so a point behind the camera still gets coordinates; UnprojectPosition below returns
    /// null in that case.
    /// </summary>
    public Vector2 ProjectToScreen(Vector3 worldPosition) {
        Godot.Vector2 projected = _inner.Camera.UnprojectPosition(ToGodot(worldPosition));
        return new Vector2(projected.X, projected.Y);
    }

    public bool IsBehindCamera(Vector3 worldPosition) =>
        _inner.Camera.IsPositionBehind(ToGodot(worldPosition));

    public bool SetScreenBackground(Rgba32 color) => _field is not null && _field.SetScreenBackground(ToGodot(color)) == Error.Ok;

    /// <summary>
    /// Fade, distortion-stop and twist-stop calls are dropped without a FieldScene.
    /// </summary>
    public void FadeScreen(bool fadeIn, int ticks) => _field?.FadeScreen(fadeIn, ticks);

    public void SetScreenFade(ScreenFadeMode mode, float level, float ratePerTick) =>
        _field?.SetScreenFade(mode, level, ratePerTick);

    /// <summary>
    /// Add and Subtract map to the matching canvas blend modes; anything else becomes Mix.
    /// </summary>
    public bool SetScreenColorEffect(Rgba32 color, int ticks,
            PortableScreenBlend blend = default, bool actorClock = false,
            float gain = 1f, bool releaseWhenZero = false) {
        if (_field is null) {
            return false;
        }
        var godotBlend = blend switch {
            PortableScreenBlend.Add => BlendModeEnum.Add,
            PortableScreenBlend.Subtract => BlendModeEnum.Sub,
            _ => BlendModeEnum.Mix,
        };
        return _field.SetScreenColorEffect(ToGodot(color), ticks, godotBlend, actorClock, gain, releaseWhenZero) == Error.Ok;
    }

    /// <summary>
    /// Grid, amplitude, frequency and speed become Godot vectors unchanged.
    /// </summary>
    public bool SetScreenDistortion(PortableScreenDistortion d) =>
        _field is not null && _field.SetScreenDistortion(
            new Godot.Vector2I(d.GridX, d.GridY),
            new Godot.Vector2(d.Amplitude.X, d.Amplitude.Y),
            new Godot.Vector2(d.Frequency.X, d.Frequency.Y),
            new Godot.Vector2(d.Speed.X, d.Speed.Y),
            d.Ticks) == Error.Ok;

    public bool SetScreenTwist(Vector2 frame, float turn, float gain, bool held, float trail = 0f) =>
        _field is not null && _field.SetScreenTwist(
            new Godot.Vector2(frame.X, frame.Y), turn, gain, held, trail) == Error.Ok;

    public void StopScreenTwist() => _field?.StopScreenTwist();

    public bool StopScreenDistortion(int ticks = 0, bool release = false) =>
        _field is not null && _field.StopScreenDistortion(ticks, release) == Error.Ok;

    /// <summary>
    /// Returns true whenever a FieldScene exists, since the prompt call reports no error.
    /// </summary>
    public bool SetScreenPrompt(string text, bool visible = true) {
        if (_field is null) {
            return false;
        }
        _field.SetScreenPrompt(text, visible);
        return true;
    }

    /// <summary>
    /// Marks the channel open so a later SetDialogueBox on it updates the view instead of reopening
    /// with a placeholder; without a FieldScene nothing is opened or recorded.
    /// </summary>
    public void OpenDialogue(string actorId, string text, PortableDialogueStyle style) {
        if (_field is null) {
            return;
        }
        _openDialogues.Add(actorId);
        DialogueStyle godotStyle = DialogueStyle.Default with {
            Position = new Godot.Vector2(style.Position.X, style.Position.Y),
            Size = new Godot.Vector2(style.Size.X, style.Size.Y),
            ShowPortrait = style.ShowPortrait,
            Wrap = style.Wrap,
        };
        _inner.OpenDialogue(actorId, new DialogueMessage(text), godotStyle);
    }

    public void AdvanceDialogue() => _field?.AdvanceDialogue();

    /// <summary>
    /// Converts each quad: its texture is resolved by name, narrowed to UvRect if one is given, and
    /// its blend string picks the mode. A missing or unknown texture stays null rather than failing
    /// the call.
    /// </summary>
    public bool ShowScreenQuads(string key, IReadOnlyList<PortableScreenQuad> quads,
            IReadOnlyDictionary<string, RasterImage> textures = null, Vector2? screenPosition = null,
            string actorId = "") {
        if (_field is null) {
            return false;
        }
        var converted = new List<FieldScene.ScreenQuad>(quads.Count);
        foreach (PortableScreenQuad quad in quads) {
            Texture2D texture = ResolveScreenTexture(quad.TextureName, textures);
            // A sub-rectangle is drawn through an atlas region of the source texture.
            if (texture is not null && quad.UvRect is { } uv) {
                texture = ScreenTextureRegion(texture, uv);
            }
            Godot.Color tint = quad.Tint is { } tintChannels
                ? new Godot.Color(tintChannels.X, tintChannels.Y, tintChannels.Z, tintChannels.W)
                : Godot.Colors.White;
            // Only add and subtract are recognised; display and any other string use Mix, and
            // display additionally sets the last flag.
            BlendModeEnum blendMode = quad.Blend switch {
                "add" => BlendModeEnum.Add,
                "subtract" => BlendModeEnum.Sub,
                _ => BlendModeEnum.Mix,
            };
            converted.Add(new FieldScene.ScreenQuad(
                texture,
                new Godot.Vector2(quad.Position.X, quad.Position.Y),
                new Godot.Vector2(quad.Size.X, quad.Size.Y),
                tint,
                quad.FlipH,
                quad.FlipV,
                blendMode,
                quad.Blend == "display"));
        }
        return _field.ShowScreenQuads(key, converted,
            screenPosition is { } position ? new Godot.Vector2(position.X, position.Y) : null,
            actorId) == Error.Ok;
    }

    public bool ShowScreenPolygons(
            string key,
            IReadOnlyList<PortableScreenPolygon> polygons,
            IReadOnlyDictionary<string, RasterImage> textures = null) {
        if (_field is null) {
            return false;
        }
        var converted = new List<ScreenPolygon>(polygons.Count);
        foreach (PortableScreenPolygon polygon in polygons) {
            // An empty or null texture name skips the lookup, so the polygon is drawn untextured.
            Texture2D texture = string.IsNullOrEmpty(polygon.TextureName)
                ? null : ResolveScreenTexture(polygon.TextureName, textures);
            var points = new Godot.Vector2[polygon.Points.Length];
            for (int i = 0; i < points.Length; i++) {
                points[i] = new Godot.Vector2(polygon.Points[i].X, polygon.Points[i].Y);
            }
            // UVs are sized to the point count: missing or short UV lists leave the remaining UVs
            // at (0, 0), and extra UVs are ignored.
            var uvs = new Godot.Vector2[polygon.Points.Length];
            if (polygon.Uvs is { } sourceUvs) {
                for (int i = 0; i < Math.Min(sourceUvs.Length, uvs.Length); i++) {
                    uvs[i] = new Godot.Vector2(sourceUvs[i].X, sourceUvs[i].Y);
                }
            }
            var colours = new Godot.Color[polygon.Colours.Length];
            for (int i = 0; i < colours.Length; i++) {
                colours[i] = new Godot.Color(
                    polygon.Colours[i].X, polygon.Colours[i].Y, polygon.Colours[i].Z, polygon.Colours[i].W);
            }
            BlendModeEnum blendMode = polygon.Blend switch {
                "add" => BlendModeEnum.Add,
                "subtract" => BlendModeEnum.Sub,
                _ => BlendModeEnum.Mix,
            };
            converted.Add(new ScreenPolygon(
                texture, points, uvs, colours,
                polygon.Depth > 0f ? polygon.Depth : 1f, blendMode));
        }
        return _field.ShowScreenPolygons(key, converted) == Error.Ok;
    }

    // Atlas sub-rectangles are cached per (texture, rect) pair so a quad that redraws every
    // frame does not allocate a new Godot resource each time.
    private readonly Dictionary<(Texture2D Texture, Vector4 Uv), AtlasTexture> _screenRegions = new();

    /// <summary>
    /// UV rect components are fractions of the texture size: X and Y the corner, Z and W the width
    /// and height. On a 256x128 texture, (0.5, 0, 0.25, 0.5) gives a region at (128, 0) of 64 by 64
    /// pixels.
    /// </summary>
    private Godot.Texture2D ScreenTextureRegion(Godot.Texture2D texture, Vector4 uv) {
        (Godot.Texture2D Texture, Vector4 Uv) key = (texture, uv);
        if (_screenRegions.TryGetValue(key, out AtlasTexture region)) {
            return region;
        }
        Godot.Vector2 size = texture.GetSize();
        region = new AtlasTexture {
            Atlas = texture,
            Region = new Godot.Rect2(uv.X * size.X, uv.Y * size.Y, uv.Z * size.X, uv.W * size.Y),
        };
        _screenRegions[key] = region;
        return region;
    }

    private Texture2D ResolveScreenTexture(
            string name,
            IReadOnlyDictionary<string, RasterImage> textures) {
        if (string.IsNullOrEmpty(name)) {
            return null;
        }
        // Lookup order: images passed with this call first, then field textures, then effect
        // textures. A passed image updates the field texture of that name when the sizes match;
        // otherwise it makes a new texture and replaces the field entry of that name.
        if (textures is not null && textures.TryGetValue(name, out RasterImage image)) {
            using var texture = Image.CreateFromData(
                image.Width, image.Height, false, Image.Format.Rgba8, image.Pixels);
            // A 64x64 image for an existing 64x64 texture is uploaded in place, so quads already
            // holding that texture see the new pixels; a 128x64 image instead creates a new
            // texture object under the name.
            if (_fieldTextures.TryGetValue(name, out ImageTexture existing)
                    && existing.GetWidth() == image.Width && existing.GetHeight() == image.Height) {
                existing.Update(texture);
                return existing;
            }
            ImageTexture imageTexture = ImageTexture.CreateFromImage(texture);
            _fieldTextures[name] = imageTexture;
            return imageTexture;
        }
        if (_fieldTextures.TryGetValue(name, out ImageTexture fieldTexture)) {
            return fieldTexture;
        }
        return _effectTextures.TryGetValue(name, out Texture2D effectTexture)
            ? effectTexture
            : null;
    }

    public void HideScreenQuads(string key) => _field?.HideScreenQuads(key);

    public void HideScreenPolygons(string key) => _field?.HideScreenPolygons(key);

    /// <summary>
    /// Converts endpoints and their byte colours for a FieldScene; other presentations ignore the
    /// call.
    /// </summary>
    public void DrawLines(string key, ReadOnlySpan<PortableLine> lines, bool additive = true, uint layerMask = 1) {
        if (_inner is not FieldScene field) {
            return;
        }
        FieldLine[] converted = new FieldLine[lines.Length];
        for (int index = 0; index < lines.Length; index++) {
            PortableLine line = lines[index];
            converted[index] = new FieldLine(ToGodot(line.Start), ToGodot(line.End), ToGodot(line.StartColour), ToGodot(line.EndColour));
        }
        field.DrawLines(key, converted, additive, layerMask);
    }

    /// <summary>
    /// Registers or replaces an effect texture by id; later DrawTriangles, billboards and screen
    /// lookups find it under that id.
    /// </summary>
    public void RegisterTexture(string id, RasterImage image) {
        var texture = Image.CreateFromData(image.Width, image.Height, false, Image.Format.Rgba8, image.Pixels);
        _effectTextures[id] = ImageTexture.CreateFromImage(texture);
    }

    public void RegisterTexture(string id, Texture2D texture) {
        _effectTextures[id] = texture;
    }

    /// <summary>
    /// A null texture id, or one missing from _effectTextures, draws untextured; blend values other
    /// than Add and Subtract fall back to Mix.
    /// </summary>
    public void DrawTriangles(string key, ReadOnlySpan<PortableTriangle> triangles, uint layerMask = 1,
            float emissionBoost = 0f) {
        if (_inner is not FieldScene field) {
            return;
        }
        FieldTriangle[] converted = new FieldTriangle[triangles.Length];
        for (int index = 0; index < triangles.Length; index++) {
            PortableTriangle t = triangles[index];
            Texture2D texture = t.TextureId is not null && _effectTextures.TryGetValue(t.TextureId, out Texture2D found) ? found : null;
            FieldBlend blend = t.Blend switch {
                PortableFieldBlend.Add => FieldBlend.Add,
                PortableFieldBlend.Subtract => FieldBlend.Subtract,
                _ => FieldBlend.Mix,
            };
            converted[index] = new FieldTriangle(
                texture,
                blend,
                ToGodot(t.A), ToGodot(t.B), ToGodot(t.C),
                new Godot.Vector2(t.UvA.X, t.UvA.Y),
                new Godot.Vector2(t.UvB.X, t.UvB.Y),
                new Godot.Vector2(t.UvC.X, t.UvC.Y),
                new Godot.Color(t.ColourA.X, t.ColourA.Y, t.ColourA.Z, t.ColourA.W),
                new Godot.Color(t.ColourB.X, t.ColourB.Y, t.ColourB.Z, t.ColourB.W),
                new Godot.Color(t.ColourC.X, t.ColourC.Y, t.ColourC.Z, t.ColourC.W),
                t.Pull, t.DepthTest);
        }
        field.DrawTriangles(key, converted, layerMask, emissionBoost);
    }

    /// <summary>
    /// The effect light with the same key is removed too, so a triangle group and its glow are
    /// cleared together.
    /// </summary>
    public void RemoveTriangles(string key) {
        if (_inner is FieldScene field) {
            field.RemoveTriangles(key);
        }
        RemoveEffectLight(key);
    }

    public PortableCameraView? GetCameraView() {
        // A scene whose camera is not inside the tree has no valid global transform.
        Camera3D cam = _inner.Camera;
        if (cam is null || !cam.IsInsideTree()) {
            return null;
        }
        Transform3D world = cam.GlobalTransform;
        // The view matrix is the affine inverse of the camera's world transform; both are returned
        // in the row layout of FromGodotTransform.
        Transform3D view = world.AffineInverse();
        return new PortableCameraView(
            FromGodot(cam.GlobalPosition),
            FromGodot(world.Basis.X), FromGodot(world.Basis.Y), FromGodot(world.Basis.Z),
            FromGodotTransform(view), FromGodotTransform(world),
            cam.Fov, cam.Near);
    }

    public float EffectEmissionBoost =>
        CalnoDex.Display.FieldLighting.EffectBoost(_inner.Node);

    /// <summary>
    /// Keeps one glow light per key. With enhanced lighting off, an existing light is hidden and no
    /// new one is made; otherwise the light is created on first use under the field node and then
    /// positioned and coloured by FieldLighting.Cast.
    /// </summary>
    public void SetEffectLight(string key, Vector3 position, Vector3 color, int sprites, float range) {
        if (!CalnoDex.Display.FieldLighting.Enhanced) {
            // Below the top tier the effect light must not lift the scene.
            if (_effectLights.TryGetValue(key, out OmniLight3D off) && GodotObject.IsInstanceValid(off)) {
                off.Visible = false;
            }
            return;
        }
        if (!GodotObject.IsInstanceValid(_inner.Node)) {
            return;
        }
        if (!_effectLights.TryGetValue(key, out OmniLight3D light) || !GodotObject.IsInstanceValid(light)) {
            light = new OmniLight3D {
                Name = "EffectGlow_" + key,
                OmniRange = range,
                OmniAttenuation = 1.5f,
            };
            // Shadows and specular are turned off at creation, and the range is only set then;
            // later calls do not change it.
            light.ShadowEnabled = false;
            light.LightSpecular = 0f;
            _inner.Node.AddChild(light);
            light.TopLevel = true; // world-space position regardless of the field root
            _effectLights[key] = light;
        }
        // The colour is passed with alpha 0, together with the sprite count.
        CalnoDex.Display.FieldLighting.Cast(light, ToGodot(position), new Godot.Color(color.X, color.Y, color.Z, 0f), sprites);
    }

    public void RemoveEffectLight(string key) {
        // Removing the table entry first means a second call for the same key does nothing.
        if (_effectLights.Remove(key, out OmniLight3D light) && GodotObject.IsInstanceValid(light)) {
            light.QueueFree();
        }
    }

    public bool PresentCommand(
            PresentationReceipt receipt,
            FieldCommand command,
            Action<PresentationReceipt> onComplete) {
        // Only a FieldScene presents commands; other presentations report false and never call
        // onComplete from here.
        return _inner is FieldScene field
            && field.Present(in receipt, command, onComplete) == Error.Ok;
    }

    public void SetScreenBlank(bool blank) {
        if (_inner is FieldScene field) {
            field.SetScreenBlank(blank);
        }
    }

    /// <summary>
    /// Reads as 0 without a FieldScene.
    /// </summary>
    public float ScreenFadeLevel => _inner is FieldScene scene ? scene.ScreenFadeLevel : 0f;

    /// <summary>
    /// Returns null when the camera is missing, not in the tree, or the point lies behind it, since
    /// Godot would otherwise still produce coordinates for such a point.
    /// </summary>
    public Vector2? UnprojectPosition(Vector3 worldPoint) {
        Camera3D camera = _inner.Camera;
        if (camera is null || !camera.IsInsideTree()) {
            return null;
        }
        Godot.Vector3 point = ToGodot(worldPoint);
        if (camera.IsPositionBehind(point)) {
            return null;
        }
        Godot.Vector2 p = camera.UnprojectPosition(point);
        return new Vector2(p.X, p.Y);
    }

    public void SetActorPartHighlight(string actorId, int[] boneLimbs, int part) {
        // Part highlights apply only to a valid actor node; unknown or freed actors are ignored.
        if (_inner.Actors.TryGetValue(actorId, out Node3D node) && GodotObject.IsInstanceValid(node)) {
            PartHighlight.Apply(node, boneLimbs, part);
        }
    }

    public void PulseActorPartHighlight(string actorId, float pulse, float flash) {
        if (_inner.Actors.TryGetValue(actorId, out Node3D node) && GodotObject.IsInstanceValid(node)) {
            PartHighlight.Pulse(node, pulse, flash);
        }
    }

    /// <summary>
    /// One ellipsoid object per key, reused on later calls and shown under the field node.
    /// </summary>
    public void ShowRangeEllipsoid(string key, Matrix4x4 space, Vector3 centre,
            float yawRadians, Vector3 radii, Rgba32 color, int meridians = 4, int steps = 32) {
        if (!GodotObject.IsInstanceValid(_inner.Node)) {
            return; // headless presentation
        }
        if (!_ellipsoids.TryGetValue(key, out WireframeEllipsoid ellipsoid)) {
            _ellipsoids[key] = ellipsoid = new WireframeEllipsoid();
        }
        // Parented to the field node itself.
        ellipsoid.Show(_inner.Node, ToGodotTransform(space), ToGodot(centre), yawRadians,
            ToGodot(radii), ToGodot(color), meridians, steps);
    }

    /// <summary>
    /// Hiding keeps the ellipsoid object for the next Show with that key.
    /// </summary>
    public void HideRangeEllipsoid(string key) {
        if (_ellipsoids.TryGetValue(key, out WireframeEllipsoid ellipsoid)) {
            ellipsoid.Hide();
        }
    }

    /// <summary>
    /// Labels are billboarded, drawn without depth test and outlined, and live for the given number
    /// of StepFloatingTexts calls.
    /// </summary>
    public void ShowFloatingText(string text, Vector3 worldPosition, Rgba32 color,
            int frames, float pixelSize = 0.008f, int fontSize = 36, float risePerFrame = 0.015f) {
        if (!GodotObject.IsInstanceValid(_inner.Node)) {
            return; // headless presentation
        }
        var label = new Label3D {
            Text = text,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            PixelSize = pixelSize,
            FontSize = fontSize,
            OutlineSize = 8,
            Modulate = ToGodot(color),
            Position = ToGodot(worldPosition),
        };
        _inner.Node.AddChild(label);
        _floatingTexts.Add((label, frames, risePerFrame));
    }

    public void StepFloatingTexts() {
        // Each text rises every frame and vanishes when its life runs out.
        for (int index = _floatingTexts.Count - 1; index >= 0; index--) {
            (Label3D label, int left, float rise) = _floatingTexts[index];
            // Walked backwards so RemoveAt does not skip entries. With frames = 3 the label rises
            // twice and is freed on the third step; frames = 1 frees it on the first step without
            // moving.
            left--;
            if (left <= 0 || !GodotObject.IsInstanceValid(label)) {
                if (GodotObject.IsInstanceValid(label)) {
                    label.QueueFree();
                }
                _floatingTexts.RemoveAt(index);
                continue;
            }
            label.Position += new Godot.Vector3(0, rise, 0);
            // The tuple is a value, so the decremented count is written back into the list.
            _floatingTexts[index] = (label, left, rise);
        }
    }

    /// <summary>
    /// Frees every label still valid and empties the list at once, whatever frames they had left.
    /// </summary>
    public void ClearFloatingTexts() {
        foreach ((Label3D label, _, _) in _floatingTexts) {
            if (GodotObject.IsInstanceValid(label)) {
                label.QueueFree();
            }
        }
        _floatingTexts.Clear();
    }

    /// <summary>
    /// The cached skeleton is used while valid; otherwise the first Skeleton3D descendant of the
    /// actor is cached and returned. A missing or freed actor gives null even when a skeleton is
    /// cached.
    /// </summary>
    private Skeleton3D FindSkeleton(string actorId) {
        if (!_inner.Actors.TryGetValue(actorId, out Node3D root) || !GodotObject.IsInstanceValid(root)) {
            return null;
        }
        if (_skeletons.TryGetValue(actorId, out Skeleton3D cached) && GodotObject.IsInstanceValid(cached)) {
            return cached;
        }
        var found = root.FindChildren("*", nameof(Skeleton3D));
        if (found is { Count: > 0 } && found[0] is Skeleton3D skeleton) {
            _skeletons[actorId] = skeleton;
            return skeleton;
        }
        return null;
    }

    /// <summary>
    /// The FieldScene rig's player takes priority; otherwise the first AnimationPlayer descendant
    /// of the actor is used, searched again on every call.
    /// </summary>
    private AnimationPlayer FindAnimationPlayer(string actorId) {
        if (_field is not null && _field.Rigs.TryGetValue(actorId, out RigInstance rig)
                && rig.Player is not null && GodotObject.IsInstanceValid(rig.Player)) {
            return rig.Player;
        }
        if (!_inner.Actors.TryGetValue(actorId, out Node3D root) || !GodotObject.IsInstanceValid(root)) {
            return null;
        }
        var found = root.FindChildren("*", nameof(AnimationPlayer));
        return found is { Count: > 0 } && found[0] is AnimationPlayer player ? player : null;
    }

    /// <summary>
    /// Headings come from the FieldScene's table; an unknown actor or no field gives 0.
    /// </summary>
    public float ActorHeading(string actorId) =>
        _field?.ActorHeadings.TryGetValue(actorId, out float heading) == true ? heading : 0f;

    /// <summary>
    /// Turning goes through UpdateCharacterDirection with walking false, and only for actors the
    /// FieldScene knows.
    /// </summary>
    public void SetActorHeading(string actorId, float radians) {
        if (_field is not null && _field.Actors.ContainsKey(actorId)) {
            _field.UpdateCharacterDirection(actorId, false, radians);
        }
    }

    /// <summary>
    /// On failure the outputs are neutral: zero angles, unit scale and no sway.
    /// </summary>
    public bool TryGetActorShape(string actorId, out Vector3 angles, out Vector3 scale, out int swayCount) {
        if (_field is not null && _field.TryGetActorShape(actorId, out FieldScene.ActorShape shape)) {
            angles = FromGodot(shape.Angles);
            scale = FromGodot(shape.Scale);
            swayCount = shape.SwayCount;
            return true;
        }
        angles = Vector3.Zero;
        scale = Vector3.One;
        swayCount = 0;
        return false;
    }

    /// <summary>
    /// Re-applies the body from the actor's stored shape; when no shape is stored the basis is
    /// still reset to identity.
    /// </summary>
    public void ApplyActorBody(string actorId) {
        if (_field is null || !_field.Actors.TryGetValue(actorId, out Node3D node)
                || !GodotObject.IsInstanceValid(node)) {
            return;
        }
        // The basis is reset before the body is applied again.
        node.Basis = Godot.Basis.Identity;
        if (_field.TryGetActorShape(actorId, out FieldScene.ActorShape shape)) {
            _field.SetActorBody(actorId, shape.Body);
        }
    }

    /// <summary>
    /// Reports None unless the FieldScene knows the actor.
    /// </summary>
    public ActorActivity ActorActivity(string actorId) =>
        _field is not null && _field.Actors.ContainsKey(actorId)
            ? _field.Activity(actorId)
            : global::CalnoDex.World.ActorActivity.None;

    public string ActorCurrentAnimation(string actorId) =>
        FindAnimationPlayer(actorId)?.CurrentAnimation ?? "";

    /// <summary>
    /// Reports 0 when there is no player or no current clip, rather than a stale position.
    /// </summary>
    public double ActorAnimationPosition(string actorId) {
        AnimationPlayer player = FindAnimationPlayer(actorId);
        return player is null || string.IsNullOrEmpty(player.CurrentAnimation)
            ? 0d
            : player.CurrentAnimationPosition;
    }

    /// <summary>
    /// With a clip name, its length or 0 if the player lacks it; without one, the length of the
    /// current clip.
    /// </summary>
    public double ActorAnimationLength(string actorId, string clip = null) {
        AnimationPlayer player = FindAnimationPlayer(actorId);
        if (player is null) {
            return 0d;
        }
        if (clip is not null) {
            return player.HasAnimation(clip) ? player.GetAnimation(clip).Length : 0d;
        }
        return player.CurrentAnimationLength;
    }

    public bool HasActorAnimation(string actorId, string clip) {
        AnimationPlayer player = FindAnimationPlayer(actorId);
        return player is not null && player.HasAnimation(clip);
    }

    public void SetActorAnimationSpeed(string actorId, float speedScale) {
        AnimationPlayer player = FindAnimationPlayer(actorId);
        if (player is not null) {
            player.SpeedScale = speedScale;
        }
    }

    /// <summary>
    /// Returns null when the actor has no skeleton or no bone of that name.
    /// </summary>
    public Matrix4x4? ActorBoneGlobalTransform(string actorId, string boneName) {
        Skeleton3D skeleton = FindSkeleton(actorId);
        if (skeleton is null) {
            return null;
        }
        int index = skeleton.FindBone(boneName);
        if (index < 0) {
            return null;
        }
        // Skeleton3D owns its bone poses relative to its own origin; the global transform
        // of a bone is therefore the skeleton's global transform multiplied by its own
        // pose transform.
        Transform3D global = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(index);
        return FromGodotTransform(global);
    }

    /// <summary>
    /// Looks inside the model under the Weapon attachment for the first skeleton that has the named
    /// bone; if none has it, the model's own global transform is returned, and null only when there
    /// is no weapon model.
    /// </summary>
    public Matrix4x4? ActorWeaponBoneGlobalTransform(string actorId, string boneName) {
        Node3D weapon = FindSkeleton(actorId)?.GetNodeOrNull<Node3D>("Weapon");
        if (weapon is null || weapon.GetChildCount() == 0 || weapon.GetChild(0) is not Node3D model) {
            return null;
        }
        foreach (Node child in model.FindChildren("*", nameof(Skeleton3D))) {
            if (child is not Skeleton3D skeleton) {
                continue;
            }
            int index = skeleton.FindBone(boneName);
            if (index < 0) {
                continue;
            }
            return FromGodotTransform(skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(index));
        }
        return FromGodotTransform(model.GlobalTransform);
    }

    /// <summary>
    /// Moves the child's skeleton to the parent bone's global transform times the local transform.
    /// The child's original skeleton transform is saved only on the first attach, so repeated
    /// attaches before a detach keep the true original.
    /// </summary>
    public bool AttachActorToBone(string actorId, string parentActorId, string boneName, Matrix4x4 localTransform) {
        Skeleton3D parent = FindSkeleton(parentActorId);
        if (parent is null) {
            return false;
        }
        int index = parent.FindBone(boneName);
        if (index < 0) {
            return false;
        }
        Skeleton3D child = FindSkeleton(actorId);
        AnimationPlayer player = FindAnimationPlayer(actorId);
        if (child is not null && !_savedSkeletonSpaces.ContainsKey(actorId)) {
            _savedSkeletonSpaces[actorId] = child.Transform;
        }
        // While attached the attachment owns the local bone pose. Stop the rest animation
        // so it cannot overwrite the parent-relative transform on the next advance.
        if (player?.AssignedAnimation == "rest" && child is not null) {
            // Stopping with reset and clearing the poses of bones 0 and 1 removes what the rest
            // clip had written to the first two bones.
            player.Stop(true);
            child.ResetBonePose(0);
            if (child.GetBoneCount() > 1) {
                child.ResetBonePose(1);
            }
        }
        // The placement is computed once here and not updated when the parent bone moves later.
        Transform3D parentGlobal = parent.GlobalTransform * parent.GetBoneGlobalPose(index);
        if (child is not null) {
            child.GlobalTransform = parentGlobal * ToGodotTransform(localTransform);
        }
        // Returns true once the parent bone exists, even when the child has no skeleton to move.
        return true;
    }

    /// <summary>
    /// Does nothing unless AttachActorToBone saved a transform. Restores it and, if the rest clip
    /// is assigned, restarts it and advances by zero so its pose applies at once.
    /// </summary>
    public void DetachActorFromBone(string actorId) {
        if (!_savedSkeletonSpaces.Remove(actorId, out Transform3D local)) {
            return;
        }
        Skeleton3D skeleton = FindSkeleton(actorId);
        if (skeleton is not null) {
            skeleton.Transform = local;
        }
        AnimationPlayer player = FindAnimationPlayer(actorId);
        if (player?.AssignedAnimation == "rest") {
            player.Play("rest");
            player.Advance(0d);
        }
    }

    /// <summary>
    /// Reach is the farthest mesh extent along the model's X axis in either direction: a box from
    /// -0.1 to 1.1 gives 1.1. Mesh AABBs are in mesh space, so node scaling is not included.
    /// </summary>
    public float ActorWeaponReach(string actorId) {
        Node3D weapon = FindSkeleton(actorId)?.GetNodeOrNull<Node3D>("Weapon");
        if (weapon is null || weapon.GetChildCount() == 0 || weapon.GetChild(0) is not Node3D model) {
            return 0;
        }
        float reach = 0;
        foreach (Node child in model.FindChildren("*", nameof(MeshInstance3D))) {
            if (child is MeshInstance3D mesh && mesh.Mesh is not null) {
                Aabb box = mesh.Mesh.GetAabb();
                // The farthest extent along the weapon's own X axis.
                reach = Math.Max(reach, Math.Max(-box.Position.X, box.End.X));
            }
        }
        return reach;
    }

    /// <summary>
    /// Grey 0 removes the overrides. Any other value sets, as an instance override on each
    /// StandardMaterial3D surface, an unshaded copy with albedo grey / 128 and the source alpha
    /// kept: 64 gives 0.5, 128 gives 1.0 and 255 about 1.99. A new copy is made on every call.
    /// </summary>
    public void SetActorWeaponGlow(string actorId, int grey) {
        Node3D weapon = FindSkeleton(actorId)?.GetNodeOrNull<Node3D>("Weapon");
        if (weapon is null) {
            return;
        }
        foreach (Node child in weapon.FindChildren("*", nameof(MeshInstance3D))) {
            if (child is not MeshInstance3D mesh || mesh.Mesh is null) {
                continue;
            }
            for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++) {
                StandardMaterial3D source = grey == 0
                    ? null
                    : mesh.Mesh.SurfaceGetMaterial(surface) as StandardMaterial3D;
                if (source is null) {
                    mesh.SetSurfaceOverrideMaterial(surface, null);
                    continue;
                }
                // Only the material copy gets the grey flat shading; the shared
                // mesh and its vertex-colour albedo stay untouched.
                var glowing = (StandardMaterial3D)source.Duplicate();
                glowing.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                glowing.VertexColorUseAsAlbedo = false;
                glowing.AlbedoColor = new Godot.Color(grey / 128f, grey / 128f, grey / 128f,
                    source.AlbedoColor.A);
                mesh.SetSurfaceOverrideMaterial(surface, glowing);
            }
        }
    }

    /// <summary>
    /// One projector per actor, created on first use; skipped when the actor, camera or skeleton is
    /// missing.
    /// </summary>
    public void ProjectActorNear(string actorId, float projection, float far, float unitsPerMetre,
            Func<Vector3, float, float, float, (Vector2, Vector3)> project,
            Func<Vector2, Vector2, Vector2, bool> gpuDrops) {
        if (!_inner.Actors.TryGetValue(actorId, out Node3D actor) || !GodotObject.IsInstanceValid(actor)) {
            return;
        }
        Camera3D camera = _inner.Camera;
        if (camera is null || FindSkeleton(actorId) is null) {
            return;
        }
        if (!_nearProjectors.TryGetValue(actorId, out RigNearProjector projector)) {
            _nearProjectors[actorId] = projector = new RigNearProjector();
        }
        projector.Update(actor, camera, projection, far, unitsPerMetre,
            (v, p, l, n) => project(v, p, l, n),
            (a, b, c) => gpuDrops(a, b, c));
    }

    public bool SpawnGltfActor(string actorId, string gltfPath) {
        // A generated glTF scene handed to the field's rig system.
        if (_inner is not FieldScene field) {
            return false;
        }
        var document = new GltfDocument();
        var state = new GltfState();
        if (document.AppendFromFile(gltfPath, state) != Error.Ok) {
            return false;
        }
        if (document.GenerateScene(state) is not Node3D model) {
            return false;
        }
        // An actor with the same id is removed first, so spawning replaces it.
        if (field.Actors.ContainsKey(actorId)) {
            field.RemoveActor(actorId);
        }
        // Colons in the id become underscores in the holder name: guard:2 gives Actor_guard_2.
        var holder = new Node3D { Name = "Actor_" + actorId.Replace(':', '_') };
        field.Geometry.AddChild(holder);
        field.Actors[actorId] = holder;
        // The model is prepared as the actor's base rig bank and then that bank is activated; the
        // holder is already registered in Actors before either step.
        if (field.PrepareRigBank(actorId, "base", model, null) != Error.Ok) {
            return false;
        }
        return field.ActivateRig(field.RigBanks[new ValueTuple<string, string>(actorId, "base")]) == Error.Ok;
    }

    /// <summary>
    /// Same steps as SpawnGltfActor with the model taken from a compiled artifact, followed by
    /// CharacterQuality applied to the holder with headBone.
    /// </summary>
    public bool SpawnCompiledModel(string actorId, string cacheKey, byte[] artifact, int headBone = -1) {
        if (_inner is not FieldScene field) {
            return false;
        }
        _modelsBackend ??= new GodotAssetBackend();
        // The model is instantiated before any existing actor with this id is removed.
        var model = _modelsBackend.InstantiateModel(cacheKey, artifact);
        if (field.Actors.ContainsKey(actorId)) {
            field.RemoveActor(actorId);
        }
        var holder = new Node3D { Name = "Actor_" + actorId.Replace(':', '_') };
        field.Geometry.AddChild(holder);
        field.Actors[actorId] = holder;
        if (field.PrepareRigBank(actorId, "base", model, null) != Error.Ok) {
            return false;
        }
        if (field.ActivateRig(field.RigBanks[new ValueTuple<string, string>(actorId, "base")]) != Error.Ok) {
            return false;
        }
        Models.CharacterQuality.Apply(holder, headBone);
        return true;
    }

    /// <summary>
    /// Clips are installed only when both a player and a skeleton are found.
    /// </summary>
    public bool AddCompiledAnimationClips(string actorId,
            IReadOnlyList<(string Name, RigClip Clip)> clips) {
        AnimationPlayer player = FindAnimationPlayer(actorId);
        Skeleton3D skeleton = FindSkeleton(actorId);
        if (player is null || skeleton is null) {
            return false;
        }
        CalnoDex.RiggedModel3D.InstallClips(player, skeleton, clips);
        return true;
    }

    /// <summary>
    /// Each layer's image becomes a new texture, and its optional key colour is converted from
    /// bytes the same way as ToGodot for Rgba32.
    /// </summary>
    public void LoadScreenPictures(IReadOnlyList<(RasterImage Image, Rgba32? Key)> layers) {
        if (_inner is not FieldScene field) {
            return;
        }
        var converted = new (Texture2D Texture, Godot.Color? Key)[layers.Count];
        for (int i = 0; i < layers.Count; i++) {
            RasterImage image = layers[i].Image;
            using var img = Image.CreateFromData(image.Width, image.Height, false, Image.Format.Rgba8, image.Pixels);
            var texture = ImageTexture.CreateFromImage(img);
            Godot.Color? key = layers[i].Key is { } k
                ? new Godot.Color(k.Red / 255f, k.Green / 255f, k.Blue / 255f, k.Alpha / 255f)
                : null;
            converted[i] = (texture, key);
        }
        field.LoadScreenPictures(converted);
    }

    /// <summary>
    /// The mask is stored on the FieldScene as given; other presentations ignore it.
    /// </summary>
    public void SetScreenPicturesOverMask(uint mask) {
        if (_inner is FieldScene field) {
            field.ScreenPicturesOverMask = mask;
        }
    }

    /// <summary>
    /// Acts only when both sides are this Godot binding over a FieldScene; any other pairing is
    /// ignored.
    /// </summary>
    public void CarryScreenPicturesFrom(IPortableFieldPresentation previous) {
        if (_inner is FieldScene field && previous is GodotPortableFieldPresentation g && g._inner is FieldScene from) {
            field.CarryScreenPictures(from);
        }
    }
}
