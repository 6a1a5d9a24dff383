/*
 * Shows a single GearShopState through a menu frame presenter on the screen overlay. OpenDisc
 * loads the menu program, font and menu VRAM only when the disc object changes, stores the state,
 * receipt and close callback, and draws. Press sends a button to whichever sub-view is active
 * (question, then list, then sale) or to the main view, closes when the state reports it has
 * closed, and otherwise redraws. PhysicsProcess turns elapsed time into 60 Hz ticks and redraws
 * every sixth tick. Close cancels the state with the stored receipt and then runs the callback.
 */
using CalnoDex.Display;
using CalnoDex.Flow;
using CalnoDex.Imaging;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Ui;

/// <summary>Presents one staged gear-shop instance on the field overlay.</summary>
public sealed class PortableGearShopMenu : IDisposable
{
    private readonly Func<BramezoDisc> _getDisc;
    private readonly PortableMenuFramePresenter _presenter;
    private GearShopState? _state;
    private Action? _closed;
    private PresentationReceipt _receipt;
    private MenuProgram? _program;
    private BramezoFont? _font;
    private MenuVram? _vram;
    private BramezoDisc? _disc;
    private double _accumulator;
    private int _tick;

    public bool IsOpen => _state != null;
    public GearShopState? State => _state;
    public MenuOrderTable? DrawnFrame { get; private set; }

    public PortableGearShopMenu(IScreenOverlay overlay, Func<BramezoDisc> getDisc)
    {
        _getDisc = getDisc;
        _presenter = new PortableMenuFramePresenter(overlay, "gear_shop_menu", 60);
    }

    public bool OpenDisc(GearShopState state, in PresentationReceipt receipt, Action closed)
    {
        // Opening fails if a shop is already open, if the receipt does not match the state's own
        // receipt, or if the state has no campaign.
        if (IsOpen || state.Receipt != receipt || state.Campaign == null) return false;
        BramezoDisc disc = _getDisc();
        // Menu assets are cached per disc reference and reloaded only when getDisc returns a
        // different object.
        if (_program == null || !ReferenceEquals(_disc, disc))
        {
            _program = MenuProgram.Load(disc, 8);
            _font = BramezoFont.Load(disc);
            _vram = new MenuVram(_program, _font, disc);
            _disc = disc;
            _presenter.Vram = _vram.Vram;
        }
        _state = state;
        _receipt = receipt;
        _closed = closed;
        _accumulator = 0;
        _tick = 0;
        Draw();
        return true;
    }

    public void Close()
    {
        if (_state == null) return;
        // The fields are copied and cleared first, so IsOpen is already false by the time Cancel
        // and the close callback run.
        PresentationReceipt receipt = _receipt;
        Action? closed = _closed;
        GearShopState state = _state;
        _state = null;
        _closed = null;
        DrawnFrame = null;
        _presenter.Clear();
        state.Cancel(in receipt);
        closed?.Invoke();
    }

    public bool Press(int button)
    {
        GearShopState? state = _state;
        // Only buttons 0 to 5 are accepted; anything else is reported as unhandled.
        if (state == null || button < 0 || button > 5) return false;
        if (state.Question != null) state.QuestionPress(button);
        else if (state.List != null) state.ListPress(button);
        else if (state.Sale != null) state.SalePress(button);
        // Button 5 closes the shop from its main view.
        else if (button == 5) { Close(); return true; }
        else state.Move(button);
        // Any press may end the state, and in that case the overlay is cleared through Close
        // instead of being redrawn.
        if (!state.IsOpen) { Close(); return true; }
        Draw();
        return true;
    }

    public void PhysicsProcess(double delta)
    {
        if (_state == null) return;
        // Delta is counted in 60ths. A delta of 1/60 adds 1.0 and gives one tick, and the 0.999999
        // threshold absorbs rounding. The sixth-tick check looks only at the final tick of the
        // call.
        _accumulator += delta * 60.0;
        bool changed = false;
        while (_accumulator >= 0.999999)
        {
            _accumulator -= 1.0;
            _tick++;
            changed = true;
        }
        if (changed && _tick % 6 == 0) Draw();
    }

    public bool HandleInputAction(string action)
    {
        if (!IsOpen) return false;
        int button = PortableMenuFramePresenter.MapMenuButton(action);
        return button >= 0 && Press(button);
    }

    private void Draw()
    {
        GearShopState? state = _state;
        // Nothing is drawn until a shop is open and the disc's menu assets are loaded.
        if (state == null || _program == null || _font == null || _vram == null || _disc == null) return;
        MenuOrderTable table = new();
        MenuGearShopScreen.Main(_program, _font, MenuGearShopScreen.View(state), table, null, null, true);
        _presenter.Invalidate();
        _presenter.Present(table.Drawn());
        DrawnFrame = table;
    }

    public void Dispose() => _presenter.Dispose();
}
