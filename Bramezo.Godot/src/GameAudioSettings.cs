using CalnoDex.Audio;
using Godot;

namespace Bramezo;

/// <summary>The engine's master audio settings, loaded as the /root/AudioSettings autoload.</summary>
[ScriptPath("res://src/GameAudioSettings.cs")]
public partial class GameAudioSettings : AudioSettings
{
}
