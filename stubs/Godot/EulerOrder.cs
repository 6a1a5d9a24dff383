namespace Godot;

public enum EulerOrder : long
{
    Xyz = 0,
    Yxz = 2,
    Zyx = 5,
}
