/*
 * Gives one Godot mesh node its own copies of mesh and material resources, so that presentation
 * changes made here do not reach other nodes sharing the same source. These changes are vertex
 * colours, tint, blend, orientation, scale, texture scrolling and surface hiding.
 * PrepareAppearance must run first: it duplicates each surface material into AppearanceMaterials,
 * records the current rotation and scale, and sets AppearancePrepared. ApplyStyle, StartMotion and
 * PrepareTextureCoordinates require that flag, while SetVertexColours refuses once it is set.
 * Motion replays one style through ApplyStyle on each due actor tick. Texture scrolling either
 * moves a material UV offset or rewrites raw UV bytes in a node-owned mesh copy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;

namespace CalnoDex.World;

public partial class ModelInstance : MeshInstance3D {
    /// <summary>
    /// Mesh that was shown before the vertex-colour mesh replaced it; ResetVertexColours restores
    /// it, and surface materials are read from it rather than from the duplicate.
    /// </summary>
    private Godot.Mesh? _vertexColourSource;
    /// <summary>
    /// Node-owned duplicate whose attribute regions receive the rewritten colour bytes.
    /// </summary>
    private ArrayMesh? _vertexColourMesh;
    /// <summary>
    /// Set only by PrepareAppearance; once true, SetVertexColours returns Busy and the style,
    /// motion and texture methods become usable.
    /// </summary>
    internal bool AppearancePrepared;
    /// <summary>
    /// Working copy of each surface's raw attribute bytes, uploaded to the duplicate;
    /// _sourceVertexAttributes keeps the captured originals so a null colour entry can restore
    /// them.
    /// </summary>
    private byte[][] _vertexAttributes = Array.Empty<byte[]>();
    private byte[][] _sourceVertexAttributes = Array.Empty<byte[]>();
    /// <summary>
    /// Per-surface vertex stride in bytes, captured once when the colour mesh is created.
    /// </summary>
    private int[] _vertexStrides = Array.Empty<int>();
    /// <summary>
    /// Byte offset of the four colour bytes inside one vertex.
    /// </summary>
    private int[] _vertexColourOffsets = Array.Empty<int>();
    /// <summary>
    /// Vertex counts captured at creation, used on later calls because the shown mesh is then the
    /// duplicate.
    /// </summary>
    private int[] _vertexCounts = Array.Empty<int>();
    /// <summary>
    /// Private material copies per surface; an entry stays null until a surface needs one, for
    /// example a ShaderMaterial surface switched to unshaded.
    /// </summary>
    private StandardMaterial3D[] _vertexColourMaterials = Array.Empty<StandardMaterial3D>();

    /// <summary>
    /// Shared with derived model formats that must rebuild their private mesh resource before a
    /// not-yet-shown override colour.
    /// </summary>
    internal void ResetVertexColours() {
        // Nothing was created, so there is nothing to undo.
        if (_vertexColourMesh == null) return;
        // The source mesh is put back only while the colour mesh is still the one shown.
        if (Mesh == _vertexColourMesh) Mesh = _vertexColourSource;
        _vertexColourMesh.Dispose();
        _vertexColourMesh = null;
        _vertexColourSource = null;
        // Entries can be null for surfaces that never received a private material.
        foreach (StandardMaterial3D material in _vertexColourMaterials)
            material?.Dispose();
        _vertexColourMaterials = Array.Empty<StandardMaterial3D>();
        // Emptying the captures makes the next SetVertexColours take the creation path again.
        _vertexAttributes = _sourceVertexAttributes = Array.Empty<byte[]>();
        _vertexStrides = _vertexColourOffsets = _vertexCounts = Array.Empty<int>();
    }

    /// <summary>
    /// The prepared mesh, plus derived materials that make surfaces react to vertex colours. The
    /// asset's public mesh/material resources remain shared and are only replaced for this node.
    /// </summary>
    internal ArrayMesh? VertexColourMesh => _vertexColourMesh;

    internal Godot.Mesh? VertexColourSource => _vertexColourSource;

    internal IReadOnlyList<StandardMaterial3D> VertexColourMaterials => _vertexColourMaterials;

    /// <summary>
    /// Apply Modula colour, or revert when null, without sharing an individually recoloured
    /// model's resources.
    /// </summary>
    internal Error SetVertexColours(
        IReadOnlyList<Color[]?> colours,
        bool unshaded,
        Func<Material, StandardMaterial3D?> vertexLitSource,
        Action beforeChange) {
        // Vertex colours must be settled before PrepareAppearance duplicates the materials.
        if (AppearancePrepared) return Error.Busy;
        // Exactly one entry per surface is required; a null entry means revert that surface to its
        // captured colours.
        if (Mesh is not ArrayMesh mesh || colours.Count != mesh.GetSurfaceCount())
            return Error.InvalidData;

        // On the first call, all raw buffers are captured; later calls reuse them.
        bool created = _vertexColourMesh == null;
        int[] counts = new int[colours.Count];
        for (int surface = 0; surface < colours.Count; surface++) {
            Color[]? colour = colours[surface];
            if (colour == null) continue;
            // Before creation the vertex count comes from the shown mesh's arrays; afterwards it
            // comes from the capture.
            if (created) {
                using Godot.Collections.Array arrays = mesh.SurfaceGetArrays(surface);
                counts[surface] = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array().Length;
            } else counts[surface] = _vertexCounts[surface];
            // The original material is checked, because the duplicate's surface may already hold a
            // derived copy.
            Material material = (_vertexColourSource ?? mesh).SurfaceGetMaterial(surface);
            bool supported = material is StandardMaterial3D;
            // A ShaderMaterial is accepted only when the callback can supply a StandardMaterial3D
            // to copy for unshaded drawing.
            if (!supported && material is ShaderMaterial shader)
                supported = vertexLitSource(shader) != null;
            // All checks run before anything changes; for example, a surface with 120 vertices
            // needs exactly 120 colours.
            if (colour.Length != counts[surface] || !supported) return Error.InvalidData;
            foreach (Color value in colour) {
                // Each channel is later stored as a byte, so it must be finite and within 0 to 1.
                if (!float.IsFinite(value.R) || !float.IsFinite(value.G) ||
                    !float.IsFinite(value.B) || !float.IsFinite(value.A) ||
                    value.R < 0 || value.R > 1 || value.G < 0 || value.G > 1 ||
                    value.B < 0 || value.B > 1 || value.A < 0 || value.A > 1)
                    return Error.InvalidParameter;
            }
        }
        if (created) {
            int surfaces = mesh.GetSurfaceCount();
            var prepared = new byte[surfaces][];
            int[] strides = new int[surfaces], offsets = new int[surfaces], vertexCounts = new int[surfaces];
            for (int surface = 0; surface < surfaces; surface++) {
                using Godot.Collections.Array arrays = mesh.SurfaceGetArrays(surface);
                vertexCounts[surface] = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array().Length;
                RenderingServer.ArrayFormat format = (RenderingServer.ArrayFormat)mesh.SurfaceGetFormat(surface);
                // The colour bytes can only be overwritten, not added, so a surface without a
                // colour attribute makes the whole call fail.
                if ((format & RenderingServer.ArrayFormat.FormatColor) == 0) return Error.Unavailable;
                // checked makes an oversized stride or offset throw instead of wrapping to a
                // negative int.
                strides[surface] = checked((int)RenderingServer.MeshSurfaceGetFormatAttributeStride(
                    format, vertexCounts[surface]));
                offsets[surface] = checked((int)RenderingServer.MeshSurfaceGetFormatOffset(
                    format, vertexCounts[surface], (int)Mesh.ArrayType.Color));
                using var surfaceInfo = RenderingServer.MeshGetSurface(mesh.GetRid(), surface);
                prepared[surface] = surfaceInfo["attribute_data"].AsByteArray();
                // Colour needs 4 bytes inside the stride, and the buffer must be exactly stride
                // times count; for example, stride 12 with offset 8 fits, and 100 vertices then
                // need 1200 bytes.
                if (strides[surface] < 4 || offsets[surface] + 4 > strides[surface] ||
                    prepared[surface].Length != vertexCounts[surface] * strides[surface])
                    return Error.Unavailable;
            }
            // The callback runs once, just before the first mutation and only after every check
            // has passed.
            beforeChange();
            _vertexColourSource = mesh;
            // The duplicate becomes this node's mesh, so attribute uploads do not reach the source
            // mesh.
            _vertexColourMesh = (ArrayMesh)mesh.Duplicate(false);
            _sourceVertexAttributes = prepared;
            _vertexAttributes = new byte[surfaces][];
            _vertexStrides = strides;
            _vertexColourOffsets = offsets;
            _vertexCounts = vertexCounts;
            _vertexColourMaterials = new StandardMaterial3D[surfaces];
            for (int surface = 0; surface < surfaces; surface++) {
                // A clone is used, so the captured original bytes stay intact for reverting.
                _vertexAttributes[surface] = (byte[])prepared[surface].Clone();
                // Standard materials get their private copy now; other surfaces keep their source
                // material until needed.
                if (mesh.SurfaceGetMaterial(surface) is StandardMaterial3D material) {
                    _vertexColourMaterials[surface] = (StandardMaterial3D)material.Duplicate(false);
                    _vertexColourMesh.SurfaceSetMaterial(
                        surface, _vertexColourMaterials[surface]);
                }
            }
            Mesh = _vertexColourMesh;
        }

        // On creation the callback has already run, so it must not run again.
        bool changedAny = created;
        for (int surface = 0; surface < colours.Count; surface++) {
            byte[] attributes = _vertexAttributes[surface];
            bool changed = false;
            for (int vertex = 0; vertex < _vertexCounts[surface]; vertex++) {
                // Byte position of this vertex's colour; for example, stride 12, offset 8 and
                // vertex 3 give 44, so bytes 44 to 47 hold R, G, B and A.
                int at = vertex * _vertexStrides[surface] + _vertexColourOffsets[surface];
                for (int channel = 0; channel < 4; channel++) {
                    // Null entries copy back the captured byte; otherwise the channel is scaled to
                    // 0..255 and rounded by Math.Round's to-even rule, so 0.5 gives 127.5, which
                    // becomes 128.
                    byte value = colours[surface] == null
                        ? _sourceVertexAttributes[surface][at + channel]
                        : (byte)Math.Clamp(Math.Round(colours[surface]![vertex][channel] * 255f), 0, 255);
                    // Only real differences mark the surface, so an unchanged surface is not
                    // uploaded.
                    if (attributes[at + channel] != value) {
                        attributes[at + channel] = value;
                        changed = true;
                    }
                }
            }

            Material material = _vertexColourSource!.SurfaceGetMaterial(surface);
            var source = material as StandardMaterial3D;
            // A coloured, unshaded surface uses a private copy forced to Unshaded, created once
            // from the standard material or from the callback's result.
            if (colours[surface] != null && unshaded) {
                if (_vertexColourMaterials[surface] == null) {
                    source ??= vertexLitSource(material);
                    _vertexColourMaterials[surface] = (StandardMaterial3D)source!.Duplicate(false);
                    _vertexColourMaterials[surface].ShadingMode =
                        BaseMaterial3D.ShadingModeEnum.Unshaded;
                }
                material = _vertexColourMaterials[surface];
            } else if (source != null) {
                _vertexColourMaterials[surface] ??= (StandardMaterial3D)source.Duplicate(false);
                material = _vertexColourMaterials[surface];
            }
            // The shading target is Unshaded for a coloured, unshaded surface, and otherwise the
            // source material's own mode.
            bool lightingChanged = material is StandardMaterial3D owned &&
                owned.ShadingMode != (colours[surface] != null && unshaded
                    ? BaseMaterial3D.ShadingModeEnum.Unshaded : source!.ShadingMode);
            // A reverted ShaderMaterial surface shows up here as a material swap back to the
            // source.
            bool materialChanged = _vertexColourMesh!.SurfaceGetMaterial(surface) != material;
            // A surface with no byte, material or shading difference is skipped entirely.
            if (!changed && !materialChanged && !lightingChanged) continue;
            // On later calls the callback fires only when something actually changes.
            if (!changedAny) {
                beforeChange();
                changedAny = true;
            }
            if (lightingChanged) {
                ((StandardMaterial3D)material).ShadingMode =
                    colours[surface] != null && unshaded
                        ? BaseMaterial3D.ShadingModeEnum.Unshaded : source!.ShadingMode;
            }
            if (materialChanged) _vertexColourMesh.SurfaceSetMaterial(surface, material);
            // The whole buffer is uploaded from offset 0.
            if (changed) _vertexColourMesh.SurfaceUpdateAttributeRegion(surface, 0, attributes);
        }
        return Error.Ok;
    }
    /// <summary>True when this instance has been turned around from its source facing.</summary>
    public bool Mirrored { get; private set; }

    /// <summary>
    /// Public Euler orientation. This follows Modula's mirroring convention.
    /// </summary>
    public Vector3 Angles { get; internal set; }

    /// <summary>
    /// Current public tint, multiplied into each prepared material's original colour.
    /// </summary>
    public SpriteColor Tint { get; private set; } = SpriteColor.White;

    /// <summary>The scale intended by this model.</summary>
    public Vector3 DrawingScale { get; private set; } = Vector3.One;

    /// <summary>Modula's default: apply angles before user scale and motion.</summary>
    public bool ScaleBeforeRotation { get; private set; } = true;

    /// <summary>
    /// Per-surface duplicates installed as override materials; ApplyStyle writes tint and blend
    /// into them, and the texture methods write Uv1Offset.
    /// </summary>
    internal StandardMaterial3D[] AppearanceMaterials = Array.Empty<StandardMaterial3D>();
    /// <summary>
    /// Albedo colours at preparation time, used as the base for tinting so that repeated tints do
    /// not compound.
    /// </summary>
    private Color[] _materialColors = Array.Empty<Color>();
    /// <summary>
    /// Steps of the current motion that have not been applied yet.
    /// </summary>
    public int MotionRemaining => _motionRemaining;

    /// <summary>
    /// Motion state: the style to replay, the steps left, the ticks between steps, and the earliest
    /// actor tick for the next step.
    /// </summary>
    private SpriteStyle? _motion;
    private int _motionRemaining;
    private int _motionPeriod;
    private int _motionNext;

    /// <summary>
    /// The first step can apply no earlier than actorTick + 1; an overflowing tick throws
    /// OverflowException.
    /// </summary>
    public Error StartMotion(SpriteStyle step, int steps, int period, int actorTick) {
        if (!AppearancePrepared || !step.IsValid || steps < 1 || period < 1) return Error.InvalidData;
        // ApplyStyle rejects these fields too; refusing here keeps AdvanceMotion from throwing
        // later.
        if (step.AlignVelocity || step.FacingFromHeading) return Error.InvalidData;
        _motion = step; _motionRemaining = steps; _motionPeriod = period;
        _motionNext = checked(actorTick + 1);
        return Error.Ok;
    }

    /// <summary>
    /// Zeroing the count makes AdvanceMotion return at once.
    /// </summary>
    public void StopMotion() { _motion = null; _motionRemaining = 0; }

    /// <summary>Acknowledge the real actor tick, which is where Modula starts each next step.</summary>
    internal void AdvanceMotion(int actorTick) {
        // Early ticks are ignored; for example, period 3 started at tick 10 applies at ticks 11,
        // 14 and 17 when called every tick.
        if (_motionRemaining == 0 || actorTick < _motionNext) return;
        // The same style is applied each step on top of the current state, so deltas accumulate:
        // AngleDelta 0.1 over 5 steps adds 0.5.
        if (ApplyStyle(_motion!) != Error.Ok)
            throw new InvalidOperationException("Prepared model motion became invalid.");
        _motionRemaining--;
        // The next step is timed from the tick actually seen, so a late call delays every later
        // step.
        _motionNext = checked(actorTick + _motionPeriod);
    }

    // The offset is kept wrapped to the texture period; surfaces whose coordinates would cross a
    // period boundary get their vertex coordinates rewritten instead of a material offset.
    private Vector2 _texturePeriod;
    /// <summary>
    /// Accumulated offset, always wrapped into the range from zero up to the period.
    /// </summary>
    private Vector2 _textureOffset;
    /// <summary>
    /// Per-surface minimum and maximum of the source UVs, used to detect when a surface would cross
    /// a tile boundary.
    /// </summary>
    private Vector2[] _textureMinimum = Array.Empty<Vector2>();
    private Vector2[] _textureMaximum = Array.Empty<Vector2>();
    /// <summary>
    /// Each material's Uv1Offset at preparation; offsets are added to it.
    /// </summary>
    private Vector3[] _textureBase = Array.Empty<Vector3>();
    /// <summary>
    /// Offsets computed in the first pass and written only after every surface has passed.
    /// </summary>
    private Vector3[] _texturePending = Array.Empty<Vector3>();
    /// <summary>
    /// Original UVs; rewrites always start from these, so wrapping error does not accumulate.
    /// </summary>
    private Vector2[][] _textureSource = Array.Empty<Vector2[]>();
    /// <summary>
    /// Raw attribute bytes, stride and UV byte offset; the bytes stay null for surfaces that cannot
    /// be rewritten.
    /// </summary>
    private byte[][] _textureAttributes = Array.Empty<byte[]>();
    private int[] _textureStride = Array.Empty<int>();
    private int[] _textureAt = Array.Empty<int>();
    /// <summary>
    /// Once a surface has been rewritten, it stays in rewrite mode.
    /// </summary>
    private bool[] _textureVertexWrap = Array.Empty<bool>();
    private bool[] _textureRewrite = Array.Empty<bool>();
    /// <summary>
    /// Node-owned mesh copy used for UV rewrites when no vertex-colour mesh is already shown.
    /// </summary>
    private ArrayMesh? _textureMesh;
    public Vector2 TextureOffset => _textureOffset;

    /// <summary>
    /// One-time source preparation: the tileable period is fixed at first use and every
    /// vertex is checked to fit inside it.
    /// </summary>
    public Error PrepareTextureCoordinates(Vector2 period) {
        // The period can be set only once, since a nonzero _texturePeriod is refused.
        if (!AppearancePrepared || !period.IsFinite() || period.X <= 0 || period.Y <= 0 || _texturePeriod != Vector2.Zero)
            return Error.InvalidParameter;
        int surfaces = Mesh.GetSurfaceCount();
        _textureMinimum = new Vector2[surfaces]; _textureMaximum = new Vector2[surfaces];
        _textureBase = new Vector3[surfaces]; _texturePending = new Vector3[surfaces];
        _textureSource = new Vector2[surfaces][];
        _textureAttributes = new byte[surfaces][];
        _textureStride = new int[surfaces];
        _textureAt = new int[surfaces];
        _textureVertexWrap = new bool[surfaces];
        _textureRewrite = new bool[surfaces];
        for (int surface = 0; surface < surfaces; surface++) {
            using Godot.Collections.Array arrays = Mesh.SurfaceGetArrays(surface);
            Vector2[] source = arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
            // The minimum starts at +infinity and the maximum at -infinity, so the first UV sets
            // both.
            Vector2 minimum = new(float.PositiveInfinity, float.PositiveInfinity), maximum = -minimum;
            foreach (Vector2 uv in source) {
                if (!uv.IsFinite()) return Error.InvalidData;
                minimum = minimum.Min(uv); maximum = maximum.Max(uv);
            }
            // The UV span must be strictly smaller than the period; UVs from 0 to 1 with period 1
            // are refused.
            if (source.Length == 0 || maximum.X - minimum.X >= period.X ||
                maximum.Y - minimum.Y >= period.Y) return Error.Unavailable;
            _textureMinimum[surface] = minimum; _textureMaximum[surface] = maximum;
            _textureBase[surface] = ((BaseMaterial3D)AppearanceMaterials[surface]).Uv1Offset;
            _textureSource[surface] = source;
            // Compressed or non-ArrayMesh surfaces get no raw buffer; they can still scroll by
            // material offset, but a needed rewrite later returns Unavailable.
            if (Mesh is not ArrayMesh arrayMesh || (arrayMesh.SurfaceGetFormat(surface) & Mesh.ArrayFormat.FlagCompressAttributes) != 0) continue;
            Mesh.ArrayFormat format = arrayMesh.SurfaceGetFormat(surface);
            int stride = (int)RenderingServer.MeshSurfaceGetFormatAttributeStride((RenderingServer.ArrayFormat)format, source.Length);
            int at = (int)RenderingServer.MeshSurfaceGetFormatOffset((RenderingServer.ArrayFormat)format, source.Length, (int)Mesh.ArrayType.TexUV);
            using var surfaceInfo = RenderingServer.MeshGetSurface(arrayMesh.GetRid(), surface);
            byte[] attributes = surfaceInfo["attribute_data"].AsByteArray();
            // UV needs 8 bytes, two floats, inside the stride; otherwise the buffer is not kept.
            if (stride < 8 || at < 0 || at + 8 > stride || attributes.Length != stride * source.Length) continue;
            _textureAttributes[surface] = attributes; _textureStride[surface] = stride; _textureAt[surface] = at;
        }
        // Only a successful pass sets the period, so a failed preparation can be retried.
        _texturePeriod = period;
        return Error.Ok;
    }

    public Error TranslateTextureCoordinates(Vector2 delta) {
        if (_texturePeriod == Vector2.Zero) return Error.Unconfigured;
        if (!delta.IsFinite()) return Error.InvalidParameter;
        // PosMod wraps the sum; for example, 0.9 plus 0.3 with period 1 gives 0.2.
        Vector2 next = (_textureOffset + delta).PosMod(_texturePeriod);
        for (int surface = 0; surface < _textureMinimum.Length; surface++) {
            // Checks whether the shifted bounds stay in one tile: min 0.2 and max 0.7 with offset
            // 0.5 give 0.7 and 1.2, which span two tiles and so need a rewrite.
            Vector2 oldFirst = (_textureMinimum[surface] + next) / _texturePeriod,
                    oldSecond = (_textureMaximum[surface] + next) / _texturePeriod,
                    oldWrap = new(Mathf.Floor(oldFirst.X), Mathf.Floor(oldFirst.Y));
            _textureRewrite[surface] = _textureVertexWrap[surface] ||
                oldWrap.X != Mathf.Floor(oldSecond.X) || oldWrap.Y != Mathf.Floor(oldSecond.Y);
            if (_textureRewrite[surface]) {
                // Returns before the offset or any material is written.
                if (_textureAttributes[surface] == null) return Error.Unavailable;
                continue;
            }
            // Subtracting whole tiles keeps the shifted UVs in one tile: min 0.6 with offset 0.5
            // lies in tile 1, so the local offset is -0.5 and 0.6 is shown at 0.1.
            Vector2 local = next - oldWrap * _texturePeriod;
            _texturePending[surface] = _textureBase[surface] + new Vector3(local.X, local.Y, 0);
        }
        // The second pass writes only after every surface has passed the first.
        _textureOffset = next;
        for (int surface = 0; surface < _texturePending.Length; surface++) {
            if (!_textureRewrite[surface]) {
                ((BaseMaterial3D)AppearanceMaterials[surface]).Uv1Offset = _texturePending[surface];
                continue;
            }
            _textureVertexWrap[surface] = true;
            ((BaseMaterial3D)AppearanceMaterials[surface]).Uv1Offset = _textureBase[surface];
            Vector2[] source = _textureSource[surface];
            byte[] attributes = _textureAttributes[surface];
            int stride = _textureStride[surface], at = _textureAt[surface];
            for (int vertex = 0; vertex < source.Length; vertex++) {
                // Each vertex wraps on its own, starting from its original UV.
                Vector2 wrapped = (source[vertex] + next).PosMod(_texturePeriod);
                var target = attributes.AsSpan(vertex * stride + at);
                // Float32 values in little-endian order: X at bytes 0 to 3 and Y at bytes 4 to 7
                // of the UV slot.
                System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(target, wrapped.X);
                System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(target[4..], wrapped.Y);
            }
            // Vertex rewrites go to a node-owned mesh, so other users of the source mesh are untouched.
            if (Mesh != _vertexColourMesh && Mesh != _textureMesh)
                Mesh = _textureMesh = (ArrayMesh)Mesh.Duplicate(false);
            ((ArrayMesh)Mesh).SurfaceUpdateAttributeRegion(surface, 0, attributes);
        }
        return Error.Ok;
    }

    /// <summary>
    /// Per-surface hidden flags, plus the override material saved while a surface is hidden.
    /// </summary>
    private bool[] _surfaceHidden = Array.Empty<bool>();
    private Material?[] _surfaceMaterials = Array.Empty<Material?>();
    /// <summary>
    /// Shared material whose alpha of 0 is below the 0.5 scissor threshold, so its pixels are
    /// discarded.
    /// </summary>
    private static StandardMaterial3D HiddenSurface { get; } = new() {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
        AlphaScissorThreshold = .5f, AlbedoColor = new Color(1, 1, 1, 0),
    };

    public Error SetSurfaceVisible(int surface, bool visible) {
        // A null mesh counts as zero surfaces and so yields DoesNotExist.
        int surfaces = Mesh?.GetSurfaceCount() ?? 0;
        if (surface < 0 || surface >= surfaces) return Error.DoesNotExist;
        // A change in surface count reallocates both arrays, which drops any saved materials.
        if (_surfaceHidden.Length != surfaces) {
            _surfaceHidden = new bool[surfaces];
            _surfaceMaterials = new Material[surfaces];
        }
        // Repeating the current state is a no-op, so the saved material is never replaced by
        // HiddenSurface itself.
        if (_surfaceHidden[surface] == !visible) return Error.Ok;
        if (visible) {
            _surfaceHidden[surface] = false;
            SetSurfaceOverrideMaterial(surface, _surfaceMaterials[surface]);
            _surfaceMaterials[surface] = null;
        } else {
            _surfaceHidden[surface] = true;
            // The current override, possibly null or an AppearanceMaterials entry, is kept for
            // restoring.
            _surfaceMaterials[surface] = GetSurfaceOverrideMaterial(surface);
            SetSurfaceOverrideMaterial(surface, HiddenSurface);
        }
        return Error.Ok;
    }

    /// <summary>
    /// Duplicate every surface material once, so later presentation writes can neither touch a
    /// shared mesh nor be erased by a replacement from Godot's importer.
    /// </summary>
    internal Error PrepareAppearance() {
        // A second call changes nothing.
        if (AppearancePrepared) return Error.Ok;
        int surfaces = Mesh?.GetSurfaceCount() ?? 0;
        for (int i = 0; i < surfaces; i++) {
            // Every surface is checked before any material is replaced, so failure leaves the node
            // untouched.
            if (GetActiveMaterial(i) is not StandardMaterial3D) return Error.Unavailable;
        }
        AppearanceMaterials = new StandardMaterial3D[surfaces];
        _materialColors = new Color[surfaces];
        for (int i = 0; i < surfaces; i++) {
            // The active material is duplicated and installed as an override, so the mesh's own
            // material stays as it was.
            var material = (StandardMaterial3D)GetActiveMaterial(i).Duplicate(false);
            SetSurfaceOverrideMaterial(i, material);
            AppearanceMaterials[i] = material;
            _materialColors[i] = material.AlbedoColor;
        }
        // XYZ order matches the Basis.FromEuler call in ApplyStyle, and Angles starts from the
        // current rotation.
        RotationOrder = EulerOrder.Xyz;
        Angles = Rotation;
        DrawingScale = Scale;
        AppearancePrepared = true;
        return Error.Ok;
    }

    /// <summary>
    /// Apply only fields present in the style (Modula has Expression::is_valid for each). This is
    /// deliberately full model presentation, not the 2D sprite subset.
    /// Source angles/mirroring let a placement be canonical while Modula's slot can apply the
    /// graph-level mirror separately, even when doing so repeatedly toggles it.
    /// </summary>
    public Error ApplyStyle(
        SpriteStyle style, bool? sourceMirror = null, Vector3? sourceScale = null,
        Vector3? sourceAngles = null) {
        if (!AppearancePrepared) return Error.Unconfigured;
        if (!style.IsValid) return Error.InvalidData;
        if (style.AlignVelocity || style.FacingFromHeading) return Error.InvalidData;
        // Mirror state lets final style values first return a source slot to source orientation,
        // then apply the new mirror. MirrorAngle negates each Angle{Axis}(Delta).
        bool mirrored = sourceMirror ?? style.TransformMirror ?? Mirrored;
        // Mirroring negates both absolute angles and deltas; for example, AngleY 0.5 with delta
        // 0.1 becomes -0.6 when mirrored.
        float side = style.MirrorAngle && mirrored ? -1 : 1;

        // A uniform Scale replaces the base and the per-axis deltas add to it: base (2,2,2) with
        // Scale 1 and ScaleXDelta 0.5 gives (1.5,1,1).
        Vector3 scale = sourceScale ?? DrawingScale;
        if (style.Scale is float uniform) scale = Vector3.One * uniform;
        scale += new Vector3(style.ScaleXDelta ?? 0, style.ScaleYDelta ?? 0, style.ScaleZDelta ?? 0);
        Vector3 angles = sourceAngles ?? Angles;
        angles.X = (style.AngleX is float x ? x * side : angles.X) + (style.AngleXDelta ?? 0) * side;
        angles.Y = (style.AngleY is float y ? y * side : angles.Y) + (style.AngleYDelta ?? 0) * side;
        angles.Z = (style.Angle is float z ? z * side : angles.Z) + (style.AngleDelta ?? 0) * side;

        // The base colour is the style colour or the current tint, then single channels override
        // it; only the ColorDelta path clamps, to the style's Minimum and Maximum.
        SpriteColor baseColour = style.Color ?? Tint;
        double red = style.Red ?? baseColour.Red, green = style.Green ?? baseColour.Green;
        double blue = style.Blue ?? baseColour.Blue;
        double alpha = style.Opacity ?? baseColour.Alpha;
        if (style.ColorDelta is SpriteColor delta) {
            red = Math.Clamp(red + delta.Red, style.Minimum, style.Maximum);
            green = Math.Clamp(green + delta.Green, style.Minimum, style.Maximum);
            blue = Math.Clamp(blue + delta.Blue, style.Minimum, style.Maximum);
            alpha = Math.Clamp(alpha + delta.Alpha, style.Minimum, style.Maximum);
        }
        // Backend components must be finite before any public state changes.
        if (!scale.IsFinite() || !angles.IsFinite() || !float.IsFinite((float)red) ||
            !float.IsFinite((float)green) || !float.IsFinite((float)blue) ||
            !float.IsFinite((float)alpha)) return Error.InvalidData;

        // State is committed only after every value has passed validation.
        Mirrored = mirrored; DrawingScale = scale; Angles = angles;
        ScaleBeforeRotation = style.ScaleBeforeRotation ?? ScaleBeforeRotation;
        var basis = Basis.FromEuler(angles, EulerOrder.Xyz);
        // Multiplying by the scale on the right scales along the model's own axes before rotating.
        // Scaled applies the scale after rotation.
        Basis = ScaleBeforeRotation ? basis * Basis.FromScale(scale) : basis.Scaled(scale);
        Tint = new SpriteColor(red, green, blue, alpha);
        // Materials are touched only when the style carries a colour or blend field, so
        // transform-only styles leave them unchanged.
        if (style.Color != null || style.ColorDelta != null || style.Red != null || style.Green != null ||
            style.Blue != null || style.Opacity != null || style.Blend != null) {
            for (int i = 0; i < AppearanceMaterials.Length; i++) {
                StandardMaterial3D material = AppearanceMaterials[i];
                // The original albedo is multiplied each time, so tints replace each other instead
                // of stacking.
                material.AlbedoColor = _materialColors[i] * Tint.Drawing;
                if (style.Blend is { } blend) {
                    // Blending forces alpha transparency and disables depth writes; unknown blend
                    // names fall back to Mix.
                    material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                    material.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled;
                    material.BlendMode = blend switch {
                        "add" => BaseMaterial3D.BlendModeEnum.Add,
                        "subtract" => BaseMaterial3D.BlendModeEnum.Sub,
                        _ => BaseMaterial3D.BlendModeEnum.Mix,
                    };
                }
            }
        }
        return Error.Ok;
    }
}
