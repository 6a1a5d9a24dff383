using System;

namespace CalnoDex.World;

/// <summary>
/// One page of laid-out dialogue: its text, how many scalars it reveals, where each source line
/// starts (in scalars) and on which wrapped row, the line texts, the row height, the control
/// tokens on the page with offsets relative to it, and its confirm window if it has one.
/// </summary>
public sealed class DialoguePage
{
    public string Text { get; set; } = "";
    public int ScalarCount { get; set; }
    public int[] LineRows { get; set; } = Array.Empty<int>();
    public int[] LineOffsets { get; set; } = Array.Empty<int>();
    public string[] LineTexts { get; set; } = Array.Empty<string>();
    public float LineHeight { get; set; }
    public DialogueToken[] Controls { get; set; } = Array.Empty<DialogueToken>();
    public DialogueConfirmWindow? ConfirmWindow { get; set; }
}
