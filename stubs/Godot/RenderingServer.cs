// The engine's stand-in (see stubs/README.md): there is no renderer, so drawing calls are
// accepted and dropped and there is no rendering device. What the program reads back (a mesh
// surface's attribute stream and its layout) is answered from the meshes themselves.
using System.Runtime.CompilerServices;

namespace Godot;

public static partial class RenderingServer
{
    [System.Flags]
    public enum ArrayFormat : long
    {
        FormatColor = 8,
    }

    public enum GlobalShaderParameterType : long
    {
        Bool = 0,
    }

    public partial class SignalName
    {
        public static readonly StringName FramePostDraw = new("frame_post_draw");
    }

    // Meshes that have been used, so a mesh can be found again by its Rid.
    private static readonly ConditionalWeakTable<Mesh, object> Meshes = new();

    public static event System.Action FramePostDraw;

    // Called by the runner once a frame has been "drawn" (see stubs/README.md).
    internal static void FrameDrawn() => FramePostDraw?.Invoke();

    // No renderer: neither forward_plus nor mobile, so the program takes its plain paths.
    public static string GetCurrentRenderingMethod() => "dummy";

    // There is no rendering device here, as with the engine's headless and OpenGL drivers.
    public static RenderingDevice GetRenderingDevice() => null;

    public static void GlobalShaderParameterAdd(StringName @name, RenderingServer.GlobalShaderParameterType @type, Variant @defaultValue) { }
    public static void GlobalShaderParameterSet(StringName @name, Variant @value) { }
    public static void MaterialSetParam(Rid @material, StringName @parameter, Variant @value) { }

    // The surface as the renderer would hold it; only the attribute stream (colours, UVs and
    // custom channels) is given. An unknown mesh gives an empty stream.
    public static Godot.Collections.Dictionary MeshGetSurface(Rid @mesh, int @surface)
    {
        Mesh? owner = @mesh.IsValid ? Meshes.Select(entry => entry.Key).FirstOrDefault(known => known.GetRid() == @mesh) : null;
        MeshSurface? found = owner is not null && @surface >= 0 && @surface < owner.GetSurfaceCount() ? owner.Surfaces[@surface] : null;
        var info = new Godot.Collections.Dictionary();
        info["format"] = found?.Format ?? 0L;
        info["primitive"] = (long)(found?.Primitive ?? 0);
        info["vertex_count"] = found?.Vertices.Length ?? 0;
        info["attribute_data"] = found?.EncodeAttributes() ?? [];
        return info;
    }

    public static uint MeshSurfaceGetFormatAttributeStride(RenderingServer.ArrayFormat @format, int @vertexCount) =>
        (uint)MeshSurface.AttributeStride((long)@format);

    // Offsets are given for the arrays of the attribute stream; others answer 0.
    public static uint MeshSurfaceGetFormatOffset(RenderingServer.ArrayFormat @format, int @vertexCount, int @arrayIndex) =>
        (uint)MeshSurface.AttributeOffset((long)@format, @arrayIndex);

    public static RenderingServerInstance Singleton { get; } = new();

    public static Rid TextureGetRdTexture(Rid @texture, bool @srgb = false) => default;

    internal static void Track(Mesh mesh) => Meshes.TryAdd(mesh, Meshes);
}
