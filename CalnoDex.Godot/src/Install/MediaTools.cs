/*
 * Finds and runs external media converters such as FFmpeg. Exported games resolve the tool only
 * from a media folder beside the game executable and run it with an empty PATH. Editor sessions
 * may also search PATH. Run launches the process, captures its output, and turns a non-zero exit
 * code into an IOException that carries the trimmed error text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Godot;

namespace CalnoDex.Install;

/// <summary>Locates FFmpeg beside an exported game, falling back to the editor.</summary>
public sealed class MediaTools : IMediaTools
{
    private readonly string _packageTitle;
    public MediaTools(string packageTitle) => _packageTitle = packageTitle;

    public string Executable(string name)
    {
        string folder = Path.GetDirectoryName(OS.GetExecutablePath())!;
        // On Windows, "ffmpeg" resolves to media/ffmpeg.exe in the executable's folder.
        string bundled = Path.Combine(folder, "media", name + (OperatingSystem.IsWindows() ? ".exe" : ""));
        if (File.Exists(bundled)) { return bundled; }
        if (!OS.HasFeature("editor"))
        {
            throw new FileNotFoundException($"The player package is missing its bundled {name}. Extract the complete {_packageTitle} archive again.");
        }

        // Each PATH entry is tried with both the bare name and name.exe, in PATH order, and the
        // first existing file wins.
        foreach (string ffmpegFolder in (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            foreach (string executable in new[] { name, name + ".exe" })
            {
                string candidate = Path.Combine(ffmpegFolder, executable);
                if (File.Exists(candidate)) { return candidate; }
            }
        }
        throw new FileNotFoundException($"Media conversion requires {name} (FFmpeg) on PATH.");
    }

    public string Run(string executable, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Exported packages ship their own media folder and do
        // not need PATH at all; keep developer-editor conversion able to find a
        // standard system install.
        if (!OS.HasFeature("editor")) { startInfo.Environment["PATH"] = ""; }
        foreach (string argument in arguments) { startInfo.ArgumentList.Add(argument); }
        using var process = Process.Start(startInfo) ?? throw new IOException($"Could not start {executable}.");
        // Error output is drained in the background while standard output is read. Reading both
        // streams one after the other could stall if the child fills the unread pipe.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The result is read only after the process has exited, so the background read has already
        // completed.
        if (process.ExitCode != 0) { throw new IOException(Path.GetFileName(executable) + " failed: " + error.Result.Trim()); }
        return output;
    }
}
