/*
 * Drives a typewriter-style dialogue box. DialogueState holds an array of pages and the Godot
 * controls that show them, and reveals each page's text a few characters per tick. As each page
 * control token's offset is reached, the matching pause, confirm wait, rate change, per-character
 * delay or auto-close takes effect. Begin must run first, because Current indexes Pages[Page].
 * After any change to the visible count, UpdateChoice moves the choice marker. DialogueView
 * bundles display settings, DialogueChoice tracks a selectable line range, and FieldCpuTimings
 * holds JSON-named counters.
 */
using System;
using Godot;
using UF = System.Runtime.CompilerServices.Unsafe;
using Vector2 = Godot.Vector2;
using Rect2 = Godot.Rect2;
using Color = Godot.Color;

namespace CalnoDex.World;

/// <summary>
/// Nullable members and zero sizes default to absent, and HighlightLine defaults to -1.
/// </summary>
public readonly record struct DialogueView(string Text, Rect2 Box, Color Tint, int HighlightLine = -1, Color? HighlightTint = null, Vector2? Marker = null, Color? Fill = null, Color? Edge = null, bool DisplayBlend = false, Color? Lines = null, Vector2? TextPadding = null, int FontSize = 0, float LineHeight = 0, bool MarkerAfterText = false, Color? MarkerTint = null, Vector2? MarkerSize = null);
public sealed class DialogueState
{
    public Polygon2D? ContinueMarker;
    public required Panel Panel;
    public ShaderMaterial? LinedFill;
    public required Label Label;
    public required TextureRect Portrait;
    public required Label ChoiceMarker;
    public Color? ChoiceTint;
    public bool Frameless;
    public StyleBoxFlat? Frame;
    public Font? Font;
    public required DialoguePage[] Pages;
    public DialoguePage Current => Pages[Page];
    public int Page;
    public int Pause;
    public int AutoClose;
    public bool ConfirmSettling;
    public bool AwaitingConfirm;
    public int NextControl;
    public int ChoiceLine = -1;
    /// <summary>
    /// Caches the last text written to ChoiceMarker so UpdateChoice assigns Text only when it
    /// changes; starting at "&gt;" means the first default marker skips that assignment.
    /// </summary>
    private string? _choiceDrawing = ">";
    public int Speed = 1;
    public int SavedSpeed;
    public int CharacterDelay;
    public int CharacterRemaining;
    public int ConfirmRemaining = -1;
    public bool DismissOnConfirm = true;
    public int? ChoiceOverride;
    public string? ChoiceText;

    public void Begin(DialoguePage[] pages, int autoClose, bool dismissOnConfirm)
    {
        Pages = pages;
        // The chained assignment zeroes all six counters in one statement.
        Page = Pause = NextControl = SavedSpeed = CharacterDelay = CharacterRemaining = 0;
        AwaitingConfirm = false;
        AutoClose = autoClose;
        Speed = 1;
        ConfirmRemaining = -1;
        ConfirmSettling = false;
        DismissOnConfirm = dismissOnConfirm;
        ChoiceOverride = null;
        ChoiceText = null;
        ChoiceLine = -1;
        ChoiceMarker.Hide();
        // Reading pages[0] throws on an empty array, and VisibleCharacters 0 hides the whole page
        // so the reveal starts from nothing.
        Label.Text = pages[0].Text;
        Label.VisibleCharacters = 0;
    }

