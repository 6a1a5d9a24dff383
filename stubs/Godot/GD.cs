namespace Godot;

public static partial class GD
{
    public static Resource Load(string @path) => default!;
    public static T Load<T>(string @path) where T : class => default!;
    public static void Print(string @what) { }
    public static void Print(params object[] @what) { }
    public static void PrintErr(string @what) { }
    public static void PrintErr(params object[] @what) { }
    public static void PushError(string @message) { }
    public static void PushError(params object[] @what) { }
}
