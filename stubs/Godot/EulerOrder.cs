// The engine's stand-in (see stubs/README.md): the order of the axis turns in Basis.FromEuler and GetEuler.
namespace Godot;

// The values 0..5 stand for XYZ, XZY, YXZ, YZX, ZXY and ZYX; only the named ones are used by name.
public enum EulerOrder : long
{
    Xyz = 0,
    Yxz = 2,
    Zyx = 5,
}
