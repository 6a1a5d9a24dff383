// The engine's stand-in (see stubs/README.md): joypad buttons as Godot numbers them (the ones callers name).
namespace Godot;

public enum JoyButton : long
{
    A = 0,
    B = 1,
    X = 2,
    DpadUp = 11,
    DpadDown = 12,
    DpadLeft = 13,
    DpadRight = 14,
}
