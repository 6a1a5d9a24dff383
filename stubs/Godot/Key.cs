// The engine's stand-in (see stubs/README.md): key codes as Godot numbers them (the keys callers name).
namespace Godot;

public enum Key : long
{
    Escape = 4194305,
    Backspace = 4194308,
    Enter = 4194309,
    KpEnter = 4194310,
    Left = 4194319,
    Up = 4194320,
    Right = 4194321,
    Down = 4194322,
    Space = 32,
    C = 67,
    F = 70,
    X = 88,
}
