// The engine's stand-in (see stubs/README.md): printing goes to the console, loading to the
// ResourceLoader.
using System.Text;

namespace Godot;

public static partial class GD
{
    public static Resource Load(string @path) => ResourceLoader.Load(@path);
    public static T Load<T>(string @path) where T : class => (T)(object)ResourceLoader.Load(@path);

    public static void Print(string @what) => System.Console.Out.WriteLine(@what);
    public static void Print(params object[] @what) => Print(AppendPrintParams(@what));
    public static void PrintErr(string @what) => System.Console.Error.WriteLine(@what);
    public static void PrintErr(params object[] @what) => PrintErr(AppendPrintParams(@what));

    /// <summary>The engine writes pushed errors to the error stream with an "ERROR: " prefix.</summary>
    public static void PushError(string @message) => System.Console.Error.WriteLine("ERROR: " + @message);
    public static void PushError(params object[] @what) => PushError(AppendPrintParams(@what));

    // Each argument as str() gives it, one after the other, "null" for a null argument.
    private static string AppendPrintParams(object[] parameters)
    {
        if (parameters == null) return "null";
        var text = new StringBuilder();
        foreach (object parameter in parameters)
            text.Append(parameter is Variant variant ? variant.AsString() : parameter?.ToString() ?? "null");
        return text.ToString();
    }
}
