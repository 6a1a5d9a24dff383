using CalnoDex.Display;
using Godot;

namespace Bramezo;

/// <summary>The engine's display settings and preferences, loaded as the /root/DisplaySettings autoload.</summary>
[ScriptPath("res://src/GameDisplaySettings.cs")]
public partial class GameDisplaySettings : DisplaySettings
{
}
