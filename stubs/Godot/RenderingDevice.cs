// The engine's stand-in (see stubs/README.md): the GPU device; RenderingServer offers none here, so
// these calls are accepted and answer nothing.
namespace Godot;

public partial class RenderingDevice : GodotObject
{
    public enum DataFormat : long
    {
    }

    public enum TextureType : long
    {
        Type2D = 1,
    }

    [System.Flags]
    public enum TextureUsageBits : long
    {
        SamplingBit = 1,
        CanCopyToBit = 256,
    }

    public void FreeRid(Rid @rid) { }
    public Error TextureCopy(Rid @fromTexture, Rid @toTexture, Vector3 @fromPos, Vector3 @toPos, Vector3 @size, uint @srcMipmap, uint @dstMipmap, uint @srcLayer, uint @dstLayer) => Error.Unavailable;
    public Rid TextureCreate(RDTextureFormat @format, RDTextureView @view, Godot.Collections.Array<byte[]> @data = null) => default;
    public RDTextureFormat TextureGetFormat(Rid @texture) => new();
}
