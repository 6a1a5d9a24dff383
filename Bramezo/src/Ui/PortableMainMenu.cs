using System;
using CalnoDex.Display;
using Bramezo.Disc;
using Bramezo.Menu;

namespace Bramezo.Ui
{
    /// <summary>
    /// The field main menu rendered in a portable host. It draws the menu and its sub-screens into a
    /// screen overlay and hands control back through a callback when it closes.
    /// </summary>
    public sealed class PortableMainMenu : IDisposable
    {
        /// <summary>
        /// Pad codes the sub-screens read. KeySettle is never produced from an action; it is only
        /// fed internally to screens that report Settling.
        /// </summary>
        private const int KeyLeft = 0;
        private const int KeyUp = 1;
        private const int KeyRight = 2;
        private const int KeyDown = 3;
        private const int KeyAccept = 4;
        private const int KeyCancel = 5;
        private const int KeySettle = 8;
        private const int KeyNext = 9;
        private const int KeyPrevious = 10;

        private readonly PortableMenuFramePresenter _presenter;
        private System.Action _closed;
        private MenuProgram _program;
        private BramezoFont _font;
        private BramezoDisc _disc;
        private MenuVram _menuVram;
        private int _menuTicks;
        private double _accumulator;
        private SubScreen _sub;
        /// <summary>
        /// True while Equip or Abilities was entered from the status screen. Closing that screen
        /// then returns to status instead of the main menu.
        /// </summary>
        private bool _fromStatus;
        private StatusScreenState _status;
        private EquipScreenState _equip;
        private ItemsScreenState _items;
        private AbilitiesScreenState _abilities;
        private GearScreenState _gear;
        private FileScreenState _file;
        /// <summary>The File screen's pick of a card block for its chosen option; null while the options show.</summary>
        private FileSaveChoice _save;
        private readonly IMenuSaveSlots _slots;

        public MainMenuState State { get; } = new MainMenuState();

        /// <summary>True while the menu state is open.</summary>
        public bool IsOpen => State.IsOpen;

        /// <summary>Presents frames through the supplied screen overlay; the File screen works on the given save slots.</summary>
        public PortableMainMenu(IScreenOverlay overlay, IMenuSaveSlots slots)
        {
            _presenter = new PortableMenuFramePresenter(overlay, "main_menu", 60);
            _slots = slots;
        }

        /// <summary>
        /// The order table of the last drawn frame. Null while closed.
        /// </summary>
        public MenuOrderTable DrawnFrame { get; private set; }

        /// <summary>Load the program-side data up front so opening on the field cannot stall.</summary>
        public void Prepare(MainMenuCatalog catalog, BramezoDisc disc)
        {
            Catalog = catalog;

            // Only the catalog is replaced when the same disc instance is prepared again. A
            // different disc object, even for the same disc, reloads program, font and names.
            if (_program != null && ReferenceEquals(_disc, disc))
            {
                return;
            }

            _program = MenuProgram.Load(disc);
            _font = BramezoFont.Load(disc);
            _disc = disc;
            _installedNames = BramezoNames.Load(disc);
        }

        /// <summary>The catalog the next open works from; null until the first game is prepared.</summary>
        public MainMenuCatalog Catalog { get; private set; }

        /// <summary>
        /// Open the menu for a requested party; false when there is no catalog yet, the menu is
        /// already open, or the menu state refuses to open.
        /// </summary>
        public bool Present(BramezoWorld world, int requestMode, System.Action closed)
        {
            // Short-circuiting means State.Open is only called when a catalog exists and the menu
            // is not already open.
            if (Catalog == null || IsOpen || !State.Open(world, requestMode))
            {
                return false;
            }
            _closed = closed;
            // Starting at 1 puts the first tick-driven redraw five ticks after opening. The
            // immediate Draw below covers the first frame.
            _menuTicks = 1;
            _accumulator = 0;
            _sub = SubScreen.None;
            _fromStatus = false;
            // The vram must be built before Draw, which returns without drawing while _menuVram is
            // null. If LoadMenuVram returns early, the vram from an earlier open stays in use.
            LoadMenuVram();
            Draw();
            return true;
        }

