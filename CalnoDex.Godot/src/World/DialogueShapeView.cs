using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// A dialogue window's opening and closing shape. Each Step grows it by one tick from a line
/// across the middle of Box to the whole box over Ticks ticks, or, once Closing is set, shrinks
/// it back. Open is true while it stands fully open and Closed once a close has run out.
/// </summary>
public partial class DialogueShapeView : Control
{
    private int _tick;

    public DialogueShape Shape { get; init; } = null!;
    /// <summary>The window's box, in the dialogue layer's coordinates.</summary>
    public Rect2 Box { get; init; }
    /// <summary>Length of the opening and of the closing, in ticks (at least 1).</summary>
    public int Ticks { get; set; } = 1;
    public bool Closing { get; set; }

    public bool Open => !Closing && _tick >= Ticks;
    public bool Closed => Closing && _tick <= 0;

    /// <summary>Changes the length of the opening and closing, keeping how far along the shape is.</summary>
    public void Retime(int ticks)
    {
        ticks = Math.Max(1, ticks);
        _tick = (int)Math.Round((double)_tick * ticks / Math.Max(1, Ticks));
        Ticks = ticks;
        QueueRedraw();
    }

    /// <summary>Advances the shape by one tick.</summary>
    public void Step()
    {
        _tick = Math.Clamp(_tick + (Closing ? -1 : 1), 0, Math.Max(1, Ticks));
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (Shape is null) return;
        float share = (float)_tick / Math.Max(1, Ticks);
        Vector2 size = Box.Size;
        float height = Math.Max(1f, size.Y * share);
        var area = new Rect2(0f, (size.Y - height) / 2f, size.X, height);
        if (Shape.Pattern is { } pattern && IsInstanceValid(pattern))
            DrawTextureRect(pattern, area, true, Shape.Fill);
        else
            DrawRect(area, Shape.Fill);
        if (Shape.EdgeWidth > 0f)
            DrawRect(area, Shape.Edge, false, Shape.EdgeWidth);
    }
}
