using CalnoDex.Host;
using Godot;

[assembly: SolderenGameApp(typeof(Bramezo.BramezoApp))]

namespace Bramezo;

/// <summary>
/// The engine's host shell, loaded as the /root/GameHost autoload after the engine's own: it
/// finds the game registered above, installs it or checks the install, and starts it.
/// </summary>
[ScriptPath("res://src/GameHost.cs")]
public partial class GameHost : GodotGameHost
{
}
