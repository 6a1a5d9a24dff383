// The engine's stand-in (see stubs/README.md): the description of a device texture; it is held.
namespace Godot;

public partial class RDTextureFormat : GodotObject
{
    public RDTextureFormat() { }

    public RenderingDevice.DataFormat Format { get; set; }
    public uint Height { get; set; }
    public RenderingDevice.TextureType TextureType { get; set; }
    public RenderingDevice.TextureUsageBits UsageBits { get; set; }
    public uint Width { get; set; }
}
