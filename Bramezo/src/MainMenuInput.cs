namespace Bramezo;

// The Main Menu's digital inputs as the left column's table dispatches
// them: menu_op 0 right, 8 down, 0x10 left, 0x18 up; buttons 0x4000 ok, 0x2000 back.
public enum MainMenuInput : byte
{
    /// <summary>
    /// Right..Up are 0..3, each the menu_op value divided by 8: 0x18 / 8 gives 3.
    /// </summary>
    Right,
    Down,
    Left,
    Up,
    Accept,
    Cancel,
}
