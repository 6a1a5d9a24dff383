/*
 * Backend that compiles rigged models to bytes and encodes or decodes raster images, tagged with a
 * cache identity string.
 */
using CalnoDex.Imaging;
namespace CalnoDex.Models;
public interface IAssetBackend
{
    string CacheIdentity { get; }
    byte[] CompileModel(RiggedModel model);
    byte[] EncodeImage(RasterImage image);
    RasterImage DecodeImage(byte[] encoded);
}

/// <summary>Ordered action-marker alpha blending.</summary>
public enum RigBlend { Opaque, Mix, Add, Subtract }