    /// <summary>
    /// Only peeks at the next unconsumed token and does not consume it.
    /// </summary>
    public bool ConfirmPauseDue => NextControl < Current.Controls.Length
        && Current.Controls[NextControl].Kind == DialogueTokenKind.ConfirmPause
        && Current.Controls[NextControl].Offset <= Label.VisibleCharacters;
    /// <summary>
    /// Stays true while any token is unconsumed, even after all characters show, so tokens at the
    /// text's end still count as work.
    /// </summary>
    public bool HasRevealWork => Label.VisibleCharacters < Current.ScalarCount || NextControl < Current.Controls.Length;
    /// <summary>
    /// Jumps the reveal ahead and applies every passed token except Pause, which is consumed
    /// without effect; a ConfirmPause cuts the jump at its offset. Example: for RevealTo(20) with a
    /// confirm at 12, 12 characters show, AwaitingConfirm is set, and later tokens wait.
    /// </summary>
    public void RevealTo(int count)
    {
        count = Math.Clamp(count, 0, Current.ScalarCount);
        while (NextControl < Current.Controls.Length && Current.Controls[NextControl].Offset <= count)
        {
            var control = Current.Controls[NextControl++];
            if (control.Kind == DialogueTokenKind.ConfirmPause) { count = control.Offset; AwaitingConfirm = true; break; }
            if (control.Kind == DialogueTokenKind.Rate)
            {
                // Ticks 0 restores the speed saved by the last nonzero rate token; any other value
                // saves the current speed first.
                if (control.Ticks == 0) { Speed = SavedSpeed; SavedSpeed = 0; }
                else { SavedSpeed = Speed; Speed = control.Ticks; }
            }
            else if (control.Kind == DialogueTokenKind.CharacterDelay)
            {
                SavedSpeed = Speed; Speed = 1; CharacterDelay = control.Ticks;
            }
            else if (control.Kind == DialogueTokenKind.AutoClose) AutoClose = control.Ticks;
        }
        // Clears any leftover delay so the next AdvanceReveal reveals at once.
        CharacterRemaining = 0;
        Label.VisibleCharacters = count;
        UpdateChoice();
    }
    /// <summary>
    /// Runs one tick. While a per-character delay is counting down, it only decrements; otherwise
    /// it reveals up to Speed characters, handling tokens as their offsets are reached.
    /// </summary>
    public void AdvanceReveal()
    {
        if (CharacterRemaining > 0) { CharacterRemaining--; return; }
        CharacterRemaining = CharacterDelay;
        // Budget of steps for this tick, spent by characters and rate tokens.
        var safety = Speed;
        var offset = Label.VisibleCharacters;
        try
        {
            while (safety > 0)
            {
                if (NextControl < Current.Controls.Length && Current.Controls[NextControl].Offset <= offset)
                {
                    var token = Current.Controls[NextControl++];
                    switch (token.Kind)
                    {
                        // These four kinds end the tick straight away and leave later characters
                        // for later calls.
                        case DialogueTokenKind.Pause: Pause = token.Ticks; return;
                        case DialogueTokenKind.ConfirmPause: AwaitingConfirm = true; return;
                        case DialogueTokenKind.CharacterDelay: SavedSpeed = Speed; Speed = 1; CharacterDelay = CharacterRemaining = token.Ticks; return;
                        case DialogueTokenKind.AutoClose: AutoClose = token.Ticks; return;
                        case DialogueTokenKind.Rate:
                            if (token.Ticks == 0) { Speed = SavedSpeed; SavedSpeed = 0; }
                            else { SavedSpeed = Speed; Speed = token.Ticks; safety += token.Ticks; }
                            safety--;
                            continue;
                        default: throw new InvalidOperationException("Unexpected prepared reveal control.");
                    }
                }
                if (offset >= Current.ScalarCount) return;
                offset++; safety--;
                // A positive result means offset is exactly the start of a line after the first,
                // so a tick never runs past a new line.
                if (Array.BinarySearch(Current.LineOffsets, offset) > 0) return;
            }
        }
        finally { Label.VisibleCharacters = offset; UpdateChoice(); }
    }
    /// <summary>
    /// Returns false when no confirm is pending; otherwise it clears the wait and any timed pause.
    /// </summary>
    public bool AcknowledgePause()
    {
        if (!AwaitingConfirm) return false;
        AwaitingConfirm = false;
        Pause = 0;
        return true;
    }
    public void SelectChoice(int line, Color? tint = null) { ChoiceLine = line; ChoiceTint = tint; UpdateChoice(); }
    public void UpdateChoice()
    {
        // Shows the marker only once the reveal passes the choice line's start, or when
        // VisibleCharacters is negative. Example: with a line start of 10, 10 visible hides it and
        // 11 shows it.
        var show = ChoiceLine >= 0 && ChoiceLine < Current.LineRows.Length && (Label.VisibleCharacters < 0 || Label.VisibleCharacters > Current.LineOffsets[ChoiceLine]);
        ChoiceMarker.Visible = show;
        if (!show) return;
        // With a tint, the marker redraws the line's own text over it in that tint; without one,
        // it draws ">" 8 pixels to the left.
        var drawing = ChoiceTint != null ? Current.LineTexts[ChoiceLine] : ">";
        if (_choiceDrawing != drawing) { ChoiceMarker.Text = drawing; _choiceDrawing = drawing; }
        ChoiceMarker.Position = Label.Position + new Vector2(ChoiceTint != null ? 0 : -8, Current.LineRows[ChoiceLine] * Current.LineHeight);
        ChoiceMarker.Size = Label.Size;
        ChoiceMarker.Modulate = ChoiceTint ?? Colors.White;
        // The tinted overlay shows as many characters of the line as the label has revealed past
        // its start.
        ChoiceMarker.VisibleCharacters = ChoiceTint != null && Label.VisibleCharacters >= 0 ? Label.VisibleCharacters - Current.LineOffsets[ChoiceLine] : -1;
    }
    /// <summary>
    /// Has no bounds check, and keeps Speed, SavedSpeed, CharacterDelay, CharacterRemaining and
    /// AutoClose from the previous page.
    /// </summary>
    public void NextPage()
    {
        Page++; Label.Text = Current.Text; Label.VisibleCharacters = 0; Pause = NextControl = 0; AwaitingConfirm = false; UpdateChoice();
    }
}
/// <summary>
/// Selected starts at First, the top of the selectable range.
/// </summary>
public sealed class DialogueChoice { public int First; public int Last; public int Selected; public bool Wrap; public Color? Highlight; public DialogueChoice(int first, int last) { First = first; Last = last; Selected = first; } }
/// <summary>
/// Snake_case JSON counters whose setters are internal, so only this assembly can write them.
/// </summary>
public sealed class FieldCpuTimings
{
    [System.Text.Json.Serialization.JsonPropertyName("motion_bytes")]
    public long MotionBytes { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("motion_usec")]
    public long MotionUsec { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("rigs_bytes")]
    public long RigsBytes { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("rigs_usec")]
    public long RigsUsec { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("particles_bytes")]
    public long ParticlesBytes { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("particles_usec")]
    public long ParticlesUsec { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("characters_bytes")]
    public long CharactersBytes { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("characters_usec")]
    public long CharactersUsec { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("camera_bytes")]
    public long CameraBytes { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("camera_usec")]
    public long CameraUsec { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("jobs_bytes")]
    public long JobsBytes { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("jobs_usec")]
    public long JobsUsec { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("dialogue_bytes")]
    public long DialogueBytes { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("dialogue_usec")]
    public long DialogueUsec { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("allocated_bytes")]
    public long AllocatedBytes { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("facing_queries")]
    public long FacingQueries { get; internal set; }
    [System.Text.Json.Serialization.JsonPropertyName("ticks")]
    public long Ticks { get; internal set; }
}