        /// <summary>Close the menu without announcing it; the campaign is going away underneath it.</summary>
        public void Abandon()
        {
            // Unlike Close, this does nothing when the menu is not open and never runs the
            // callback.
            if (!IsOpen)
            {
                return;
            }
            ResetState();
        }

        /// <summary>Shut the menu and announce it: the callback hands control back to the field.</summary>
        public void Close()
        {
            // The callback is taken before ResetState clears _closed. It runs last, so the field
            // receives control with the state already closed and the frame cleared.
            var closed = _closed;
            ResetState();
            closed?.Invoke();
        }

        /// <summary>
        /// Shut the menu and close every sub-screen with it.
        /// </summary>
        private void ResetState()
        {
            AbandonSubScreens();
            State.Close();
            _closed = null;
            DrawnFrame = null;
            _presenter.Clear();
        }

        /// <summary>Close every sub-screen the menu drives.</summary>
        private void AbandonSubScreens()
        {
            // Each screen is abandoned before its reference is dropped. The file screen is only
            // dropped.
            _status?.Abandon();
            _status = null;
            _equip?.Abandon();
            _equip = null;
            _items?.Abandon();
            _items = null;
            _abilities?.Abandon();
            _abilities = null;
            _gear?.Abandon();
            _gear = null;
            _file = null;
            _save = null;
            _sub = SubScreen.None;
            _fromStatus = false;
        }

        /// <summary>Advance the menu clock at 60 ticks a second, redrawing every sixth tick.</summary>
        public void PhysicsProcess(double delta)
        {
            if (!IsOpen)
            {
                return;
            }
            // Ticks are counted at 60 a second whatever the host frame rate. At a 1/60 s delta
            // this adds about 1.0, one tick per call; at a 1/30 s delta it adds 2.0, two ticks.
            _accumulator += delta * 60;
            var redraw = false;
            // The threshold sits just under 1 so a sum such as 0.9999999 from floating-point
            // rounding still counts as a tick instead of waiting a whole extra call.
            while (_accumulator >= 0.999999)
            {
                _accumulator -= 1;
                _menuTicks++;
                redraw |= _menuTicks % 6 == 0;
                // The block pick counts its message frames, and its finished stage closes after
                // enough frames without input.
                if (_save != null)
                {
                    _save.Frame();
                    SavePress(KeySettle);
                }
            }
            // Draws at most once per call, and only if one of its ticks lands on a multiple of six,
            // so a call that steps from 5 to 7 draws too. Either rate gives 10 redraws a second.
            if (redraw)
            {
                Draw();
            }
        }

        /// <summary>
        /// Map an adapter action to the pad code the sub-screens read; -1 for an unknown action. The
        /// battle bumpers (<c>battle_r1</c> / <c>battle_l1</c>) and the keyboard page keys read as the
        /// same next / previous codes, so one method serves every host.
        /// </summary>
        private static int MapSubCode(string action)
        {
            switch (action)
            {
                case "ui_left": return KeyLeft;
                case "ui_up": return KeyUp;
                case "ui_right": return KeyRight;
                case "ui_down": return KeyDown;
                case "ui_accept": return KeyAccept;
                case "ui_cancel": return KeyCancel;
                case "battle_r1":
                case "ui_page_down": return KeyNext;
                case "battle_l1":
                case "ui_page_up": return KeyPrevious;
                default: return -1;
            }
        }

        /// <summary>
        /// Dispatch one adapter action into the menu. False when the menu is not open or the action is
        /// unknown, so the host's own mapping keeps it while the field runs.
        /// </summary>
        public bool HandleInputAction(string action)
        {
            if (!IsOpen)
            {
                return false;
            }
            // While a sub-screen is active, every action goes through the sub-screen codes. The
            // page keys and bumpers are only handled there, and the main menu returns false for
            // them.
            if (_sub != SubScreen.None)
            {
                return HandleSubScreenInput(action);
            }
            var input = action switch
            {
                "ui_right" => (MainMenuInput?)MainMenuInput.Right,
                "ui_down" => MainMenuInput.Down,
                "ui_left" => MainMenuInput.Left,
                "ui_up" => MainMenuInput.Up,
                "ui_accept" => MainMenuInput.Accept,
                "ui_cancel" => MainMenuInput.Cancel,
                _ => null,
            };
            if (input is not { } actual)
            {
                return false;
            }
            var result = State.Press(actual);
            if (result == MainMenuResult.Closed)
            {
                // Close runs the callback, so no frame is drawn afterwards and DrawnFrame stays
                // null.
                Close();
                return true;
            }
            if (result == MainMenuResult.Entered)
            {
                // If the entry fails to open, _sub stays None and the Draw below repaints the main
                // screen.
                EnterSubScreen(State.Entry);
            }
            Draw();
            return true;
        }

