using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// Both tint enums have a Black member, so qualify it with the enum type.
/// </summary>
public enum GeometryTintBase : byte { Own, Half, Quarter, Mean, Black }
public enum GeometryTintTarget : byte { Black, Grey, Own }

/// <summary>
/// Fades the field geometry's colours toward black, their grey or themselves (with an optional
/// offset). The weight is out of 32: at 32 every material shows its prepared colour, at 0 it
/// shows the target. Colours are kept to Levels steps per channel; with PackedBorrow a channel
/// that falls below zero borrows from the next one, as packed channel arithmetic does. The
/// background layers take the weight as their tint gain.
/// </summary>
public sealed class GeometryTint
{
    private static readonly StringName GainParameter = new("geometry_tint_gain");
    private static readonly StringName GreyParameter = new("geometry_tint_grey");

    private readonly (StandardMaterial3D Material, Color Target)[] _materials;
    private readonly ShaderMaterial[] _screens;
    private GeometryTintOffset? _offset;
    private int _from = 32, _to = 32, _tick, _ticks;

    public GeometryTint((StandardMaterial3D Material, Color Target)[] materials, ShaderMaterial[] screens)
    {
        _materials = materials;
        _screens = screens;
    }

    public GeometryTintTarget Target { get; private set; } = GeometryTintTarget.Own;
    public int Levels { get; private set; } = 256;
    public bool PackedBorrow { get; private set; }
    /// <summary>The weight presented now, out of 32.</summary>
    public int Weight { get; private set; } = 32;

    /// <summary>
    /// Fades from the weight presented now to <paramref name="weight"/> over
    /// <paramref name="ticks"/> actor ticks starting at <paramref name="tick"/>; 0 ticks applies
    /// it at once.
    /// </summary>
    public void Begin(int weight, int ticks, int tick, GeometryTintTarget target, int levels, bool packedBorrow)
    {
        _from = Weight;
        _to = weight;
        _tick = tick;
        _ticks = ticks;
        Target = target;
        Levels = levels;
        PackedBorrow = packedBorrow;
        Present(ticks == 0 ? weight : _from);
    }

    /// <summary>Steps the fade to <paramref name="tick"/>.</summary>
    public void Advance(int tick)
    {
        if (Weight == _to || _ticks <= 0) return;
        int elapsed = Math.Clamp(tick - _tick, 0, _ticks);
        Present(_from + (_to - _from) * elapsed / _ticks);
    }

    /// <summary>Sets or clears the offset used by the Own target and repaints.</summary>
    public void SetOffset(GeometryTintOffset? offset)
    {
        _offset = offset;
        Present(Weight);
    }

    private void Present(int weight)
    {
        Weight = weight;
        foreach ((StandardMaterial3D material, Color target) in _materials)
        {
            if (!GodotObject.IsInstanceValid(material)) continue;
            int red = Channel(target.R), green = Channel(target.G), blue = Channel(target.B);
            int[] tinted = new int[3];
            for (int channel = 0; channel < 3; channel++)
                tinted[channel] = Tinted(red, green, blue, channel, weight);
            Quantise(tinted);
            material.AlbedoColor = new Color(tinted[0] / 255f, tinted[1] / 255f, tinted[2] / 255f, target.A);
        }
        foreach (ShaderMaterial screen in _screens)
        {
            if (!GodotObject.IsInstanceValid(screen)) continue;
            screen.SetShaderParameter(GainParameter, Target == GeometryTintTarget.Own && _offset is null ? 1f : weight / 32f);
            screen.SetShaderParameter(GreyParameter, Target == GeometryTintTarget.Grey);
        }
    }

    private int Tinted(int red, int green, int blue, int channel, int keep)
    {
        int source = channel switch { 0 => red, 1 => green, _ => blue };
        if (Target == GeometryTintTarget.Own)
        {
            if (_offset is not { } offset) return source;
            // The offset works in 0..Unit, so channels are rescaled there and back.
            int unit = offset.Unit;
            int scaled = offset.Apply(red * unit / 255, green * unit / 255, blue * unit / 255, channel, keep);
            return Math.Clamp(scaled * 255 / unit, 0, 255);
        }
        int reserve = Target == GeometryTintTarget.Grey ? (red + green + blue) / 3 : 0;
        return reserve + (source - reserve) * keep / 32;
    }

    /// <summary>Keeps each channel to Levels steps, borrowing across channels when packed.</summary>
    private void Quantise(int[] channels)
    {
        int step = Math.Max(1, 256 / Levels);
        for (int channel = 0; channel < 3; channel++)
        {
            int value = channels[channel];
            if (PackedBorrow && value < 0 && channel < 2)
            {
                // A negative packed field wraps within its bits and takes one from the field above.
                value += 256;
                channels[channel + 1] -= step;
            }
            channels[channel] = Math.Clamp(value / step * step, 0, 255);
        }
    }

    private static int Channel(float value) => Math.Clamp((int)Math.Round(value * 255f), 0, 255);
}
