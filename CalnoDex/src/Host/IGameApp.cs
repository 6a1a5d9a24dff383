using CalnoDex.Host;
using CalnoDex.Install;

namespace CalnoDex.Host;

/// <summary>
/// The game a platform is built to load. A game supplies this through a
/// <see cref="SolderenGameAppAttribute"/>-marked startup class.
/// </summary>
public interface IGameApp : IDisposable
{
    /// <summary>
    /// Implementations inherit the defaulted InstallFromDiscs. It uses only the first disc and
    /// passes an empty string when the list is empty, so InstallFromDisc must accept an empty path.
    /// Multi-disc games must override it. A null list throws.
    /// </summary>
    GameAppDescriptor Descriptor { get; }

    /// <summary>True when the install root holds everything this game needs; otherwise sets <paramref name="failure"/>.</summary>
    bool IsInstalled(string installRoot, string cliDiscPath, out string failure);

    /// <summary>
    /// Install the game from a disc and return the install path. <paramref name="progress"/> can be null.
    /// </summary>
    string InstallFromDisc(string installRoot, string discPath, IInstallHost host, Action<string>? progress);

    /// <summary>
    /// Multi-disc install; by default installs from the first disc, or from an empty path when none is given.
    /// </summary>
    string InstallFromDiscs(string installRoot, IReadOnlyList<string> discPaths, IInstallHost host,
        Action<string>? progress) => InstallFromDisc(installRoot, discPaths.Count > 0 ? discPaths[0] : "", host, progress);

    /// <summary>Boot the game.</summary>
    void Start(IGameHost host, string installRoot, string cliDiscPath);

    /// <summary>Per-frame simulation tick.</summary>
    void Process(double delta);

    /// <summary>Fixed-rate physics tick.</summary>
    void PhysicsProcess(double delta);

    /// <summary>Offer one named host action to the game. Returns true when it was consumed.</summary>
    bool HandleInputAction(string action);

    /// <summary>Offer one raw keycode to the game. Returns true when it was consumed.</summary>
    bool HandleRawKey(int key);
}