        private void EnterSubScreen(MainMenuEntry entry)
        {
            if (Catalog == null)
            {
                return;
            }
            switch (entry)
            {
                case MainMenuEntry.Status:
                    // A screen that refuses to open stays assigned but is never driven, because
                    // _sub is left unchanged. AbandonSubScreens still abandons it on close.
                    _status = new StatusScreenState(Catalog.Equipment);
                    if (_status.Open(State))
                    {
                        _sub = SubScreen.Status;
                        _fromStatus = false;
                    }
                    break;
                case MainMenuEntry.Equip:
                    _equip = new EquipScreenState(Catalog.Equipment);
                    if (_equip.Open(State, State.Member))
                    {
                        // A screen that is settling right after opening gets one KeySettle frame
                        // before its first draw.
                        if (_equip.Settling)
                        {
                            _equip.Frame(KeySettle);
                        }
                        _sub = SubScreen.Equip;
                        _fromStatus = false;
                    }
                    break;
                case MainMenuEntry.Items:
                    _items = new ItemsScreenState(Catalog.Items);
                    if (_items.Open(State))
                    {
                        _sub = SubScreen.Items;
                        _fromStatus = false;
                    }
                    break;
                case MainMenuEntry.Abilities:
                    // Abilities and Gear entries do nothing when the catalog has no data for them.
                    if (Catalog.Abilities != null)
                    {
                        _abilities = new AbilitiesScreenState(Catalog.Abilities);
                        if (_abilities.Open(State, State.Member))
                        {
                            _sub = SubScreen.Abilities;
                            _fromStatus = false;
                        }
                    }
                    break;
                case MainMenuEntry.Gear:
                    if (Catalog.Gear != null)
                    {
                        _gear = new GearScreenState(Catalog.Gear);
                        if (_gear.Open(State))
                        {
                            _sub = SubScreen.Gear;
                            _fromStatus = false;
                        }
                    }
                    break;
                case MainMenuEntry.File:
                    _file = new FileScreenState();
                    if (_file.Open(State))
                    {
                        _sub = SubScreen.File;
                        _fromStatus = false;
                    }
                    break;
            }
        }

