/*
 * Immutable on/off setting with per-state labels, current value and change callback.
 */
namespace CalnoDex.Host;

public sealed record PortableToggleOption(
    string Name,
    string Description,
    string OnLabel,
    string OnDesc,
    string OffLabel,
    string OffDesc,
    bool Value,
    Action<bool> OnChanged);
