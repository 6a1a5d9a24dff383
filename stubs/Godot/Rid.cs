namespace Godot;

public partial struct Rid
{
    public bool IsValid { get; private set; }
    public static bool operator ==(Rid @left, Rid @right) => default!;
    public static bool operator !=(Rid @left, Rid @right) => default!;
}
