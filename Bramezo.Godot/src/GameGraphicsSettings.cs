using CalnoDex.Display;
using Godot;

namespace Bramezo;

/// <summary>The engine's graphics rows, the root of addons/calnodex/runtime/display/graphics_settings.tscn.</summary>
[ScriptPath("res://src/GameGraphicsSettings.cs")]
public partial class GameGraphicsSettings : GraphicsSettings
{
}
