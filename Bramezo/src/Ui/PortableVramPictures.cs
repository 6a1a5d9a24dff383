using CalnoDex.Imaging;
using CalnoDex.World;
using Bramezo.Disc;

namespace Bramezo.Ui;

/// <summary>Keeps the textures of a VRAM picture set uploaded and current. Written VRAM
/// rectangles are collected, and on Flush only the pictures that read from them are
/// rendered and uploaded again.</summary>
public sealed class PortableVramPictures : IDisposable
{
    private readonly IPortableFieldPresentation _presentation;
    private readonly VramPictureSet _textures;
    private readonly List<(int X, int Y, int Width, int Height)> _dirty = new();
    private bool _overflow, _disposed;
    public PsxVram Words => _textures.Vram;
    public VramPictureSet Textures => _textures;

    public PortableVramPictures(IPortableFieldPresentation presentation, VramPictureSet textures)
    {
        _presentation = presentation;
        _textures = textures;
        _textures.Vram.Written += OnWritten;
    }

    private void OnWritten(int x, int y, int width, int height)
    {
        // Empty or negative-sized writes are ignored.
        if (width <= 0 || height <= 0) return;
        // Past 128 rectangles the list stops growing, and the next Flush re-renders every texture.
        if (_dirty.Count < 128) _dirty.Add((x, y, width, height));
        else _overflow = true;
    }

    public void Flush()
    {
        if (!_overflow && _dirty.Count == 0) return;
        // Only a texture whose read rectangles cross the written region is rendered again;
        // untouched ones keep their current upload.
        foreach (var key in _textures.Order)
            if (_overflow || IntersectsAny(_textures.Reads(key)))
            {
                var image = _textures.Render(key);
                _presentation.UpdateTexture(key, new RasterImage(image.Width, image.Height, RasterFormat.Rgba8, image.Pixels));
            }
        _dirty.Clear();
        _overflow = false;
    }

    private bool IntersectsAny(IReadOnlyList<(int X, int Y, int Width, int Height)> reads)
    {
        for (int r = 0; r < reads.Count; r++)
        {
            var (x, y, width, height) = reads[r];
            for (int i = 0; i < _dirty.Count; i++)
            {
                var (dx, dy, dw, dh) = _dirty[i];
                // Overlap is tested on half-open ranges, so rectangles that only share an edge do
                // not intersect: x 0 with width 16 misses dx 16.
                if (x < dx + dw && x + width > dx && y < dy + dh && y + height > dy) return true;
            }
        }
        return false;
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // Unsubscribing stops further writes from being collected.
        _textures.Vram.Written -= OnWritten;
    }
}