        private bool HandleSubScreenInput(string action)
        {
            var code = MapSubCode(action);
            // Unknown actions return false without a redraw, so the host keeps them.
            if (code < 0)
            {
                return false;
            }
            switch (_sub)
            {
                case SubScreen.Status:
                    if (_status != null)
                    {
                        // In the status screen the right direction reads as the next code and the left one as
                        // the previous code, the same as the keyboard page keys and the battle bumpers.
                        var statusCode = code == KeyRight ? KeyNext : code == KeyLeft ? KeyPrevious : code;
                        var result = _status.Press(statusCode);
                        if (result == StatusScreenResult.Closed)
                        {
                            // The status screen is dropped without Abandon once it reports Closed
                            // itself.
                            _status = null;
                            _sub = SubScreen.None;
                        }
                        else if (result == StatusScreenResult.Entered && Catalog != null)
                        {
                            // The status screen stays assigned underneath. Its member, not
                            // State.Member, picks whose equipment or abilities open.
                            if (_status.Option == StatusOption.Equip)
                            {
                                _equip = new EquipScreenState(Catalog.Equipment);
                                if (_equip.Open(State, _status.Member))
                                {
                                    if (_equip.Settling)
                                    {
                                        _equip.Frame(KeySettle);
                                    }
                                    _sub = SubScreen.Equip;
                                    _fromStatus = true;
                                }
                            }
                            else if (_status.Option == StatusOption.Abilities && Catalog.Abilities != null)
                            {
                                _abilities = new AbilitiesScreenState(Catalog.Abilities);
                                if (_abilities.Open(State, _status.Member))
                                {
                                    _sub = SubScreen.Abilities;
                                    _fromStatus = true;
                                }
                            }
                        }
                    }
                    break;
                case SubScreen.Equip:
                    if (_equip != null)
                    {
                        if (!_equip.Frame(code))
                        {
                            _equip = null;
                            // Returning to status needs the status screen still open. The break
                            // skips the fall back to the main menu below.
                            if (_fromStatus && _status is { IsOpen: true })
                            {
                                _status.Returned();
                                _sub = SubScreen.Status;
                                _fromStatus = false;
                                break;
                            }
                            _sub = SubScreen.None;
                        }
                        else if (_equip.Settling)
                        {
                            // After every handled code, a screen still settling is fed one more
                            // KeySettle frame. Equip and Items both follow this rule.
                            _equip.Frame(KeySettle);
                        }
                    }
                    break;
                case SubScreen.Items:
                    if (_items != null)
                    {
                        if (!_items.Frame(code))
                        {
                            _items = null;
                            _sub = SubScreen.None;
                        }
                        else if (_items.Settling)
                        {
                            _items.Frame(KeySettle);
                        }
                    }
                    break;
                case SubScreen.Abilities:
                    if (_abilities != null && !_abilities.Frame(code))
                    {
                        _abilities = null;
                        if (_fromStatus && _status is { IsOpen: true })
                        {
                            _status.Returned();
                            _sub = SubScreen.Status;
                            _fromStatus = false;
                        }
                        else
                        {
                            _sub = SubScreen.None;
                        }
                    }
                    break;
                case SubScreen.Gear:
                    if (_gear != null)
                    {
                        // Same left/right remap as the status screen, so direction keys page
                        // through entries here too.
                        var gearCode = code == KeyRight ? KeyNext : code == KeyLeft ? KeyPrevious : code;
                        if (_gear.Press(gearCode) == GearScreenResult.Closed)
                        {
                            _gear = null;
                            _sub = SubScreen.None;
                        }
                    }
                    break;
                case SubScreen.File:
                    if (_save != null)
                    {
                        SavePress(code);
                    }
                    else if (_file != null)
                    {
                        var result = _file.Press(code);
                        if (result == FileScreenResult.Closed)
                        {
                            _file = null;
                            _sub = SubScreen.None;
                        }
                        else if (result == FileScreenResult.Chosen)
                        {
                            // Delete, Copy and Save each pick a block among the card's files.
                            _save = MenuFileView.SaveChoice(Occupied().Length);
                            _save.Open();
                        }
                    }
                    break;
            }
            Draw();
            return true;
        }

        /// <summary>The slots holding a file, in the order the card lists them.</summary>
        private int[] Occupied() => Enumerable.Range(0, _slots.Count).Where(_slots.Occupied).ToArray();

        /// <summary>
        /// One code into the File screen's block pick. Its writing stage saves, deletes or copies
        /// through the slots; once the pick ends, the options show again.
        /// </summary>
        private void SavePress(int code)
        {
            switch (_save.Press(code))
            {
                case FileSaveResult.Write:
                {
                    // A file's block stands for its slot, and a free block for the first free slot,
                    // where a copy goes too.
                    var free = Enumerable.Range(0, _slots.Count).FirstOrDefault(slot => !_slots.Occupied(slot), -1);
                    var chosen = _save.ChosenFile == FileSaveChoice.Free ? free : Occupied()[_save.ChosenFile];
                    _ = _file.Option switch
                    {
                        FileOption.Save => _slots.SaveFromMenu(chosen),
                        FileOption.Delete => _slots.Delete(chosen),
                        _ => _slots.Copy(chosen, free),
                    };
                    _save.Written();
                    break;
                }
                case FileSaveResult.Cancelled:
                case FileSaveResult.Closed:
                    _save = null;
                    _file.Open(State);
                    break;
            }
        }

        /// <summary>
        /// Nothing is built without program, font and an open campaign; the previous vram is then
        /// kept.
        /// </summary>
        private void LoadMenuVram()
        {
            if (_program == null || _font == null || State.Campaign is not { } world)
            {
                return;
            }
            var vram = new MenuVram(_program, _font, _disc);
            // The party has three slots. A negative id marks an empty slot, which gets no portrait
            // or strips.
            for (var slot = 0; slot < 3; slot++)
            {
                var id = State.Party[slot];
                if (id < 0)
                {
                    continue;
                }
                vram.Portrait(slot, id);
                var character = world.Roster.Get(id);
                vram.PartyStrips(slot, id, character.Gear.Id, (nameId) => world.Names.Resolve(nameId, _installedNames[nameId]));
            }
            _menuVram = vram;
            // The presenter is invalidated before its vram is swapped for the new one.
            _presenter.Invalidate();
            _presenter.Vram = vram.Vram;
        }

