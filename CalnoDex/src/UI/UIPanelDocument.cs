/*
 * Holds a panel's text, buttons and backdrop tint, with minimum width defaulting to 540.
 */
using System.Collections.Generic;
using CalnoDex.Imaging;

namespace CalnoDex.UI;

public sealed record UIPanelDocument(
    string Title,
    string Body,
    string Status,
    IReadOnlyList<UIPanelButton> Buttons,
    Rgba32 BackdropTint,
    float MinWidth = 540f);
