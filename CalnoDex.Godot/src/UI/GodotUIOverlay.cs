/*
 * Shows a modal dialog. _Ready builds a tinted full-screen backdrop and a centred panel with a
 * title, body, status line and button row. Present refills these from a UIPanelDocument and shows
 * the layer. Each button press raises ActionPressed with that button's id. Present uses the
 * controls made in _Ready, so it must run after it.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.UI;

public sealed partial class GodotUIOverlay : CanvasLayer, IUIOverlay
{
    private readonly List<Button> _buttons = [];
    private ColorRect _backdrop = null!; private PanelContainer _panel = null!;
    private Label _title = null!, _body = null!, _status = null!; private HBoxContainer _actions = null!;

    public event Action<string>? ActionPressed;
    bool IUIOverlay.Visible { get => Visible; set => Visible = value; }

    public override void _Ready()
    {
        Layer = 12; Visible = false;
        _backdrop = new() { AnchorRight = 1, AnchorBottom = 1, Color = new(.03f, .05f, .11f, .55f) };
        AddChild(_backdrop);
        CenterContainer root = new() { AnchorRight = 1, AnchorBottom = 1 };
        _panel = new() { CustomMinimumSize = new(540, 0) };
        _panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new(.04f, .06f, .13f, .96f), BorderColor = new(.36f, .52f, .80f, .92f), BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2, CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4, ContentMarginLeft = 18, ContentMarginTop = 14, ContentMarginRight = 18, ContentMarginBottom = 14 });
        VBoxContainer stack = new(); stack.AddThemeConstantOverride("separation", 10);
        _title = new() { HorizontalAlignment = HorizontalAlignment.Center };
        _body = new() { AutowrapMode = TextServer.AutowrapMode.Word };
        _status = new() { HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.Word };
        _actions = new() { Alignment = BoxContainer.AlignmentMode.Center };
        _actions.AddThemeConstantOverride("separation", 8);
        stack.AddChild(_title); stack.AddChild(_body); stack.AddChild(_status); stack.AddChild(_actions);
        _panel.AddChild(stack); root.AddChild(_panel); AddChild(root);
    }

    public void Present(UIPanelDocument document)
    {
        Visible = true;
        // Tint channels are divided by 255, so the document gives them as 0–255 values; for
        // example, alpha 140 becomes about 0.55.
        _backdrop.Color = new(document.BackdropTint.Red / 255f, document.BackdropTint.Green / 255f,
            document.BackdropTint.Blue / 255f, document.BackdropTint.Alpha / 255f);
        _panel.CustomMinimumSize = new(document.MinWidth, 0);
        // An empty body or status hides its label, so the stack's 10-pixel separation leaves no
        // gap.
        _title.Text = document.Title; _body.Text = document.Body; _body.Visible = document.Body.Length > 0;
        _status.Text = document.Status; _status.Visible = document.Status.Length > 0;
        // QueueFree deletes the old buttons only at the end of the frame, but the list is emptied
        // now so it holds just this document's buttons.
        foreach (Button old in _buttons) old.QueueFree();
        _buttons.Clear();
        Button? focus = null;
        foreach (UIPanelButton document_button in document.Buttons)
        {
            // Copied to a local so each lambda keeps its own button's id.
            string id = document_button.Id;
            Button button = new() { Text = document_button.Label, Disabled = document_button.Disabled };
            button.Pressed += () => ActionPressed?.Invoke(id);
            _actions.AddChild(button); _buttons.Add(button);
            // If several buttons are marked focused, the last enabled one wins; a disabled button
            // never takes focus.
            if (document_button.Focused && !document_button.Disabled) focus = button;
        }
        focus?.GrabFocus();
    }
    public void Hide() => Visible = false;
}
