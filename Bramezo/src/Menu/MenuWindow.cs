namespace Bramezo.Menu;

// A menu window's descriptor: its slot, position and size, whether the screen matrix applies, its
// entry and whether it draws the ornament.
public readonly record struct MenuWindow(int Slot, int X, int Y, int Width, int Height,
    bool ScreenMatrix = false, int Entry = 4, bool Ornament = false);
