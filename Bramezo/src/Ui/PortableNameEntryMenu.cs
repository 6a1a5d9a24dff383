/*
 * Runs a glyph-by-glyph name entry screen for a NameEntryState. Present takes the state and a
 * close callback. Input actions move a wrapping cursor, type or erase glyphs through the state, or
 * end entry. Every change redraws an overlay layer, and a successful End clears the layer and then
 * runs the callback.
 */
using CalnoDex.Display;
using CalnoDex.Flow;

namespace Bramezo.Ui;
public sealed class PortableNameEntryMenu : IDisposable
{
    private readonly IScreenOverlay _overlay;
    /// <summary>
    /// The cursor ranges over 0..Glyphs.Length inclusive; the extra index Glyphs.Length is the slot
    /// that ends entry instead of typing.
    /// </summary>
    private const string Glyphs = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private NameEntryState? _state;
    private Action? _closed;
    private int _cursor;

    public PortableNameEntryMenu(IScreenOverlay overlay) => _overlay = overlay;
    public bool IsOpen => _state is not null;
    public NameEntryState? State => _state;
    public string Status { get; private set; } = "";
    /// <summary>
    /// The wrapped callback makes state.Finish(receipt) run before the caller's own callback.
    /// </summary>
    public bool OpenDisc(NameEntryState state, PresentationReceipt receipt, Action closed) =>
        Present(state, () => { state.Finish(receipt); closed(); });

    public bool Present(NameEntryState state, Action closed)
    {
        if (IsOpen || !state.IsOpen) return false;
        // The cursor starts on the end slot, not on the first glyph.
        _state = state; _closed = closed; _cursor = Glyphs.Length;
        Refresh("");
        return true;
    }

    private void Refresh(string status)
    {
        Status = status;
        if (_state is null) { _overlay.ClearLayer("name_entry"); return; }
        // The layer holds only a full-screen background and an inner panel on a 320x224 canvas;
        // Status is exposed through the property rather than drawn here.
        var layer = new OverlayLayer { VirtualWidth = 320, VirtualHeight = 224, Order = 65 };
        layer.Pin(OverlayPin.Left);
        layer.Rect(0, 0, 320, 224, new(4, 6, 18, 250));
        layer.Rect(24, 24, 272, 176, new(16, 26, 64, 240));
        _overlay.SetLayer("name_entry", layer);
    }

    public NameEntryResult Type(char glyph)
    {
        if (_state is null) return NameEntryResult.None;
        var result = _state.Type(glyph);
        Refresh(result == NameEntryResult.Invalid ? "That glyph is not available." :
            result == NameEntryResult.Full ? "The name is full." : "");
        return result;
    }

    public NameEntryResult Erase()
    {
        if (_state is null) return NameEntryResult.None;
        var result = _state.Erase();
        Refresh("");
        return result;
    }
    public NameEntryResult Reset()
    {
        if (_state is null) return NameEntryResult.None;
        var result = _state.Reset();
        Refresh("");
        return result;
    }
    public NameEntryResult End()
    {
        if (_state is null) return NameEntryResult.None;
        var result = _state.Enter();
        // Anything other than Entered, such as an empty name, leaves the menu open with a prompt.
        if (result != NameEntryResult.Entered) { Refresh("Enter a name first."); return result; }
        // The callback is copied and the fields cleared first, so the callback sees IsOpen false
        // and may present a new state.
        var closed = _closed;
        _state = null; _closed = null;
        _overlay.ClearLayer("name_entry");
        closed?.Invoke();
        return result;
    }
    public bool HandleInputAction(string action)
    {
        if (!IsOpen) return false;
        switch (action)
        {
            case "ui_cancel":
                // Cancel erases a glyph; it never closes the menu.
                Erase(); return true;
            case "ui_accept":
                if (_cursor >= Glyphs.Length) End(); else Type(Glyphs[_cursor]); return true;
            case "ui_left":
                // Steps left with wrap-around: with 62 glyphs, (0 + 62) % 63 = 62 moves from the
                // first glyph to the end slot, and (62 + 62) % 63 = 61 moves back onto the last
                // glyph.
                _cursor = (_cursor + Glyphs.Length) % (Glyphs.Length + 1); Refresh(""); return true;
            case "ui_right":
                _cursor = (_cursor + 1) % (Glyphs.Length + 1); Refresh(""); return true;
            default: return false;
        }
    }
    /// <summary>
    /// Dispose only removes the layer; it neither clears the state nor runs the close callback.
    /// </summary>
    public void Dispose() => _overlay.ClearLayer("name_entry");
}
