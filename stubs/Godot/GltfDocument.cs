namespace Godot;

public partial class GltfDocument : Resource
{
    public GltfDocument() { }
    public Error AppendFromBuffer(byte[] @bytes, string @basePath, GltfState @state, uint @flags = 0) => default!;
    public Error AppendFromBuffer(System.ReadOnlySpan<byte> @bytes, string @basePath, GltfState @state, uint @flags) => default!;
    public Error AppendFromFile(string @path, GltfState @state, uint @flags = 0, string @basePath = "") => default!;
    public Error AppendFromScene(Node @node, GltfState @state, uint @flags = 0) => default!;
    public byte[] GenerateBuffer(GltfState @state) => default!;
    public Node GenerateScene(GltfState @state, float @bakeFps = 30f, bool @trimming = false, bool @removeImmutableTracks = true) => default!;
}
