namespace Godot;

public partial class RandomNumberGenerator : GodotObject
{
    public RandomNumberGenerator() { }
    public float Randf() => default!;
    public float RandfRange(float @from, float @to) => default!;
    public uint Randi() => default!;
    public ulong Seed { get; set; }
}
