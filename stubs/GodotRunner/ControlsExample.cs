// The engine's stand-in runner: --example-controls puts two engine controls this game does not
// mount, the TouchPad and the GameSettingsDialog (with a content-pack store), on the stand-in in
// place of the autoloads, and drives one touch and one pack install through the stdin commands.
using System.IO.Compression;
using CalnoDex.Audio;
using CalnoDex.Controls;
using CalnoDex.Display;
using CalnoDex.Install;
using Godot;

namespace GodotRunner;

internal static class ControlsExample
{
    private static readonly string[] PadActions =
        ["ps_up", "ps_down", "ps_left", "ps_right", "ps_triangle", "ps_cross", "ps_square", "ps_circle",
         "ps_l1", "ps_r1", "ps_l2", "ps_r2", "ps_select", "ps_start"];

    public static void Build(SceneTree tree, Commands commands)
    {
        // A project that mounts the pad declares its ps_* actions; the example declares them here.
        foreach (string action in PadActions)
            if (!InputMap.HasAction(action)) InputMap.AddAction(action);

        string work = Directory.CreateTempSubdirectory("controls-example-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(work, true);
        string zip = Path.Combine(work, "example.zip");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var manifest = new StreamWriter(archive.CreateEntry("pack.json").Open()))
                manifest.Write("""{"schema": 1, "id": "example", "name": "Example pack", "assets": {"file/greeting": {"file": "greeting.txt"}}}""");
            using var greeting = new StreamWriter(archive.CreateEntry("greeting.txt").Open());
            greeting.Write("Hello from a content pack.");
        }

        // The settings dialog reads the two preference nodes under /root.
        tree.Root.AddChild(new AudioSettings { Name = "AudioSettings" });
        tree.Root.AddChild(new DisplaySettings { Name = "DisplaySettings" });
        var pad = new TouchPad { Name = "TouchPad" };
        tree.Root.AddChild(pad);
        tree.Root.AddChild(new Watcher());
        var store = new PackStore(Path.Combine(work, "packs"));
        var settings = new GameSettingsDialog { Name = "Settings", PackStore = store };
        settings.PacksApplied += () => GD.Print("example: packs applied, enabled: " + string.Join(", ", store.Packs.Enabled));
        tree.Root.AddChild(settings);

        // "open-settings" opens the dialog from the title screen, as a game would.
        commands.Extra["open-settings"] = _ => settings.OpenSettings(false);
        // The pad's Cross sits at (0.87, 0.66) of its size.
        commands.Extra["touch-cross"] = _ => commands.Touch(new Vector2(0.87f, 0.66f) * pad.Size);
        commands.Enqueue(
            "frames 2",
            "touch-cross",
            "frames 2",
            "open-settings",
            "tab Packs",
            "button Install pack…",
            $"choose {zip}",
            "button Example pack (example)",
            "screen",
            "button Close",
            "frames 2");
    }

    /// <summary>Prints each ps_* action as it is pressed and released.</summary>
    private sealed class Watcher : Node
    {
        private readonly HashSet<string> _down = [];

        public override void _Process(double delta)
        {
            foreach (string action in PadActions)
            {
                bool pressed = Input.IsActionPressed(action);
                if (pressed == _down.Contains(action)) continue;
                if (pressed) _down.Add(action); else _down.Remove(action);
                GD.Print($"example: {action} {(pressed ? "pressed" : "released")}");
            }
        }
    }

    /// <summary>A content-pack store over a folder: packs whose keys start with file/ replace game files.</summary>
    private sealed class PackStore(string root) : IContentPackStore
    {
        private List<string> _enabled = [];

        public ContentPackSet Packs => new(root, Format, _ => true, _enabled);

        public string InstallPack(string zipPath) =>
            Path.GetFileName(ContentPackInstaller.Install(zipPath, root, Format, _ => true));

        public void RemovePack(string id) => Directory.Delete(Path.Combine(root, id), true);

        public void EnablePacks(IReadOnlyList<string> ids) => _enabled = [.. ids];

        private static ContentFormat? Format(string key) =>
            key.StartsWith("file/", StringComparison.Ordinal) ? ContentFormat.File : null;
    }
}
