namespace Bramezo.Field;

/// <summary>
/// The field's menu requests: the request a script raised or the menu button made, the parameter
/// it carries, the words scripts set for the menus, the resume record and the party seats marked
/// when the gear state changes. Request 255 means none; the main-menu button raises 128.
/// </summary>
public sealed class FieldMenus
{
    /// <summary>The request raised by the menu button, which opens the main menu.</summary>
    public const int MainMenu = 128;

    /// <summary>The pending menu request, or 255 for none.</summary>
    public int Request = 255;

    /// <summary>Nonzero while a script-raised request waits for its menu; fe 87 waits for 0.</summary>
    public int Pending;

    /// <summary>The mode fe 99 sets; fe 55 passes it to the main menu as its parameter.</summary>
    public int Mode;

    /// <summary>The parameter the raised menu reads: the shop, the name target or the menu type.</summary>
    public int Parameter;

    /// <summary>The override word fe b7 sets.</summary>
    public int Override;

    /// <summary>The fade the field returns from a menu with (fe 86).</summary>
    public int ReturnFade;

    /// <summary>The entry the save menu records (fe 56).</summary>
    public int ResumeEntry;

    /// <summary>The campaign's resume record, shared with the world.</summary>
    public SaveRecordResume Resume = new();

    /// <summary>Per party slot, 1 for the members whose gear state the last change swaps.</summary>
    public readonly int[] SeatsAtOpen = new int[3];

    /// <summary>Raises a script's menu request; the script waits until it is dispatched.</summary>
    public void Raise(int request)
    {
        Request = request;
        Pending = 1;
    }

    /// <summary>
    /// The menu button: a press of it (0x10) on a player-control tick raises the main menu, unless
    /// the menu is disabled or a request is already pending.
    /// </summary>
    public void Button(int pressed, bool disabled, bool controlTick)
    {
        if ((pressed & 0x10) != 0 && !disabled && Request == 255 && controlTick)
            Request = MainMenu;
    }

    /// <summary>
    /// A pending request is dispatched on draw buffer 1, while the controlled body's flags bits 11
    /// and 12 are clear.
    /// </summary>
    public bool Dispatchable(int drawBuffer, uint bodyFlags0) =>
        Request != 255 && drawBuffer == 1 && (bodyFlags0 & 0x1800u) == 0;

    /// <summary>
    /// The gear button (Select, 0x100): a fresh press on a player-control tick boards the party's
    /// gears or leaves them, when the field shows the party's gears, no music is loading, no menu
    /// request is pending, the field is not leaving and the controlled body is free (flags bits 11
    /// and 12 clear). The surface must let the other form stand: a gear is kept off material bit
    /// 0x08 and a walker off bit 0x10. Returns true when the party changes, and flips the
    /// campaign's gear byte with it.
    /// </summary>
    public bool GearButton(ref int gearBody, FieldControl control, bool musicPending, int buttons, bool controlTick,
        bool gearGraphics, uint bodyFlags0, int material)
    {
        bool press = (buttons & 0x100) != 0 && (_gearHeld & 0x100) == 0;
        _gearHeld = buttons;
        if (!press || !controlTick || !gearGraphics || musicPending || Request != 255 || control.Ready == 0
            || (bodyFlags0 & 0x1800u) != 0)
            return false;
        // Bits 9 and 10 of the body flags say how the party walks: 0x200 in a gear and 0x400 on
        // foot. The change takes the other form.
        int other = (bodyFlags0 & 0x200u) != 0 ? 2 : 1;
        if ((other & (material >>> 3)) != 0)
            return false;
        gearBody = gearBody == 0 ? 1 : 0;
        return true;
    }

    private int _gearHeld;
}
