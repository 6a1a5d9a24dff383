using System;
using Godot;

namespace CalnoDex.Display;

/// <summary>One named experience switch (a palette, a lighting look, a probe module...), with its on and off labels,
/// their help texts, the starting value and the callback for changes.</summary>
public sealed record GameToggleOption(
    string Name,
    string Help,
    string OnLabel,
    string OnHelp,
    string OffLabel,
    string OffHelp,
    bool Initial,
    Action<bool> OnChanged);
