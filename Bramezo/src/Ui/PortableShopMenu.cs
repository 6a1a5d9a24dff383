/*
 * Drives a merchant's ShopState through a loaded menu program. OpenDisc checks the receipt, loads
 * resources and starts an opening animation. Press forwards buttons to the shop and starts an
 * entering or leaving animation on certain page changes. PhysicsProcess advances those animation
 * frames and, on the Buy and Sell pages, a tick whose phase triggers redraws. Show checks the
 * state and draws the current page, uploading texts only when the page changes.
 */
using CalnoDex.Display;
using CalnoDex.Flow;
using CalnoDex.Imaging;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Ui;
public sealed class PortableShopMenu : IDisposable
{
    private readonly Func<BramezoDisc> _getDisc;
    private readonly Action<string> _onError;
    private readonly PortableMenuFramePresenter _presenter;
    private ShopState? _shop;
    private Action? _closed;
    /// <summary>
    /// Kept so Close can hand it back to shop.Cancel.
    /// </summary>
    private PresentationReceipt _receipt;
    private MenuProgram? _merchant;
    private BramezoFont? _merchantFont;
    private MenuVram? _merchantVram;
    private BramezoDisc? _merchantDisc;
    /// <summary>
    /// Cleared by Prepare on every open, so party portraits are uploaded again on the first Show.
    /// </summary>
    private bool _portraitsLoaded;
    /// <summary>
    /// Page last drawn, used to upload page texts only on arrival. During a leave from Buy it holds
    /// Buy, so Main's item texts are loaded once the leave ends.
    /// </summary>
    private ShopPage _drawnPage;
    /// <summary>
    /// _accumulator feeds _sourceTick; _openingAccumulator feeds the animation frame counters.
    /// </summary>
    private double _accumulator, _openingAccumulator;
    /// <summary>
    /// A counter of -1 means that animation is inactive; any counter at 0 or above makes the menu
    /// Animating.
    /// </summary>
    private int _openingFrame = -1, _categoriesFrame = -1, _buyFrame = -1, _sellFrame = -1, _leaveFrame = -1, _sourceTick;
    /// <summary>
    /// Phase of the last drawn frame; PhysicsProcess redraws only when the phase moves away from
    /// it.
    /// </summary>
    private int _renderedPhase;
    /// <summary>
    /// Buy view captured before the press that leaves Buy, drawn once on Main during the leave.
    /// </summary>
    private MenuShopBuyView? _leftBuy;
    /// <summary>
    /// Passed to the Main drawing. It is set on returning to Main and kept only while the selection
    /// stays the same.
    /// </summary>
    private bool _arcUndimmed;

    public PortableShopMenu(IScreenOverlay overlay, Func<BramezoDisc> getDisc, Action<string> onError)
    {
        _getDisc = getDisc;
        _onError = onError;
        _presenter = new PortableMenuFramePresenter(overlay, "shop_menu", 60);
    }

    private bool Animating => _openingFrame >= 0 || _categoriesFrame >= 0 || _buyFrame >= 0 || _sellFrame >= 0 || _leaveFrame >= 0;
    public bool Opening => IsOpen && Animating;
    public bool IsOpen => _shop is not null;
    public ShopState? State => _shop;
    public int SourceTick => _sourceTick;
    public MenuOrderTable? DrawnFrame { get; private set; }

    public bool OpenDisc(ShopState shop, in PresentationReceipt receipt, Action closed)
    {
        // Requires no open shop, a shop receipt equal to the given one, and a campaign.
        if (IsOpen || shop.Receipt is not { } expected || receipt != expected || shop.Campaign is null) return false;
        Prepare(_getDisc());
        _shop = shop;
        _closed = closed;
        _receipt = receipt;
        _sourceTick = _renderedPhase = 0;
        _accumulator = _openingAccumulator = 0;
        // Only the opening animation runs at first.
        _openingFrame = 0;
        _categoriesFrame = _buyFrame = _sellFrame = _leaveFrame = -1;
        _arcUndimmed = false;
        return Show(shop);
    }

