/*
 * Runs the on-screen dialogue boxes of the field scene, one per actor id, drawn on a 320x224 layer
 * that is scaled to fit the viewport. PrepareDialogue builds an actor's nodes once, OpenDialogue
 * lays out a message and shows it (optionally behind an animated shape), and AdvanceDialogue,
 * SelectDialogue and CloseDialogue drive it from input. Active state lives in Dialogues and
 * DialogueChoices, while the last answer per actor stays in DialogueAnswers after closing. Callers
 * can register waits that are completed when the dialogue closes or the wait is cancelled. The
 * completions are queued in registration order and delivered by NotifyDialogueCompletions outside
 * any dialogue loop.
 */
using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>
    /// Pixel aspect multiplied into the 4:3 frame; setting it re-fits the layer at once if it
    /// already exists, otherwise the value is only stored for later use.
    /// </summary>
    public float DialoguePixelAspect
    {
        get => _dialoguePixelAspect;
        set
        {
            _dialoguePixelAspect = value;
            if (DialogueLayer is not null)
                ResizeDialogueLayer();
        }
    }

    /// <summary>
    /// Fits the largest box of aspect 4:3 times pixel aspect inside the viewport, centred. Example:
    /// a 1920x1080 screen with aspect 1 gives 1440x1080 at (240, 0), scale (4.5, about 4.82).
    /// </summary>
    public void ResizeDialogueLayer()
    {
        var screen_size = GetViewport().GetVisibleRect().Size;
        var host_aspect = 4f / 3f * _dialoguePixelAspect;
        var dialogue_size = new Vector2(
            Math.Min(screen_size.X, screen_size.Y * host_aspect),
            Math.Min(screen_size.Y, screen_size.X / host_aspect));
        DialogueLayer.Scale = dialogue_size / new Vector2(320f, 224f);
        DialogueLayer.Position = (screen_size - dialogue_size) / 2f;
    }

    /// <summary>
    /// A portrait with no texture on any side removes the entry, so OpenDialogue then gets the
    /// default value for that actor.
    /// </summary>
    public void SetDialoguePortrait(
        string actorId, in DialoguePortrait portrait)
    {
        if (portrait.Texture is null && portrait.Left is null &&
            portrait.Right is null)
        {
            DialoguePortraits.Remove(actorId);
            return;
        }
        DialoguePortraits[actorId] = portrait;
    }

    /// <summary>
    /// Makes lines first..last selectable for the actor, resets the selection to first and applies
    /// the highlight at once if its dialogue is already open.
    /// </summary>
    public void SetDialogueChoices(
        string actorId, int first, int last, bool wrap = false,
        Color? highlight = null)
    {
        if (first < 0 || last < first) {
            throw new ArgumentException(
                "Invalid dialogue choice interval.");
        }
        // The DialogueChoice object is kept per actor and reused; only DialogueChoices, which
        // CloseDialogue clears, marks it as active.
        if (!_dialogueChoiceStates.TryGetValue(actorId, out var choice))
        {
            choice = new DialogueChoice(first, last);
            _dialogueChoiceStates.Add(actorId, choice);
        }
        DialogueChoices[actorId] = choice;
        choice.First = first;
        choice.Last = last;
        choice.Selected = first;
        choice.Wrap = wrap;
        choice.Highlight = highlight;
        if (Dialogues.TryGetValue(actorId, out var dialogue))
            dialogue.SelectChoice(first, highlight);
    }

    /// <summary>
    /// Builds the panel, portrait, text label and choice marker for an actor once; later calls with
    /// the same id return early. The panel stays hidden until OpenDialogue shows it.
    /// </summary>
    public void PrepareDialogue(string actorId)
    {
        if (string.IsNullOrEmpty(actorId)) {
            throw new ArgumentException(
                "A dialogue needs a channel identity.", nameof(actorId));
        }
        if (_dialogueViews.ContainsKey(actorId))
            return;

        // Grows every per-actor dictionary ahead of time so that later adds for this actor need no
        // resize.
        var capacity = _dialogueViews.Count + 1;
        Dialogues.EnsureCapacity(capacity);
        DialogueAnswers.EnsureCapacity(capacity);
        DialoguePortraits.EnsureCapacity(capacity);
        DialogueChoices.EnsureCapacity(capacity);
        _dialogueChoiceStates.TryAdd(actorId, new DialogueChoice(0, 0));
        // ScreenLayer is created on first need, before any node is added to DialogueLayer below.
        if (ScreenLayer is null)
            CreateScreenLayer();
        // One frame style box is shared by every panel that has no fill of its own.
        _dialogueFrame ??= new StyleBoxFlat {
            BgColor = new Color(0.02f, 0.03f, 0.11f, 0.96f),
            BorderColor = new Color(0.55f, 0.65f, 0.8f)
        };
        _dialogueFrame.SetBorderWidthAll(1);
        _dialogueFrameless ??= new StyleBoxEmpty();
        var panel = new Panel {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ClipContents = true
        };
        panel.AddThemeStyleboxOverride(
            DialoguePanelTheme, _dialogueFrame!);
        DialogueLayer.AddChild(panel);
        var portrait = new TextureRect {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // Children are added as portrait, label, marker, so the marker draws above the text and
        // the text above the portrait.
        panel.AddChild(portrait);
        var label = new Label {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            ClipText = true,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest
        };
        label.AddThemeFontSizeOverride(DialogueFontSizeTheme, 11);
        label.AddThemeConstantOverride(
            DialogueLineSpacingTheme, 1);
        panel.AddChild(label);
        var choice_marker = new Label {
            Text = ">",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false
        };
        choice_marker.AddThemeFontSizeOverride(DialogueFontSizeTheme, 11);
        choice_marker.AddThemeConstantOverride(
            DialogueLineSpacingTheme, 1);
        panel.AddChild(choice_marker);
        var dialogue = new DialogueState {
            Panel = panel,
            Label = label,
            Portrait = portrait,
            ChoiceMarker = choice_marker,
            Pages = Array.Empty<DialoguePage>()
        };
        _dialogueViews.Add(actorId, dialogue);
        dialogue.Panel.Hide();
        var font = DialogueFont ?? ThemeDB.FallbackFont;
        dialogue.Label.AddThemeFontOverride(DialogueFontTheme, font);
        dialogue.ChoiceMarker.AddThemeFontOverride(DialogueFontTheme, font);
        dialogue.Font = font;
    }

    /// <summary>
    /// Checks and lays out the message before touching any node, so an invalid style returns
    /// InvalidParameter and leaves the current dialogue unchanged.
    /// </summary>
    public Godot.Error OpenDialogue(
        string actorId, DialogueMessage message, DialogueStyle style)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (!style.Position.IsFinite() || !style.Size.IsFinite() ||
            !style.TextPadding.IsFinite() || style.Size.X <= 0f ||
            style.Size.Y <= 0f)
        {
            return Error.InvalidParameter;
        }
        // An empty PortraitActor means the speaker's own portrait is used.
        var portrait_actor = string.IsNullOrEmpty(style.PortraitActor)
            ? actorId : style.PortraitActor;
        var portrait = DialoguePortraits.GetValueOrDefault(portrait_actor);
        Texture2D? texture = style.ShowPortrait
            ? portrait.Select(style.PortraitRight) : null;
        // Example: Size (300, 60), TextPadding (4, 4) and a left portrait give portrait_size 64,
        // text_padding (68, 4) and text_size (300-76, 60-8) = (224, 52).
        var portrait_size = texture is not null
            ? Math.Min(64f, style.Size.X - 8f) : 0f;
        var text_padding = style.TextPadding + new Vector2(
            style.PortraitRight ? 0f : portrait_size, 0f);
        var text_size = style.Size - new Vector2(
            text_padding.X + 8f + (style.PortraitRight ? portrait_size : 0f),
            text_padding.Y + 4f);
        if (text_size.X <= 0f || text_size.Y <= 0f)
            return Error.InvalidParameter;
        var font = DialogueFont ?? ThemeDB.FallbackFont;
        var pages = message.Layout(font, text_size, style.Wrap);

        // Closing any earlier message first completes its waits with that message's answer before
        // the panel is reused.
        PrepareDialogue(actorId);
        CloseDialogue(actorId);
        var dialogue = _dialogueViews[actorId];
        var panel = dialogue.Panel;
        panel.Position = style.Position;
        panel.Size = style.Size;
        // The style box override is swapped only when the frameless setting changes from the one
        // last applied.
        if (dialogue.Frameless != style.Frameless) {
            panel.AddThemeStyleboxOverride(
                DialoguePanelTheme, style.Frameless ? _dialogueFrameless! : _dialogueFrame!);
            dialogue.Frameless = style.Frameless;
        }
        var portrait_rect = dialogue.Portrait;
        portrait_rect.Texture = texture;
        portrait_rect.Visible = texture is not null;
        portrait_rect.Size = new Vector2(
            portrait_size, Math.Min(64f, style.Size.Y - 8f));
        portrait_rect.Position = new Vector2(
            style.PortraitRight
                ? style.Size.X - 4f - portrait_size
                : 4f, 4f);
        portrait_rect.FlipH = style.PortraitRight
            ? portrait.MirrorRight
            : portrait.MirrorLeft;
        dialogue.Label.Text = "";
        dialogue.Label.Position = text_padding;
        dialogue.Label.Size = text_size;
        dialogue.Label.AutowrapMode = style.Wrap
            ? TextServer.AutowrapMode.WordSmart
            : TextServer.AutowrapMode.Off;
        // Spaces at the wrapped line edges are kept. Godot 4.4's Label has no such property and
        // ignores the set; later versions take it.
        dialogue.Label.Set("autowrap_trim_flags", (long)TextServer.LineBreakFlag.None);
        dialogue.Label.ClipText = style.Wrap;
        dialogue.Label.HorizontalAlignment = style.Alignment;
        if (!ReferenceEquals(dialogue.Font, font)) {
            dialogue.Label.AddThemeFontOverride(DialogueFontTheme, font);
            dialogue.ChoiceMarker.AddThemeFontOverride(DialogueFontTheme, font);
            dialogue.Font = font;
        }
        // Reapplies a choice set made before opening, so the selection survives into the new
        // message.
        dialogue.Begin(pages, message.AutoCloseTicks, style.DismissOnConfirm);
        if (DialogueChoices.TryGetValue(actorId, out var choice))
            dialogue.SelectChoice(choice.Selected, choice.Highlight);
        Dialogues[actorId] = dialogue;

        // A shape left from an earlier open is freed; only one shape exists per actor.
        if (_dialogueShapes.Remove(actorId, out var previous_shape))
            previous_shape.QueueFree();
        var shape_pattern = style.Shape;
        if (shape_pattern is not null) {
            var shape = new DialogueShapeView {
                Shape = shape_pattern,
                Box = new Rect2(style.Position, style.Size),
                Ticks = Math.Max(1, style.ShapeTicks),
                Position = style.Position,
                Size = style.Size,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest
            };
            DialogueLayer.AddChild(shape);
            // Moving the shape to the panel's index places it just below the panel in draw order.
            DialogueLayer.MoveChild(shape, panel.GetIndex());
            _dialogueShapes[actorId] = shape;
            // With a shape, the panel stays hidden until AdvanceDialogueShapes sees the shape
            // open.
            panel.Hide();
        }
        else {
            panel.Show();
        }
        return Error.Ok;
    }

    /// <summary>
    /// Does nothing if the actor has no open dialogue. Otherwise it stores the answer as the
    /// confirmed override, else the current selection, else 0. Then it ends the choice set and
    /// completes all of the actor's waits with the removed flag passed in.
    /// </summary>
    public void CloseDialogue(string actorId, bool removed = false)
    {
        if (!Dialogues.TryGetValue(actorId, out var dialogue))
            return;
        DialogueAnswers[actorId] = dialogue.ChoiceOverride ??
            DialogueChoices.GetValueOrDefault(actorId)?.Selected ?? 0;
        DialogueChoices.Remove(actorId);
        Dialogues.Remove(actorId);
        dialogue.Panel.Hide();
        // The shape is not freed here; it is flagged so AdvanceDialogueShapes can free it once it
        // reports Closed.
        if (_dialogueShapes.TryGetValue(actorId, out var shape))
            shape.Closing = true;
        if (_dialogueWaits.TryGetValue(actorId, out var waits))
        {
            // The second flag is false here and true in CancelDialogueWait, which marks the
            // cancelled case.
            var answer = new DialogueAnswer(
                DialogueAnswers[actorId], false, removed);
            foreach (var wait in waits)
            {
                _dialogueWaitAddresses.Remove(wait.Receipt);
                QueueDialogueCompletion(wait, answer);
            }
            waits.Clear();
            NotifyDialogueCompletions();
        }
    }

    /// <summary>
    /// Replaces the open message with the given text, fully shown on one page; DoesNotExist if the
    /// actor has no open dialogue.
    /// </summary>
    public Error SetDialogueText(string actorId, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!Dialogues.TryGetValue(actorId, out var dialogue)) {
            return Error.DoesNotExist;
        }
        ShowGivenText(dialogue, text);
        return Error.Ok;
    }

    /// <summary>
    /// The display blend material is built once and its shader is shared with every per-dialogue
    /// lined material.
    /// </summary>
    private ShaderMaterial DisplayBlendMaterial => _displayBlend ??= new ShaderMaterial {
        Shader = new Shader { Code = DisplayBlendShader }
    };

    /// <summary>
    /// Restyles an open dialogue from a view: text, box, spacing, fill, blend shader, highlighted
    /// line and continue marker.
    /// </summary>
    public Error SetDialogueView(string actorId, in DialogueView view)
    {
        ArgumentNullException.ThrowIfNull(view.Text);
        if (!Dialogues.TryGetValue(actorId, out var dialogue)) {
            return Error.DoesNotExist;
        }
        if (!view.Box.Position.IsFinite() || !view.Box.Size.IsFinite() ||
            view.Box.Size.X < 0f || view.Box.Size.Y < 0f)
        {
            return Error.InvalidParameter;
        }
        // Padding applies on both sides; box 200x40 with padding (6, 4) gives a 188x32 label,
        // never below 1x1.
        if (view.TextPadding is { } padding) {
            dialogue.Label.Position = padding;
            dialogue.Label.Size = new(
                Mathf.Max(1f, view.Box.Size.X - 2f * padding.X),
                Mathf.Max(1f, view.Box.Size.Y - 2f * padding.Y));
        }
        if (view.FontSize > 0) {
            dialogue.Label.AddThemeFontSizeOverride(
                DialogueFontSizeTheme, view.FontSize);
        }
        // Line spacing is the wanted line height minus the font height at the chosen size (11 when
        // FontSize is unset), rounded.
        if (view.LineHeight > 0f) {
            var dialogue_font = dialogue.Font ?? DialogueFont ?? ThemeDB.FallbackFont;
            dialogue.Label.AddThemeConstantOverride(
                DialogueLineSpacingTheme, Mathf.RoundToInt(view.LineHeight
                    - dialogue_font.GetHeight(
                        view.FontSize > 0 ? view.FontSize : 11)));
        }
        ShowGivenText(dialogue, view.Text);
        dialogue.Panel.Position = view.Box.Position;
        dialogue.Panel.Size = view.Box.Size;
        dialogue.Label.Modulate = view.Tint;
        // Frameless panels are never restyled. A fill gets a style box owned by this dialogue,
        // while a null fill goes back to the shared frame and drops the owned box.
        if (!dialogue.Frameless && (view.Fill is not null || dialogue.Frame is not null)) {
            if (view.Fill is { } fill) {
                dialogue.Frame ??= new StyleBoxFlat();
                dialogue.Frame.BgColor = fill;
                dialogue.Frame.BorderColor = view.Edge ?? Colors.Transparent;
                dialogue.Frame.SetBorderWidthAll(view.Edge is null ? 0 : 1);
            }
            dialogue.Panel.AddThemeStyleboxOverride(
                DialoguePanelTheme, view.Fill is null
                    ? _dialogueFrame! : dialogue.Frame!);
            if (view.Fill is null)
                dialogue.Frame = null;
        }
        if (view.DisplayBlend && view.Fill is not null && view.Lines is { } lines) {
            dialogue.LinedFill ??= new ShaderMaterial {
                Shader = DisplayBlendMaterial.Shader
            };
            var screen_y = dialogue.Panel.GetGlobalTransformWithCanvas().Origin.Y;
            var game_first_line = screen_y /
                Mathf.Max(1f, GetViewport().GetVisibleRect().Size.Y) *
                224f;
            dialogue.LinedFill.SetShaderParameter(LinedParameter, true);
            dialogue.LinedFill.SetShaderParameter(LinesParameter, lines);
            dialogue.LinedFill.SetShaderParameter(FirstLineParameter,
                Mathf.Floor(game_first_line));
            dialogue.Panel.Material = dialogue.LinedFill;
        }
        else {
            dialogue.Panel.Material = view.DisplayBlend && view.Fill is not null
                ? DisplayBlendMaterial : null;
        }
        // A negative HighlightLine passes a null tint; otherwise white is used when no tint is
        // given.
        dialogue.SelectChoice(view.HighlightLine,
            view.HighlightLine < 0
                ? null : view.HighlightTint ?? Colors.White);
        if (view.Marker is { } marker)
        {
            dialogue.ContinueMarker ??= CreateContinueMarker(dialogue.Panel);
            // Places the marker after the end of the text: the width of the last line and one line
            // height per earlier line. For "Hi\nthere" that is the width of "there" and one line
            // height down.
            if (view.MarkerAfterText) {
                var marker_font = dialogue.Font ?? DialogueFont ?? ThemeDB.FallbackFont;
                var marker_size = view.FontSize > 0 ? view.FontSize : 11;
                var marker_lines = view.Text.Split('\n');
                var marker_line_height = view.LineHeight > 0f
                    ? view.LineHeight
                    : marker_font.GetHeight(marker_size) + 1f;
                marker += dialogue.Label.Position + new Vector2(
                    marker_font.GetStringSize(
                        marker_lines[^1], HorizontalAlignment.Left, -1,
                        marker_size).X,
                    (marker_lines.Length - 1) * marker_line_height);
            }
            dialogue.ContinueMarker.Position = marker;
            dialogue.ContinueMarker.Visible = true;
            dialogue.ContinueMarker.Color = view.MarkerTint ?? Colors.White;
            // MarkerSize is divided by the 6x4 triangle base, so a size of (12, 8) doubles it.
            dialogue.ContinueMarker.Scale = view.MarkerSize is { } marker_size_scale
                ? marker_size_scale / new Vector2(6f, 4f) : Vector2.One;
        }
        else if (dialogue.ContinueMarker is not null)
            dialogue.ContinueMarker.Visible = false;
        return Error.Ok;
    }

    /// <summary>
    /// Builds a hidden 6x4 downward triangle under the panel, created lazily once per dialogue.
    /// </summary>
    private static Polygon2D CreateContinueMarker(Panel panel)
    {
        var marker = new Polygon2D {
            Polygon = [new Vector2(0f, 0f), new Vector2(6f, 0f), new Vector2(3f, 4f)],
            Color = Colors.White,
            Visible = false
        };
        panel.AddChild(marker);
        return marker;
    }

    /// <summary>
    /// Turns plain text into a single page that is fully shown at once. Runes, not UTF-16 chars,
    /// are counted, and each newline counts as one scalar. For "ab\ncd" this gives offsets [0, 3]
    /// and a count of 5.
    /// </summary>
    private void ShowGivenText(DialogueState dialogue, string text)
    {
        var lines = text.Split('\n');
        var offsets = new int[lines.Length];
        var rows = new int[lines.Length];
        var scalars = 0;
        for (var i = 0; i < lines.Length; i++) {
            offsets[i] = scalars;
            rows[i] = i;
            foreach (var _ in lines[i].EnumerateRunes()) scalars++;
            if (i + 1 < lines.Length)
                scalars++; // The wrapped line boundary stands for its separator.
        }
        var font = dialogue.Font ?? DialogueFont ?? ThemeDB.FallbackFont;
        dialogue.Pages = [new DialoguePage {
            Text = text,
            ScalarCount = scalars,
            LineRows = rows,
            LineOffsets = offsets,
            LineTexts = lines,
            LineHeight = font.GetHeight(11) + 1f
        }];
        // Resets paging, pause, control and auto-close state so the replaced text has no confirm
        // or timeout pending.
        dialogue.Page = dialogue.Pause = dialogue.NextControl =
            dialogue.AutoClose = 0;
        dialogue.AwaitingConfirm = false;
        dialogue.ConfirmRemaining = -1;
        dialogue.Label.Text = text;
        dialogue.Label.VisibleCharacters = scalars;
        dialogue.UpdateChoice();
    }

    /// <summary>
    /// Transition length is at least one tick.
    /// </summary>
    public void SetDialogueTransition(int ticks)
        => DialogueTransitionTicks = Math.Max(1, ticks);

    /// <summary>
    /// front moves the shape and then the panel to the end of the layer, so the panel ends up above
    /// its shape.
    /// </summary>
    public void SetDialogueShade(string actorId, Color shade, bool front = false)
    {
        if (_dialogueShapes.TryGetValue(actorId, out var shape)) {
            shape.Modulate = shade;
            if (front) DialogueLayer.MoveChild(shape, -1);
        }
        if (!Dialogues.TryGetValue(actorId, out var dialogue))
            return;
        dialogue.Panel.Modulate = shade;
        if (front) DialogueLayer.MoveChild(dialogue.Panel, -1);
    }

    public void RetimeDialogueShape(string actorId, int ticks)
    {
        if (_dialogueShapes.TryGetValue(actorId, out var shape))
            shape.Retime(ticks);
    }

    /// <summary>
    /// Steps every shape each tick, reveals the panel once its shape is open and not closing, and
    /// frees shapes that report Closed.
    /// </summary>
    private void AdvanceDialogueShapes()
    {
        foreach (var (actor, shape) in _dialogueShapes) {
            shape.Step();
            if (!shape.Closing && shape.Open &&
                Dialogues.TryGetValue(actor, out var dialogue)) {
                dialogue.Panel.Visible = true;
            }
            if (shape.Closed) {
                _dialogueShapes.Remove(actor);
                shape.QueueFree();
            }
        }
    }

    /// <summary>
    /// Handles one confirm press for every open dialogue, taking the first matching step. Open
    /// pauses and confirm waits absorb the press, otherwise the press reveals the text, turns the
    /// page, starts the confirm window, or closes the dialogue.
    /// </summary>
    public void AdvanceDialogue()
    {
        // While the flag is set, completions from CloseDialogue are only queued, so no callback
        // can change Dialogues during the loop; they are delivered after it.
        _advancingDialogues = true;
        try {
            foreach (var (actor, dialogue) in Dialogues) {
            var label = dialogue.Label;
            if (dialogue.ConfirmSettling || dialogue.AcknowledgePause()) {
                continue;
            }
            if (dialogue.ConfirmPauseDue) {
                dialogue.RevealTo(label.VisibleCharacters);
            } else if (label.VisibleCharacters < dialogue.Current.ScalarCount) {
                dialogue.RevealTo(dialogue.Current.ScalarCount);
                dialogue.Pause = 0;
            } else if (dialogue.Page + 1 < dialogue.Pages.Length) {
                dialogue.NextPage();
            } else if (dialogue.Current.ConfirmWindow is { } window) {
                // The selection is frozen here so later moves cannot change the answer
                // CloseDialogue stores.
                dialogue.ChoiceOverride =
                    DialogueChoices.GetValueOrDefault(actor)?.Selected ?? 0;
                dialogue.ConfirmSettling = true;
                dialogue.AutoClose = window.ConfirmedTicks;
            } else if (dialogue.DismissOnConfirm) {
                CloseDialogue(actor);
            }
            }
        }
        finally {
            _advancingDialogues = false;
        }
        NotifyDialogueCompletions();
    }

    /// <summary>
    /// Moves the selection of every active choice set by direction. With First 2, Last 4 and
    /// Selected 4, +1 wraps to 2 or clamps at 4.
    /// </summary>
    public void SelectDialogue(int direction)
    {
        foreach (var (actor, choice) in DialogueChoices) {
            var next = choice.Wrap
                ? choice.First + Mathf.PosMod(
                    choice.Selected - choice.First + direction,
                    choice.Last - choice.First + 1)
                : Math.Clamp(choice.Selected + direction, choice.First, choice.Last);
            choice.Selected = next;
            if (Dialogues.TryGetValue(actor, out var dialogue)) {
                dialogue.SelectChoice(next, choice.Highlight);
            }
        }
    }

    /// <summary>
    /// Sets aside room for up to capacity (1 to 256) pending waits for an actor. It must run before
    /// any wait is pending or any notification is running, because the shared address table and
    /// completion queue are sized from the running total here.
    /// </summary>
    public void PrepareDialogueWaits(string actorId, int capacity = 4)
    {
        if (string.IsNullOrEmpty(actorId) || capacity is < 1 or > 256) {
            throw new ArgumentException(
                "Invalid dialogue wait capacity or channel.");
        }
        if (_notifyingDialogues || _dialogueWaitAddresses.Count != 0) {
            throw new InvalidOperationException(
                "Prepare dialogue waits before starting scene events.");
        }
        if (!_dialogueWaits.TryGetValue(actorId, out var waits)) {
            waits = new List<DialogueWait>();
            _dialogueWaits.Add(actorId, waits);
        }
        if (waits.Capacity >= capacity)
            return;
        var previous = waits.Capacity;
        waits.EnsureCapacity(capacity);
        // Adds only the real growth of the list to the total wait capacity.
        _dialogueWaitCapacity += waits.Capacity - previous;
        _dialogueWaitAddresses.EnsureCapacity(_dialogueWaitCapacity);
        // The completion queue holds one entry more than the total wait capacity;
        // QueueDialogueCompletion enforces that limit.
        _completedDialogues.EnsureCapacity(_dialogueWaitCapacity + 1);
    }

    /// <summary>
    /// Registers a callback for when the actor's dialogue closes. The receipt must be awaited and
    /// not already pending, and waits must be prepared for the actor. A full list returns
    /// OutOfMemory instead of growing.
    /// </summary>
    public Error WaitForDialogue(
        string actorId, in PresentationReceipt receipt,
        DialogueCompletion completed)
    {
        ArgumentNullException.ThrowIfNull(completed);
        if (!receipt.Awaited ||
            !_dialogueWaits.TryGetValue(actorId, out var waits) ||
            _dialogueWaitAddresses.ContainsKey(receipt)) {
            return Error.InvalidParameter;
        }
        if (waits.Count == waits.Capacity)
            return Error.OutOfMemory;
        // The serial orders completions; checked makes an overflow throw instead of wrapping.
        var order = checked(++_dialogueWaitSerial);
        var wait = new DialogueWait(receipt, completed, order);
        // With no open dialogue the wait completes at once with the actor's last stored answer, 0
        // if none.
        if (!Dialogues.ContainsKey(actorId)) {
            var answer = new DialogueAnswer(
                DialogueAnswers.GetValueOrDefault(actorId), false, false);
            QueueDialogueCompletion(wait, answer);
            NotifyDialogueCompletions();
            return Error.Ok;
        }
        // The stored index lets CancelDialogueWait find the wait without a search.
        _dialogueWaitAddresses.Add(receipt, (actorId, waits.Count));
        waits.Add(wait);
        return Error.Ok;
    }

    /// <summary>
    /// Removes by swapping in the last wait. With [A, B, C], cancelling A gives [C, B] and repoints
    /// C's address to 0. The callback then gets the cancelled flag.
    /// </summary>
    public bool CancelDialogueWait(in PresentationReceipt receipt)
    {
        if (!_dialogueWaitAddresses.Remove(receipt, out var address))
            return false;
        var waits = _dialogueWaits[address.Actor];
        var wait = waits[address.Index];
        var moved = waits[^1];
        if (address.Index != waits.Count - 1) {
            waits[address.Index] = moved;
            _dialogueWaitAddresses[moved.Receipt] =
                (address.Actor, address.Index);
        }
        waits.RemoveAt(waits.Count - 1);
        var answer = new DialogueAnswer(
            DialogueAnswers.GetValueOrDefault(address.Actor), true, false);
        QueueDialogueCompletion(wait, answer);
        NotifyDialogueCompletions();
        return true;
    }

    /// <summary>
    /// Enqueues by wait order so callbacks fire in registration order, whatever order the waits
    /// finish in.
    /// </summary>
    private void QueueDialogueCompletion(
        in DialogueWait wait, in DialogueAnswer answer)
    {
        if (_completedDialogues.Count >= _dialogueWaitCapacity + 1)
            throw new InvalidOperationException("Dialogue completion queue capacity exceeded.");
        _completedDialogues.Enqueue(new CompletedDialogue(wait, answer), wait.Order);
    }

    /// <summary>
    /// Delivers queued completions unless a delivery or dialogue advance is already running.
    /// Completions queued by callbacks are drained by the same loop, and the flag is reset even if
    /// a callback throws.
    /// </summary>
    private void NotifyDialogueCompletions()
    {
        if (_notifyingDialogues || _advancingDialogues)
            return;
        _notifyingDialogues = true;
        try {
            while (_completedDialogues.TryDequeue(out var completed, out _)) {
                completed.Wait.Completed(
                    completed.Wait.Receipt, completed.Answer);
            }
        }
        finally {
            _notifyingDialogues = false;
        }
    }
}
