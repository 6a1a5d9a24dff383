using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using CalnoDex.Imaging;

namespace CalnoDex.Models;

/// <summary>
/// Godot's side of compiled assets: rigged models become GLB buffers (built by
/// <see cref="RiggedModel3D"/>) and pictures PNG files. A GLB is parsed once per cache key and each
/// <see cref="InstantiateModel"/> builds a fresh scene from it.
/// </summary>
public sealed class GodotAssetBackend : IAssetBackend, IDisposable
{
    private readonly Dictionary<string, (GltfDocument Document, GltfState State)> _parsed = new(StringComparer.Ordinal);

    /// <summary>Artifacts depend on the engine version that wrote them, so it names the cache.</summary>
    public string CacheIdentity => "godot-" + Engine.GetVersionInfo()["string"].AsString() + "-glb-png";

    public byte[] CompileModel(RiggedModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        RiggedModel3D scene = new(model);
        try { return scene.Export(); }
        finally { scene.Free(); }
    }

    public byte[] EncodeImage(RasterImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        using Image picture = Image.CreateFromData(image.Width, image.Height, false,
            image.Format == RasterFormat.Rgba8 ? Image.Format.Rgba8 : Image.Format.L8, image.Pixels);
        return picture.SavePngToBuffer();
    }

    public RasterImage DecodeImage(byte[] encoded) =>
        PixelArtScaler.DecodePng(encoded) ?? throw new InvalidDataException("The picture is not a readable PNG.");

    /// <summary>A new scene of the compiled model; artifact is parsed only the first time cacheKey is seen.</summary>
    public Node3D InstantiateModel(string cacheKey, byte[] artifact)
    {
        if (!_parsed.TryGetValue(cacheKey, out (GltfDocument Document, GltfState State) parsed))
        {
            GltfDocument document = new();
            GltfState state = new();
            Error error = document.AppendFromBuffer(artifact, "", state);
            if (error != Error.Ok)
            {
                state.Dispose();
                document.Dispose();
                throw new InvalidDataException($"The compiled model {cacheKey} could not be read ({error}).");
            }
            _parsed[cacheKey] = parsed = (document, state);
        }
        return parsed.Document.GenerateScene(parsed.State) as Node3D
            ?? throw new InvalidDataException($"The compiled model {cacheKey} holds no 3-D scene.");
    }

    public void Dispose()
    {
        foreach ((GltfDocument document, GltfState state) in _parsed.Values)
        {
            state.Dispose();
            document.Dispose();
        }
        _parsed.Clear();
    }
}
