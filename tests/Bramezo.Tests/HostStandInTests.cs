using System.Diagnostics;
using System.Text;

namespace Bramezo.Tests;

/// <summary>
/// The host's jobs as the program runs here: the engine's stand-in runner (stubs/GodotRunner, built
/// with -p:GodotStandIn=true) opens Bramezo.Godot, and each test is the user's hands on its stdin.
/// </summary>
public sealed class HostStandInTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("standin-").FullName;

    private static string Title => BramezoApp.AppDescriptor.Title;

    /// <summary>The default install root in user://, under the run's own XDG_DATA_HOME.</summary>
    private string DefaultRoot => Path.Combine(_dir, "data", "godot", "app_userdata", "Bramezo", BramezoApp.AppDescriptor.DefaultInstallSubdir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // Job 2
    [Fact]
    public void WithNoInstallTheInstallerShowsItsRowsAndMessage()
    {
        using var run = new Run(_dir);
        string screen = run.Screen(text => text.Contains("Install from discs"));
        Assert.Contains($"label: {Title}\n", screen);
        Assert.Contains("edit (Disc 1): \n", screen);
        Assert.Contains("button: Choose Disc 2…\n", screen);
        Assert.Contains("button (disabled): Install from discs\n", screen);
        Assert.Contains($"label: No installed disc at {Path.Combine(DefaultRoot, "disc1")} (missing disc.json).", screen);
        Assert.Equal(0, run.Exit());
    }

    // Jobs 1 and 6
    [Fact]
    public void ChosenImagesInstallAndBootStopsAtTheSoundDriversFatalDialog()
    {
        using var run = new Run(_dir);
        run.Send("button Choose Disc 1…", "choose " + StartAndFieldTests.Bin(_dir, 2),
            "button Choose Disc 2…", "choose " + StartAndFieldTests.Bin(_dir, 1), "button Install from discs");
        string screen = run.Screen(text => text.Contains("dialog: Bramezo"));
        Assert.Contains($"text: The boot executable does not contain the verified {Title} sound driver.\n", screen);
        Assert.DoesNotContain("Install from discs", screen);
        // The frame, the settings dialog and the audio host were built: the one error is Start's.
        Assert.StartsWith("ERROR: Bramezo.Sound.BramezoSoundDriverException:", Assert.Single(run.Err.Split('\n'), line => line.StartsWith("ERROR: ")));
        Assert.True(File.Exists(Path.Combine(DefaultRoot, "disc1", "disc.json")));
        Assert.True(File.Exists(Path.Combine(DefaultRoot, "disc2", "executable.bin")));
        run.Send("button Quit");
        Assert.Equal(1, run.Exit(closeInput: false));
    }

    // Job 3
    [Fact]
    public void InstallDiscArgumentIsRejected()
    {
        using var run = new Run(_dir, "--install-disc=" + StartAndFieldTests.Bin(_dir, 1));
        Assert.Equal(1, run.Exit(closeInput: false));
        Assert.Contains($"INSTALL_REJECTED: {Title} requires both Disc 1 and Disc 2 images.", run.Err);
    }

    // Job 5
    [Fact]
    public void VerifyPackageReportsItsFirstFailedCheck()
    {
        using var run = new Run(_dir, "--verify-package");
        Assert.Equal(1, run.Exit(closeInput: false));
        Assert.Contains("PACKAGE_VERIFY_FAILED: System.InvalidOperationException: The compiled engine native runtime (NativePs1AudioSandbox) is missing.", run.Err);
    }

    // Job 4
    [Fact]
    public void InstallRootArgumentNamesTheRootThatBoots()
    {
        string root = Path.Combine(_dir, "elsewhere");
        Assert.Equal("", new BramezoApp().InstallFromDiscs(root, [StartAndFieldTests.Bin(_dir, 1), StartAndFieldTests.Bin(_dir, 2)], null!, _ => { }));
        using var run = new Run(_dir, "--install-root=" + root);
        Assert.DoesNotContain("Install from discs", run.Screen(text => text.Contains("dialog: Bramezo")));
        Assert.False(Directory.Exists(DefaultRoot));
        Assert.Equal(0, run.Exit());
    }

    // The engine's TouchPad, on the controls example: the example touches Cross once itself.
    [Fact]
    public void AFingerThatSlidesOffAPadButtonReleasesItWhereItLifts()
    {
        using var run = new Run(["--example-controls"], _dir);
        // Down on Cross (0.87, 0.66 of 1280x720), up over the empty middle of the screen.
        run.Send("touch 1114 475 640 360", "frames 3");
        Assert.Equal(0, run.Exit());
        Assert.Equal(2, run.Out.Split('\n').Count(line => line == "example: ps_cross pressed"));
        Assert.Equal(2, run.Out.Split('\n').Count(line => line == "example: ps_cross released"));
    }

    /// <summary>The runner as a process: user arguments after --, command lines in, stdout and stderr kept.</summary>
    private sealed class Run : IDisposable
    {
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);
        private readonly Process _process;
        private readonly StringBuilder _out = new(), _err = new();

        public Run(string dir, params string[] userArgs) : this([], dir, userArgs) { }

        /// <summary>The runner with engine arguments before the --, such as --example-controls.</summary>
        public Run(string[] engineArgs, string dir, params string[] userArgs)
        {
            string repo = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "Bramezo.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'))!;
            string runner = Path.Combine(repo, "stubs/GodotRunner/bin/standin/Debug/net10.0/GodotRunner.dll");
            Assert.True(File.Exists(runner), "Build the runner first: dotnet build stubs/GodotRunner -p:GodotStandIn=true");
            var start = new ProcessStartInfo("dotnet")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in (string[])[runner, "--path", Path.Combine(repo, "Bramezo.Godot"), .. engineArgs, "--", .. userArgs])
                start.ArgumentList.Add(argument);
            start.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "data");
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, line) => { lock (_out) _out.Append(line.Data).Append('\n'); };
            _process.ErrorDataReceived += (_, line) => { lock (_err) _err.Append(line.Data).Append('\n'); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Out { get { lock (_out) return _out.ToString(); } }
        public string Err { get { lock (_err) return _err.ToString(); } }

        public void Send(params string[] lines)
        {
            foreach (string line in lines) _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Asks for the screen until one shows what is wanted, and gives that screen.</summary>
        public string Screen(Func<string, bool> wanted)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < Limit && !_process.HasExited; Thread.Sleep(200))
            {
                Send("screen");
                string[] screens = Out.Split("end of screen\n");
                if (screens[..^1].LastOrDefault(wanted) is { } screen) return screen;
            }
            Assert.Fail($"No screen showed what was awaited.\nstdout:\n{Out}\nstderr:\n{Err}");
            return "";
        }

        /// <summary>Closes the window (the end of stdin) unless told not to, and gives the exit code.</summary>
        public int Exit(bool closeInput = true)
        {
            if (closeInput) _process.StandardInput.Close();
            Assert.True(_process.WaitForExit(Limit), $"The runner did not exit.\nstdout:\n{Out}\nstderr:\n{Err}");
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(entireProcessTree: true);
            _process.Dispose();
        }
    }
}
