using System;
using Godot;
using CalnoDex.Display;

#nullable enable

namespace CalnoDex.Audio;

/// <summary>
/// Holds master audio settings for a playable scene: preferred volume and
/// optional mono output. It applies the values to the Master bus at startup
/// and whenever they change.
/// </summary>
public partial class AudioSettings : Node
{
    private bool _mono;

    private float _volume = 1f;

    public float Volume
    {
        get => _volume;
        set
        {
            // Clamped to 0..1 so Apply only sees the range it handles; every assignment reapplies
            // the bus, even for an unchanged value.
            _volume = Math.Clamp(value, 0f, 1f);
            Apply();
        }
    }

    public bool Mono
    {
        get => _mono;
        set
        {
            _mono = value;
            Apply();
        }
    }

    public override void _Ready()
    {
        // Only the volume is restored here; Mono keeps its default of false.
        _volume = Math.Clamp(DisplaySettings.Preference("audio", "volume", 1f), 0f, 1f);
        Apply();
    }

    private void Apply()
    {
        int bus = AudioServer.GetBusIndex("Master");
        // LinearToDb(0) is negative infinity, so zero is written as -80 dB and also muted.
        AudioServer.SetBusVolumeDb(bus,
            _volume <= 0f ? -80f : Mathf.LinearToDb(_volume));
        AudioServer.SetBusMute(bus, _volume <= 0f);

        // Enable or disable the mono pan-pullout effect on the Master bus.
        int effect = -1;
        // Keeps the last StereoEnhance on the bus, so repeated Apply calls reuse one effect.
        for (int i = 0; i < AudioServer.GetBusEffectCount(bus); i++)
        {
            if (AudioServer.GetBusEffect(bus, i) is AudioEffectStereoEnhance)
                effect = i;
        }

        if (effect < 0)
        {
            // Added once with PanPullout 0; later calls only toggle whether it is enabled.
            AudioServer.AddBusEffect(bus, new AudioEffectStereoEnhance { PanPullout = 0f });
            effect = AudioServer.GetBusEffectCount(bus) - 1;
        }
        AudioServer.SetBusEffectEnabled(bus, effect, _mono);
    }

    /// <summary>
    /// Writes the current volume as a preference.
    /// </summary>
    public void SavePreferences()
    {
        DisplaySettings.SetPreference("audio", "volume", _volume);
    }
}
