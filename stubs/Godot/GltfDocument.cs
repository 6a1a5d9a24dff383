// The engine's stand-in (see stubs/README.md): glTF reading and writing is not offered here; every
// append answers Unavailable, so no buffer or scene is made.
namespace Godot;

public partial class GltfDocument : Resource
{
    public GltfDocument() { }

    public Error AppendFromBuffer(byte[] @bytes, string @basePath, GltfState @state, uint @flags = 0) => Error.Unavailable;

    public Error AppendFromFile(string @path, GltfState @state, uint @flags = 0, string @basePath = "") => Error.Unavailable;

    public Error AppendFromScene(Node @node, GltfState @state, uint @flags = 0) => Error.Unavailable;

    public byte[] GenerateBuffer(GltfState @state) => [];

    public Node GenerateScene(GltfState @state, float @bakeFps = 30f, bool @trimming = false, bool @removeImmutableTracks = true) => null;
}
