/*
 * Shows the title menu through a frame presenter. Prepare loads the menu program, font and VRAM
 * from the first disc it is given. Show and Hide toggle visibility and redraw. Up and down wrap
 * the selection, and accept raises one of three events depending on the selection.
 */
using CalnoDex.Display;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Ui;
public sealed class PortableTitleMenu : IDisposable
{
    /// <summary>
    /// Maps each selection position to the value drawn by MenuTitleScreen.Draw. Positions 0, 1 and
    /// 3 raise events; position 2 raises none.
    /// </summary>
    public static readonly int[] Entries = [2, 1, 0, 3];
    private readonly PortableMenuFramePresenter _presenter;
    private MenuProgram? _program;
    private BramezoFont? _font;
    private MenuVram? _vram;
    private int _selection;
    private bool _visible;

    public bool Visible => _visible;
    public int Selection => _selection;
    public bool DrawsRetail => _program is not null;
    public event Action? NewGameRequested, ContinueRequested, SettingsRequested;
    public PortableTitleMenu(IScreenOverlay overlay) => _presenter = new PortableMenuFramePresenter(overlay, "title_menu", 55);

    public void Prepare(BramezoDisc disc)
    {
        // Only the first disc is used; later calls are ignored even with another disc.
        if (_program is not null) return;
        _program = MenuProgram.Load(disc);
        _font = BramezoFont.Load(disc);
        _vram = new(_program, _font, disc);
        _presenter.Vram = _vram.Vram;
    }

    public void Show(int initialSelection = 0)
    {
        _visible = true;
        // Out-of-range values are clamped, e.g. 7 becomes 3 and -1 becomes 0.
        _selection = Math.Clamp(initialSelection, 0, Entries.Length - 1);
        Draw();
    }

    public void Hide()
    {
        _visible = false;
        _presenter.Clear();
    }

    public bool HandleInputAction(string action)
    {
        if (!_visible) return false;
        switch (action)
        {
            case "ui_up":
                // Adding Length - 1 steps up without going negative: 0 wraps to 3.
                _selection = (_selection + Entries.Length - 1) % Entries.Length;
                Draw();
                return true;
            case "ui_down":
                _selection = (_selection + 1) % Entries.Length;
                Draw();
                return true;
            case "ui_accept" when _selection == 0:
                NewGameRequested?.Invoke();
                return true;
            case "ui_accept" when _selection == 1:
                ContinueRequested?.Invoke();
                return true;
            case "ui_accept" when _selection == 3:
                SettingsRequested?.Invoke();
                return true;
            // Accept on position 2 is consumed with no event.
            case "ui_accept":
                return true;
            default: return false;
        }
    }

    private void Draw()
    {
        // Before Prepare nothing is drawn, so Show only marks the menu visible.
        if (!_visible || _program is null || _font is null) return;
        MenuOrderTable frame = new();
        MenuTitleScreen.Draw(_program, Entries[_selection], frame, _vram!);
        _presenter.Invalidate();
        _presenter.Present(frame.Drawn());
    }

    public void Dispose() => _presenter.Dispose();
}