        /// <summary>Native names loaded from the disc in <see cref="Prepare" />, so opening on the field cannot stall.</summary>
        private string[] _installedNames = Array.Empty<string>();

        private void Draw()
        {
            // Any missing resource skips the frame entirely. DrawnFrame then keeps the last frame
            // drawn.
            if (!IsOpen || _program == null || _font == null || _disc == null || _menuVram == null || State.Campaign is not { } world)
            {
                return;
            }
            var drawn = new MenuOrderTable();
            var text = MenuText.For(_disc);
            switch (_sub)
            {
                // Each case applies only while its screen is open. A sub-screen that is set but
                // closed falls through to the main screen.
                case SubScreen.Status when _status is { IsOpen: true }:
                {
                    var character = _status.Character;
                    _menuVram.StatusPage(character.WeaponId, character.Accessories);
                    var view = MenuStatusScreen.View(_disc, _status, State.Cursor, State.Members, world.PlayTime);
                    MenuStatusScreen.Draw(_program, view, drawn);
                    break;
                }
                case SubScreen.Equip when _equip is { IsOpen: true }:
                {
                    // _menuTicks is passed to views that animate, so their motion follows the
                    // 60-a-second clock, not redraw calls.
                    var view = MenuEquipScreen.View(_disc, _program, _equip, State.Cursor, State.Members, _menuTicks);
                    _menuVram.EquipPage(_equip.Named, _equip.Page);
                    _menuVram.EquipList(view, text);
                    MenuEquipScreen.Draw(_program, view, drawn);
                    break;
                }
                case SubScreen.Items when _items is { IsOpen: true }:
                {
                    var view = MenuItemsScreen.View(_disc, _program, _items, State.Cursor, _menuTicks, world.PlayTime);
                    _menuVram.ItemsPage(view, text.ItemName, text.ItemDescription, text.Quantity);
                    MenuItemsScreen.Draw(_program, view, drawn);
                    break;
                }
                case SubScreen.Abilities when _abilities is { IsOpen: true }:
                {
                    var view = MenuAbilitiesScreen.View(_disc, _program, _abilities, State.Cursor, State.Members, _menuTicks);
                    _menuVram.AbilitiesPage(view, text.EtherName, text.EtherDescription, text.Quantity);
                    MenuAbilitiesScreen.Draw(_program, view, drawn, _fromStatus);
                    break;
                }
                case SubScreen.Gear when _gear is { IsOpen: true }:
                {
                    var character = _gear.Character;
                    var gear = _gear.Gear;
                    _menuVram.GearPage(character.Mounted, gear.WeaponId, gear.SecondaryWeaponId, gear.Accessories);
                    var view = MenuGearScreen.View(_disc, _program, _gear, State, world.PlayTime);
                    MenuGearScreen.Draw(_program, view, drawn);
                    break;
                }
                case SubScreen.File when _file is { IsOpen: true } || _save != null:
                {
                    var view = MenuFileView.Of(State, _file, Array.ConvertAll(Occupied(), _slots.CardFile), _menuTicks, _save);
                    _menuVram.CardIcons(view);
                    MenuFileScreen.Draw(_program, view, drawn, _font);
                    break;
                }
                default:
                {
                    var view = MenuViews.Main(world, State.Party, State.Cursor, world.PlayTime);
                    MenuMainScreen.Draw(_program, view, drawn, false);
                    break;
                }
            }
            _presenter.Invalidate();
            // DrawnFrame is set only after the frame has been presented.
            _presenter.Present(drawn.Drawn());
            DrawnFrame = drawn;
        }

        public void Dispose() => _presenter.Dispose();

        /// <summary>The sub-screen currently on screen; the menu screen itself has none.</summary>
        private enum SubScreen
        {
            None,
            Status,
            Equip,
            Items,
            Abilities,
            Gear,
            File,
        }
    }
}
