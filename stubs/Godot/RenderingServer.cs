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
        public static readonly StringName FramePostDraw;
    }

    public static event System.Action FramePostDraw;
    public static string GetCurrentRenderingMethod() => default!;
    public static RenderingDevice GetRenderingDevice() => default!;
    public static void GlobalShaderParameterAdd(StringName @name, RenderingServer.GlobalShaderParameterType @type, Variant @defaultValue) { }
    public static void GlobalShaderParameterSet(StringName @name, Variant @value) { }
    public static void MaterialSetParam(Rid @material, StringName @parameter, Variant @value) { }
    public static Godot.Collections.Dictionary MeshGetSurface(Rid @mesh, int @surface) => default!;
    public static uint MeshSurfaceGetFormatAttributeStride(RenderingServer.ArrayFormat @format, int @vertexCount) => default!;
    public static uint MeshSurfaceGetFormatOffset(RenderingServer.ArrayFormat @format, int @vertexCount, int @arrayIndex) => default!;
    public static RenderingServerInstance Singleton { get; private set; } = default!;
    public static Rid TextureGetRdTexture(Rid @texture, bool @srgb = false) => default!;
}