    public bool Press(int button)
    {
        var shop = _shop;
        // The uint cast also rejects negatives, so only buttons 0..5 pass.
        if (shop is null || (uint)button > 5) return false;
        // Input is swallowed during any animation but still reports success, so HandleInputAction
        // raises no error.
        if (Animating) return true;
        var previous = shop.Page;
        var previousSelection = shop.Selection;
        // Captured before shop.Press changes the page, so the leave animation can still show the
        // Buy page.
        var previousBuyView = previous == ShopPage.Buy && _merchant is not null ? MenuShopBuyScreen.View(_merchantDisc!, _merchant, shop, _sourceTick) : null;
        shop.Press(button, shop.Campaign!.PartyFrameMask);
        if (previous == ShopPage.Main && shop.Page == ShopPage.Categories)
        {
            _categoriesFrame = 0;
            _openingAccumulator = 0;
        }
        if (previous == ShopPage.Main && shop.Page == ShopPage.Buy)
        {
            _buyFrame = 0;
            _openingAccumulator = 0;
        }
        if (previous == ShopPage.Categories && shop.Page == ShopPage.Sell)
        {
            _sellFrame = 0;
            _openingAccumulator = 0;
        }
        // && binds tighter than ||, so this matches Buy to Main or Sell to Categories.
        if (previous == ShopPage.Buy && shop.Page == ShopPage.Main || previous == ShopPage.Sell && shop.Page == ShopPage.Categories)
        {
            _leaveFrame = 0;
            _leftBuy = previousBuyView;
            _openingAccumulator = 0;
        }
        // For example, Buy to Main sets it true; a later press that moves the Main selection sets
        // it false.
        if (shop.Page == ShopPage.Main) _arcUndimmed = previous != ShopPage.Main || (_arcUndimmed && shop.Selection == previousSelection);
        if (shop.Page == ShopPage.Closed) { Close(); return true; }
        // The tick restarts only on entering Buy or Sell from outside them. Returning from a
        // confirm or cancel page keeps the running tick.
        bool reset = (shop.Page is ShopPage.Buy or ShopPage.Sell) &&
            !(previous is ShopPage.Buy or ShopPage.Sell or ShopPage.BuyConfirm or ShopPage.BuyCancel or ShopPage.SellConfirm or ShopPage.SellCancel);
        if (reset) { _sourceTick = 0; _accumulator = 0; }
        var result = Show(shop);
        // Records the drawn phase so PhysicsProcess does not redraw the same frame at once.
        _renderedPhase = Phase(_sourceTick);
        return result;
    }

    public void Close()
    {
        if (_shop is null) return;
        var receipt = _receipt;
        var closed = _closed;
        var shop = _shop;
        // Fields and presenter are cleared before shop.Cancel and the callback, so both see the
        // menu closed.
        _shop = null; _closed = null;
        DrawnFrame = null;
        _drawnPage = ShopPage.Closed;
        _presenter.Clear();
        shop.Cancel(receipt);
        closed?.Invoke();
    }

    /// <summary>Retail phase = (4 - ticks / 6) mod 5.</summary>
    private static int Phase(int ticks) => PsxMath.Mod(4 - ticks / 6, 5);

    public void PhysicsProcess(double delta)
    {
        var shop = _shop;
        if (shop is null) return;
        if (Animating)
        {
            // Counts 60 steps per unit of delta.
            _openingAccumulator += delta * 60;
            bool changed = false;
            // The 0.999999 threshold lets a float sum just under one still count as a step. The
            // Animating check stops extra steps once the leave animation has ended.
            while (_openingAccumulator >= 0.999999 && Animating)
            {
                _openingAccumulator -= 1;
                changed = true;
                // Only the first active counter advances, in the order opening, categories, buy,
                // sell. The leave animation ends after one step.
                if (_openingFrame >= 0) _openingFrame++;
                else if (_categoriesFrame >= 0) _categoriesFrame++;
                else if (_buyFrame >= 0) _buyFrame++;
                else if (_sellFrame >= 0) _sellFrame++;
                else { _leaveFrame = -1; _leftBuy = null; }
            }
            // The frame is redrawn only if at least one step was taken.
            if (changed && !Show(shop)) _onError("Original shop presentation failed.");
            return;
        }
        // The tick runs only on the Buy and Sell pages.
        if (shop.Page is not ShopPage.Buy and not ShopPage.Sell) return;
        _accumulator += delta * 60;
        while (_accumulator >= 0.999999) { _accumulator -= 1; _sourceTick++; }
        var phase = Phase(_sourceTick);
        // The phase depends on _sourceTick / 6, so a redraw happens at most once per 6 ticks.
        if (phase == _renderedPhase) return;
        _renderedPhase = phase;
        if (!Show(shop)) _onError("Original shop presentation failed.");
    }

    public bool HandleInputAction(string action)
    {
        if (!IsOpen) return false;
        var button = PortableMenuFramePresenter.MapMenuButton(action);
        if (button < 0) return false;
        if (!Press(button)) _onError("Original shop input failed.");
        return true;
    }

    private void Prepare(BramezoDisc disc)
    {
        // Resources are reloaded only when nothing is loaded or the disc instance differs.
        if (_merchant is null || !ReferenceEquals(_merchantDisc, disc))
        {
            _merchant = MenuProgram.Load(disc, 7);
            _merchantFont = BramezoFont.Load(disc);
            _merchantVram = new(_merchant, _merchantFont, disc);
            _merchantDisc = disc;
            _presenter.Vram = _merchantVram.Vram;
        }
        _portraitsLoaded = false;
        _drawnPage = ShopPage.Closed;
    }

