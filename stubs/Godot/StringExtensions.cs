namespace Godot;

public static partial class StringExtensions
{
    public static string PathJoin(this string @instance, string @file) => default!;
}
