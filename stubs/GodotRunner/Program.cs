// The engine's stand-in runner: what Godot does when it opens a project, done on the stand-in in
// stubs/Godot. It reads project.godot, loads the game assembly, builds the input map, adds the
// autoloads under /root and runs frames at 60 Hz until the game quits. The user's hands are
// command lines on stdin (see Commands below); the end of stdin closes the window.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Godot;

namespace GodotRunner;

internal static class Program
{
    private const double FrameSeconds = 1.0 / 60;

    private static int Main(string[] args)
    {
        // Arguments after "--" are the game's (OS.GetCmdlineUserArgs); the ones before are the engine's.
        int split = Array.IndexOf(args, "--");
        string[] own = split < 0 ? args : args[..split];
        string? path = null;
        bool example = false;
        for (int i = 0; i < own.Length; i++)
        {
            if (own[i] == "--path" && i + 1 < own.Length) path = own[++i];
            else if (own[i] == "--example-controls") example = true;
            else
            {
                Console.Error.WriteLine("usage: GodotRunner [--path DIR] [--example-controls] [-- USER ARGS...]");
                return 2;
            }
        }
        path ??= FindProject(System.Environment.CurrentDirectory) ?? FindProject(AppContext.BaseDirectory);
        if (path == null || !File.Exists(Path.Combine(path, "project.godot")))
        {
            Console.Error.WriteLine("No project.godot found; pass --path DIR.");
            return 2;
        }
        path = Path.GetFullPath(path);

        ProjectSettings.Load(path);
        OS.UserArgs = split < 0 ? [] : args[(split + 1)..];
        string assembly = ProjectSettings.GetSetting("dotnet/project/assembly_name", "").AsString();
        if (assembly.Length > 0) Assembly.Load(assembly);
        InputMap.LoadProjectActions();

        var tree = new SceneTree();
        var commands = new Commands(tree);
        if (example) ControlsExample.Build(tree, commands);
        else
            foreach (var (name, script) in Autoloads(Path.Combine(path, "project.godot")))
            {
                Type type = ResourceLoader.ScriptType(script)
                    ?? throw new InvalidOperationException($"No class has [ScriptPath(\"{script}\")] (autoload {name}).");
                var node = (Node)Activator.CreateInstance(type)!;
                node.Name = name;
                Guarded(() => tree.Root.AddChild(node));
            }
        commands.ReadStdin();

        // Frames at 60 Hz in real time; commands are applied between frames.
        var clock = Stopwatch.StartNew();
        for (long frame = 1; ; frame++)
        {
            commands.BetweenFrames();
            bool running = true;
            Guarded(() => running = tree.Frame(FrameSeconds));
            if (!running) break;
            commands.FrameDone();
            TimeSpan wait = TimeSpan.FromSeconds(frame * FrameSeconds) - clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }
        Console.Out.Flush();
        return tree.ExitCode;
    }

    /// <summary>Like the engine, an exception in the game's code is printed and the program goes on.</summary>
    private static void Guarded(Action action)
    {
        try { action(); }
        catch (Exception error) { Console.Error.WriteLine("ERROR: " + error); }
    }

    private static string? FindProject(string from)
    {
        for (var dir = new DirectoryInfo(from); dir != null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "Bramezo.Godot");
            if (File.Exists(Path.Combine(candidate, "project.godot"))) return candidate;
        }
        return null;
    }

    /// <summary>The [autoload] entries in their order: Name="*res://path".</summary>
    private static IEnumerable<(string Name, string Script)> Autoloads(string projectFile)
    {
        string section = "";
        foreach (string raw in File.ReadLines(projectFile))
        {
            string line = raw.Trim();
            if (line.StartsWith('[')) section = line;
            else if (section == "[autoload]" && line.IndexOf('=') is > 0 and int at)
                yield return (line[..at].Trim(), line[(at + 1)..].Trim().Trim('"').TrimStart('*'));
        }
    }
}

/// <summary>
/// The user's hands, one command a line, applied between frames in order:
/// <c>frames N</c>, <c>action NAME</c>, <c>touch X Y [X2 Y2]</c>, <c>button TEXT</c>, <c>tab NAME</c>,
/// <c>choose PATH...</c>, <c>screen</c>. The end of the input closes the window.
/// </summary>
internal sealed class Commands(SceneTree tree)
{
    private readonly ConcurrentQueue<string?> _lines = new();
    private int _waitFrames;
    private Action? _afterWait;

    /// <summary>Extra commands an example adds, by their first word.</summary>
    public Dictionary<string, Action<string>> Extra { get; } = new();

    public void Enqueue(params string[] lines)
    {
        foreach (string line in lines) _lines.Enqueue(line);
    }

    public void ReadStdin() => new Thread(() =>
    {
        while (Console.In.ReadLine() is { } line) _lines.Enqueue(line);
        _lines.Enqueue(null);
    }) { IsBackground = true, Name = "stdin" }.Start();

    public void BetweenFrames()
    {
        while (_waitFrames == 0 && _lines.TryDequeue(out string? line))
        {
            if (line == null) tree.Quit(0);
            else
                try { Apply(line.Trim()); }
                catch (Exception error) { Console.Error.WriteLine($"{line}: {error.Message}"); }
        }
    }

