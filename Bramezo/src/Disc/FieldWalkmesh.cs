/*
 * Parses a field walkmesh section into per-layer triangle and vertex arrays and a material flags
 * table, all inside the constructor. A 24-byte header gives the layer count, each layer's triangle
 * byte count and the material table offset. Per-layer triangle and vertex offsets follow the
 * header. Each triangle row is decoded and its material word looked up. The layer's vertices are
 * then read only up to the highest index its triangles use. Offsets are checked against the
 * section length before reading, and a failure throws InvalidDataException.
 */
using System.Buffers.Binary;

namespace Bramezo.Disc;

/// <summary>A field's walkmesh section: up to four layers of 14-byte triangle rows, the 8-byte vertex rows they index, and the material table.</summary>
public sealed class FieldWalkmesh
{
    public WalkmeshLayer[] Layers { get; } = [];

    /// <summary>One flags word per material id, read from the section's material table.</summary>
    public uint[] Materials { get; } = [];

    /// <param name="data">The walkmesh section.</param>
    public FieldWalkmesh(byte[] data)
    {
        if (data.Length < 24)
            throw new InvalidDataException("Walkmesh: header shorter than 24 bytes.");
        // Header word 0 is the layer count, words 1 to 4 hold each layer's triangle byte count,
        // and word 5 holds the material table offset.
        int layers = BinaryPrimitives.ReadInt32LittleEndian(data);
        if (layers is < 0 or > MaxLayers)
            throw new InvalidDataException($"Walkmesh: {layers} layers (at most {MaxLayers}).");
        int materials = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(20));
        if (materials < 0 || materials > data.Length)
            throw new InvalidDataException($"Walkmesh: material table at {materials:#x} is outside the section.");

        Layers = new WalkmeshLayer[layers];
        // The highest material id any triangle uses: the table covers it, or up to 256 entries as far as the
        // section holds them.
        int highest = -1;
        for (int layer = 0; layer < layers; layer++)
        {
            // This is a byte count, not a triangle count, and the 24-byte length check already
            // covers it.
            int triangles = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4 + layer * 4));
            if (24 + layer * 8 + 8 > data.Length)
                throw new InvalidDataException($"Walkmesh: layer {layer} offsets are outside the section.");
            int triangleData = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(24 + layer * 8));
            int vertexData = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(24 + layer * 8 + 4));
            // The byte count rounds down to whole 14-byte rows, so 100 bytes gives 7 triangles
            // using 98 bytes, and the last 2 bytes are ignored.
            if (triangles < 0 || triangleData < 0 || triangleData + (triangles / TriangleSize) * TriangleSize > data.Length)
                throw new InvalidDataException($"Walkmesh: layer {layer} triangles ({triangles} bytes at {triangleData:#x}) leave the section.");

            var layerTriangles = new WalkmeshTriangle[triangles / TriangleSize];
            int highestVertex = -1;
            for (int triangle = 0; triangle < layerTriangles.Length; triangle++)
            {
                int row = triangleData + triangle * TriangleSize;
                short ToShort(int at) => BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(row + at));
                byte material = data[row + 12];
                // Material ids index 4-byte entries, so id 3 with the table at 0x200 reads the
                // word at 0x20C.
                int materialOffset = materials + material * 4;
                if (materialOffset + 4 > data.Length)
                    throw new InvalidDataException($"Walkmesh: layer {layer} triangle {triangle} material {material} is outside the section.");
                layerTriangles[triangle] = new WalkmeshTriangle(
                    A: ToShort(0), B: ToShort(2), C: ToShort(4),
                    AB: ToShort(6), BC: ToShort(8), CA: ToShort(10),
                    material, Flags: data[row + 13],
                    MaterialFlags: BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(materialOffset)));
                if (layerTriangles[triangle].A < 0 || layerTriangles[triangle].B < 0 || layerTriangles[triangle].C < 0)
                    throw new InvalidDataException($"Walkmesh: layer {layer} triangle {triangle} has a negative vertex index.");
                // A neighbour of -1 marks an open edge, and any other neighbour must be a triangle
                // in this same layer.
                foreach (short neighbour in new[] { layerTriangles[triangle].AB, layerTriangles[triangle].BC, layerTriangles[triangle].CA })
                    if (neighbour < -1 || neighbour >= layerTriangles.Length)
                        throw new InvalidDataException($"Walkmesh: layer {layer} triangle {triangle} neighbour {neighbour} is outside the layer's {layerTriangles.Length} triangles.");
                highestVertex = Math.Max(highestVertex, Math.Max(layerTriangles[triangle].A, Math.Max(layerTriangles[triangle].B, layerTriangles[triangle].C)));
                highest = Math.Max(highest, material);
            }

            // Only vertices up to the highest referenced index are read, so a layer without
            // triangles reads none. Each 8-byte row yields three shorts, and its last two bytes go
            // unread.
            if (vertexData < 0 || vertexData + (highestVertex + 1) * VertexSize > data.Length)
                throw new InvalidDataException($"Walkmesh: layer {layer} vertex table ({highestVertex + 1} vertices at {vertexData:#x}) leaves the section.");
            var positions = new short[(highestVertex + 1) * 3];
            for (int vertex = 0; vertex <= highestVertex; vertex++)
                for (int axis = 0; axis < 3; axis++)
                    positions[vertex * 3 + axis] = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(vertexData + vertex * VertexSize + axis * 2));
            Layers[layer] = new() { Triangles = layerTriangles, Vertices = positions };
        }

        // For example, a highest id of 5 with 128 bytes after the table gives max(6, 32) = 32
        // entries. The first term keeps every used id in range, and the per-triangle checks
        // already proved those ids readable.
        Materials = new uint[Math.Max(highest + 1, Math.Min(256, (data.Length - materials) / 4))];
        for (int i = 0; i < Materials.Length; i++)
            Materials[i] = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(materials + i * 4));
    }

    public const int MaxLayers = 4, TriangleSize = 14, VertexSize = 8;
}
