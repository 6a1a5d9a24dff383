/*
 * Immutable button description; the Disabled and Focused flags default to false when omitted.
 */
#nullable enable
namespace CalnoDex.UI;

public readonly record struct UIPanelButton(
    string Id,
    string Label,
    bool Disabled = false,
    bool Focused = false);
