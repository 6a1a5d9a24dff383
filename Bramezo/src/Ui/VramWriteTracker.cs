/*
 * Collects written VRAM rectangles and, on Flush, invalidates just those regions in the presenter.
 * Past 64 records it falls back to one full invalidation, and then the list is emptied for the
 * next round.
 */
using CalnoDex.Display;
using CalnoDex.Imaging;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Ui;

internal sealed class VramWriteTracker
{
    private readonly List<(int X, int Y, int Width, int Height)> _writes = new();
    private bool _overflow;
    public void Record(int x, int y, int width, int height)
    {
        if (_writes.Count < 64) _writes.Add((x, y, width, height));
        else _overflow = true;
    }

    public void Flush(PortableMenuFramePresenter presenter)
    {
        if (_overflow) presenter.Invalidate();
        else foreach (var (x, y, width, height) in _writes)
            presenter.Invalidate(x, y, width, height);
        _writes.Clear();
        _overflow = false;
    }
}