    private bool Show(ShopState state)
    {
        // Rejects a closed or inconsistent state: cursor 0..7, non-negative scroll, selection 0..2
        // on Main and category 0..3 on Categories.
        if (state.Campaign is null || state.Page == ShopPage.Closed || (uint)state.Cursor > 7 || state.Scroll < 0) return false;
        if (state.Page == ShopPage.Main && (uint)state.Selection > 2 || state.Page == ShopPage.Categories && (uint)state.Category > 3)
            return false;
        var program = _merchant ?? throw new InvalidOperationException("The merchant program is not loaded.");
        var vram = _merchantVram!;
        var text = MenuText.For(_merchantDisc!);
        MenuOrderTable frame = new();
        // Party slots come from a MainMenuState opened on the campaign; negative slots are empty
        // and get no portrait.
        if (!_portraitsLoaded)
        {
            MainMenuState entry = new();
            entry.Open(state.Campaign, 0);
            for (int slot = 0; slot < 3; slot++)
                if (entry.Party[slot] >= 0) vram.Portrait(slot, entry.Party[slot]);
            _portraitsLoaded = true;
        }
        switch (state.Page)
        {
            case ShopPage.Main:
                // Item texts are skipped during the leave step and on repeated Main draws.
                if (_drawnPage != ShopPage.Main && _leaveFrame != 0) vram.MenuTexts(MenuShopScreen.ItemTextIds(program), 2);
                if (_openingFrame >= 0)
                {
                    // The drawing returns true on its last frame; setting -1 then lets Animating
                    // end.
                    if (MenuShopScreen.Opening(program, _merchantFont!, state.Selection, _openingFrame, frame)) _openingFrame = -1;
                }
                else if (_leaveFrame == 0 && _leftBuy is not null) MenuShopBuyScreen.Draw(program, _leftBuy, frame, overlay: false);
                else MenuShopScreen.Main(program, _merchantFont!, state.Selection, frame, _arcUndimmed);
                break;
            case ShopPage.Categories:
                if (_drawnPage != ShopPage.Categories) vram.MenuTexts(MenuShopScreen.CategoryTextIds(program), 2);
                if (_categoriesFrame >= 0)
                {
                    if (MenuShopScreen.CategoriesOpening(program, _merchantFont!, state.Category, _categoriesFrame, frame)) _categoriesFrame = -1;
                }
                else MenuShopScreen.SellCategories(program, _merchantFont!, state.Category, frame, overlay: _leaveFrame != 0);
                break;
            case ShopPage.Buy:
                // The view is rebuilt from _sourceTick and uploaded on every draw, so phase
                // changes appear.
                var buy = MenuShopBuyScreen.View(_merchantDisc!, program, state, _sourceTick);
                vram.ShopBuyPage(buy, text);
                if (_buyFrame >= 0)
                {
                    // When entering finishes, the tick restarts so the phase cycle begins at the
                    // end of the animation.
                    if (MenuShopBuyScreen.Entering(program, buy, _buyFrame, frame))
                    {
                        _buyFrame = -1;
                        _sourceTick = 0;
                        _accumulator = 0;
                    }
                }
                else MenuShopBuyScreen.Draw(program, buy, frame, overlay: true);
                break;
            case ShopPage.Sell:
                var sell = MenuShopSellScreen.View(_merchantDisc!, state, _sourceTick);
                vram.ShopSellPage(sell, text);
                if (_sellFrame >= 0)
                {
                    if (MenuShopSellScreen.Entering(program, sell, _sellFrame, frame))
                    {
                        _sellFrame = -1;
                        _sourceTick = 0;
                        _accumulator = 0;
                    }
                }
                else MenuShopSellScreen.Draw(program, sell, frame);
                break;
            case ShopPage.Equipped:
                if (_drawnPage != ShopPage.Equipped) vram.MessageLines(152);
                var equippedReads = new int[state.EquippedCount];
                for (int i = 0; i < equippedReads.Length; i++) equippedReads[i] = state.EquippedChoices[i].Id;
                MenuShopQuestionScreen.Equipped(program, _merchantFont!, equippedReads, state.EquippedCursor, frame);
                break;
            default:
                // Every other page must map to a message line, or drawing throws.
                int line = MenuShopQuestionScreen.Message(state.Page) ?? throw new InvalidOperationException($"The merchant page {state.Page} has no drawing.");
                if (_drawnPage != state.Page) vram.MessageLines(line);
                MenuShopQuestionScreen.Draw(program, _merchantFont!, line,
                    state.Confirmation, state.Page == ShopPage.BuyConfirm ? state.PurchaseTotal :
                    state.Page == ShopPage.SellConfirm ? state.SaleTotal : null, state.Selection, frame);
                break;
        }
        _presenter.Invalidate();
        _presenter.Present(frame.Drawn());
        DrawnFrame = frame;
        // During the leave step, Buy is recorded instead of Main, so Main's texts load on the next
        // draw.
        _drawnPage = _leaveFrame == 0 && state.Page == ShopPage.Main ? ShopPage.Buy : state.Page;
        return true;
    }

    public void Dispose() => _presenter.Dispose();
}
