/*
 * Shows a party organisation screen through a frame presenter. Present stores the state and
 * callback. Prepare loads the menu program and VRAM from the current disc and writes party names,
 * and then Draw renders a fresh frame. Input actions map to Press, which forwards moves and
 * choices to the state, picks a status message from the result, and redraws, or closes when the
 * state reports Leave.
 */
using CalnoDex.Display;
using CalnoDex.Flow;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Ui;
public sealed class PortablePartyMenu : IDisposable
{
    private readonly Func<BramezoDisc> _getDisc;
    private readonly PortableMenuFramePresenter _presenter;
    private PartyOrganizationState? _state;
    private Action? _closed;
    private MenuProgram? _program; private MenuVram? _vram; private BramezoDisc? _disc;
    public PortablePartyMenu(IScreenOverlay overlay, Func<BramezoDisc> getDisc) { _getDisc = getDisc; _presenter = new PortableMenuFramePresenter(overlay, "party_menu", 60); }
    public bool IsOpen => _state is not null;
    public PartyOrganizationState? State => _state;
    public MenuOrderTable? DrawnFrame { get; private set; }
    public string Status { get; private set; } = "";
    /// <summary>
    /// The wrapper runs state.Finish(receipt) before the caller's callback.
    /// </summary>
    public bool OpenDisc(PartyOrganizationState state, PresentationReceipt receipt, Action closed) =>
        Present(state, () => { state.Finish(receipt); closed(); });

    public bool Present(PartyOrganizationState state, Action closed)
    {
        // Refuses while another state is shown or when the given state is already closed.
        if (IsOpen || !state.IsOpen) return false;
        _state = state; _closed = closed; Status = "";
        Prepare(); Draw();
        return true;
    }

    public void Close()
    {
        // Hides and clears the fields before invoking, so the callback sees the menu closed.
        var closed = _closed;
        Hide();
        _state = null; _closed = null;
        closed?.Invoke();
    }

    private void Prepare()
    {
        var disc = _getDisc();
        // Reloads only when nothing is loaded or the disc getter returns a different instance;
        // reference equality is used, not content.
        if (_program is null || !ReferenceEquals(_disc, disc))
        {
            _program = MenuProgram.Load(disc, 4);
            _vram = new(_program, BramezoFont.Load(disc), disc);
            _disc = disc;
            _presenter.Vram = _vram.Vram;
        }
        // Names are rewritten on every Present, even when the program is reused. Each id is
        // resolved by the campaign's name table, with the disc's installed name for that id passed
        // along.
        string[] installed = BramezoNames.Load(disc);
        var world = _state!.Campaign;
        _vram!.PartyOrderNames(id => world.Names.Resolve(id, installed[id]));
    }

    private void Draw()
    {
        var state = _state!;
        var frame = new MenuOrderTable();
        MenuPartyScreen.Draw(_program!, MenuPartyScreen.View(state.Campaign, state, 0), frame);
        // Invalidating the whole presenter before Present makes each draw replace the previous
        // frame completely.
        _presenter.Invalidate();
        _presenter.Present(frame.Drawn());
        DrawnFrame = frame;
    }

    private void Hide()
    {
        DrawnFrame = null;
        _presenter.Clear();
    }

    public PartyOrganizationResult Press(string input)
    {
        var state = _state;
        if (state is null) return PartyOrganizationResult.None;
        var result = PartyOrganizationResult.None;
        switch (input)
        {
            case "up": state.Move(-1); break;
            case "down": state.Move(1); break;
            case "left": state.Select(PartySide.Party); break;
            case "right": state.Select(PartySide.Reserve); break;
            case "accept": result = state.Confirm(); break;
            case "cancel": result = state.Back(); break;
            // Only HandleInputAction's six mapped inputs are safe here; any other string throws.
            default: throw new ArgumentException("Unknown party organisation input: " + input);
        }
        // Leave closes without setting Status or redrawing.
        if (result == PartyOrganizationResult.Leave) { Close(); return result; }
        // Results not named here, such as None, fall back on whether a member is already picked.
        Status = result == PartyOrganizationResult.Picked ? "Choose who to exchange with." :
            result == PartyOrganizationResult.Swapped ? "Exchanged." :
            result == PartyOrganizationResult.Refused ? "That exchange is not possible." :
            state.Picked ? "Choose who to exchange with." : "Choose a member to exchange.";
        Draw();
        return result;
    }

    public bool HandleInputAction(string action)
    {
        if (!IsOpen) return false;
        var input = action switch { "ui_up" => "up", "ui_down" => "down", "ui_left" => "left", "ui_right" => "right", "ui_accept" => "accept", "ui_cancel" => "cancel", _ => null };
        if (input is null) return false;
        Press(input);
        return true;
    }
    public void Dispose() => _presenter.Dispose();
}