    public void FrameDone()
    {
        if (_waitFrames == 0 || --_waitFrames > 0) return;
        Action? then = _afterWait;
        _afterWait = null;
        then?.Invoke();
    }

    private void Wait(int frames, Action? then = null) => (_waitFrames, _afterWait) = (frames, then);

    private void Apply(string line)
    {
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line[..space], rest = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (verb)
        {
            case "": break;
            case "frames": Wait(int.Parse(rest)); break;
            case "action": PressAction(rest); break;
            case "touch":
                string[] xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Touch(new Vector2(float.Parse(xy[0]), float.Parse(xy[1])),
                    xy.Length >= 4 ? new Vector2(float.Parse(xy[2]), float.Parse(xy[3])) : null);
                break;
            case "button":
                Button? button = Shown<Button>().FirstOrDefault(b => !b.Disabled && b.Text == rest);
                if (button == null) Console.Error.WriteLine($"button: no visible, enabled button \"{rest}\"");
                else button.Press();
                break;
            case "tab":
                TabContainer? tabs = Shown<TabContainer>().FirstOrDefault(t => t.GetNodeOrNull(rest) != null);
                if (tabs == null) Console.Error.WriteLine($"tab: no visible tab \"{rest}\"");
                else tabs.CurrentTab = tabs.GetNode(rest).GetIndex();
                break;
            case "choose":
                FileDialog? dialog = Shown<FileDialog>().FirstOrDefault();
                if (dialog == null) Console.Error.WriteLine("choose: no file dialog is open");
                else dialog.Choose(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                break;
            case "screen": PrintScreen(); break;
            default:
                if (Extra.TryGetValue(verb, out var extra)) extra(rest);
                else Console.Error.WriteLine($"unknown command: {line}");
                break;
        }
    }

    /// <summary>A finger down at a point, and up a frame later there or, when given, where it slid to.</summary>
    public void Touch(Vector2 at, Vector2? liftAt = null)
    {
        tree.PushInput(new InputEventScreenTouch { Position = at, Pressed = true });
        Wait(1, () => tree.PushInput(new InputEventScreenTouch { Position = liftAt ?? at, Pressed = false }));
    }

    /// <summary>Pushes the action's first event pressed, and released a frame later.</summary>
    private void PressAction(string action)
    {
        InputEvent? first = InputMap.HasAction(action) ? InputMap.ActionGetEvents(action).FirstOrDefault() : null;
        InputEvent? Copy(bool pressed)
        {
            switch (first?.Duplicate())
            {
                case InputEventKey key: key.Pressed = pressed; return key;
                case InputEventJoypadButton pad: pad.Pressed = pressed; return pad;
                default: return null;
            }
        }
        if (Copy(true) is { } down)
        {
            tree.PushInput(down);
            Wait(1, () => tree.PushInput(Copy(false)!));
        }
        else
        {
            if (!InputMap.HasAction(action)) Console.Error.WriteLine($"action: no action \"{action}\"");
            Input.ActionPress(action);
            Wait(1, () => Input.ActionRelease(action));
        }
    }

    /// <summary>The screen's text: visible labels, buttons, line edits, and open dialogs.</summary>
    private void PrintScreen()
    {
        var text = new StringBuilder();
        foreach (Node node in Walk(tree.Root).Where(IsShown))
            switch (node)
            {
                case AcceptDialog dialog:
                    text.Append("dialog: ").AppendLine(OneLine(dialog.Title));
                    if (!string.IsNullOrEmpty(dialog.DialogText)) text.Append("text: ").AppendLine(OneLine(dialog.DialogText));
                    break;
                case Label label: text.Append("label: ").AppendLine(OneLine(label.Text)); break;
                case Button button:
                    text.Append("button").Append(button.Disabled ? " (disabled)" : "")
                        .Append(button is CheckButton { ButtonPressed: true } ? " (on)" : "").Append(": ").AppendLine(OneLine(button.Text));
                    break;
                case LineEdit edit:
                    text.Append(string.IsNullOrEmpty(edit.PlaceholderText) ? "edit: " : $"edit ({edit.PlaceholderText}): ")
                        .AppendLine(OneLine(edit.Text));
                    break;
            }
        text.AppendLine("end of screen");
        Console.Out.Write(text.ToString());
        Console.Out.Flush();
    }

    private static string OneLine(string? text) => (text ?? "").Replace("\n", "\\n");

    private IEnumerable<T> Shown<T>() where T : Node => Walk(tree.Root).OfType<T>().Where(IsShown);

    private static IEnumerable<Node> Walk(Node node)
    {
        yield return node;
        foreach (Node child in node.GetChildren(true))
            foreach (Node inner in Walk(child))
                yield return inner;
    }

    /// <summary>Visible in the tree: every canvas item, canvas layer and window on the way up is visible.</summary>
    private bool IsShown(Node node)
    {
        for (Node? at = node; at != null && at != tree.Root; at = at.GetParent())
            if (at is CanvasItem { Visible: false } or CanvasLayer { Visible: false } or Window { Visible: false })
                return false;
        return true;
    }
}
