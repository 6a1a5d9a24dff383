/*
 * Defines character data and dialogue text that is parsed and cut into display pages.
 * DialogueMessage wraps a DialogueText built from arguments, from JSON, or from a Godot dictionary
 * whose numeric token fields are checked first. Layout splits the text at Page tokens and wraps
 * each segment with a TextParagraph. It cuts the wrapped rows into pages of as many rows as fit,
 * then gives each remaining token to the page covering its offset. Results are cached per font
 * instance, area size and wrap flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using Godot;
using CalnoDex;
namespace CalnoDex.World {
    /// <summary>
    /// Plain mutable settings. The dictionaries start empty rather than null, and ViewAxis,
    /// MirrorPositive and PixelSize start at non-default values.
    /// </summary>
    public sealed class CharacterDefinition {
        public bool GroundOrigin;
        public bool CameraFacing;
        public Dictionary<string, CharacterDrawing> Frames = new();
        public Dictionary<string, CharacterSample[]> Animations = new();
        public string ViewAxis = "camera";
        public bool MirrorPositive = true;
        public double AnimationHz;
        public float PixelSize = 0.03125f;
        public CharacterJump Jump;
        public Dictionary<string, CharacterAnimationPhysics> Physics = new();
        public Dictionary<string, bool> HoldCompletion = new();
    }
    public sealed record CharacterJump(string Animation, double TakeoffTicks, double VelocityPerTick, double GravityPerTick, double? Hz);
}
namespace CalnoDex.World {
    public sealed class DialogueMessage {
        /// <summary>
        /// Layout cache keyed by font instance ID, text area size and wrap flag. Entries are only
        /// added, and callers receive the cached array itself, so pages they change stay changed
        /// for later calls.
        /// </summary>
        readonly Dictionary<(ulong Font, Godot.Vector2 Size, bool Wrap), DialoguePage[]> _layouts = new();
        readonly DialogueText _content;

        public DialogueMessage(DialogueText content) => _content = content ?? throw new ArgumentNullException(nameof(content));

        public DialogueMessage(string text, ReadOnlySpan<DialogueToken> tokens = default, int autoCloseTicks = 0, int columns = 68, int lines = 4)
            : this(new DialogueText(text, tokens, autoCloseTicks, columns, lines)) {
        }

        public static DialogueMessage Load(JsonElement source) => new(DialogueText.Load(source));

        /// <summary>
        /// Returns InvalidData and leaves message null when a numeric field is malformed or an
        /// ArgumentException is thrown while building. On Ok, message holds the new instance.
        /// </summary>
        public static Godot.Error Load(Godot.Collections.Dictionary source, out DialogueMessage message) {
            message = null;
            try {
                using Godot.Collections.Array rawTokens = source.GetValueOrDefault("tokens", new Godot.Collections.Array()).AsGodotArray();
                var tokens = new DialogueToken[rawTokens.Count];
                var tokenIndex = 0;
                foreach (Godot.Variant rawToken in rawTokens) {
                    using var token = rawToken.AsGodotDictionary();
                    // Each listed key that is present must hold an Int or Float that is a finite
                    // whole number within int range, so 2.5 or 3e10 is rejected before the AsInt32
                    // reads below.
                    foreach (string key in new[] { "offset", "ticks", "confirmed_ticks", "timeout_choice", "value" })
                        if (token.TryGetValue(key, out Godot.Variant value) && (value.VariantType is not (Godot.Variant.Type.Int or Godot.Variant.Type.Float) || !double.IsFinite(value.AsDouble()) || value.AsDouble() != Math.Truncate(value.AsDouble()) || value.AsDouble() < int.MinValue || value.AsDouble() > int.MaxValue)) return Godot.Error.InvalidData;
                    var kind = DialogueToken.ParseKind(token.GetValueOrDefault("type", "").AsString());
                    // Rate and CharacterDelay tokens read their amount from "value". Every other kind
                    // reads "ticks".
                    bool usesValue = kind is DialogueTokenKind.Rate or DialogueTokenKind.CharacterDelay;
                    tokens[tokenIndex++] = new DialogueToken(
                        kind,
                        token["offset"].AsInt32(),
                        token.GetValueOrDefault(usesValue ? "value" : "ticks", 0).AsInt32(),
                        token.GetValueOrDefault("confirmed_ticks", 0).AsInt32(),
                        token.GetValueOrDefault("timeout_choice", 0).AsInt32());
                }
                // Missing dimensions fall back to 68 columns and 4 lines, matching the constructor
                // defaults.
                using var dimensions = source.GetValueOrDefault("dimensions", new Godot.Collections.Dictionary()).AsGodotDictionary();
                message = new DialogueMessage(
                    source["text"].AsString(),
                    tokens,
                    source.GetValueOrDefault("auto_close_ticks", 0).AsInt32(),
                    dimensions.GetValueOrDefault("width", 68).AsInt32(),
                    dimensions.GetValueOrDefault("height", 4).AsInt32());
                return Godot.Error.Ok;
            } catch (ArgumentException) {
                return Godot.Error.InvalidData;
            }
        }

        public string Text => _content.Text;
        public int AutoCloseTicks => _content.AutoCloseTicks;
        public int Columns => _content.Columns;
        public int Lines => _content.Lines;

        /// <summary>
        /// Each returned page carries its text, per-line row indices, line offsets and texts, plus
        /// the controls and confirm window whose offsets fall inside it.
        /// </summary>
        public DialoguePage[] Layout(Godot.Font font, Godot.Vector2 size, bool wrap = true) {
            var key = (font.GetInstanceId(), size, wrap);
            // The cache lookup comes before validation. An invalid size throws before anything is
            // added, so it never reaches the cache.
            if (_layouts.TryGetValue(key, out DialoguePage[] cached)) return cached;
            if (!size.IsFinite() || size.X <= 0 || size.Y <= 0) throw new ArgumentException("Invalid dialogue text area.");
            // Judging by the indexing below, offsets maps a scalar index to its UTF-16 position in
            // Text and has one extra final entry. So Length - 1 is the scalar count, and slices
            // take offsets[a]..offsets[b].
            var offsets = _content.Utf16Offsets;
            var tokens = _content.Tokens;
            // Segment boundaries in scalars: 0, then each Page token's offset in list order, then
            // the end of the text.
            var boundaries = new List<int> { 0 };
            foreach (DialogueToken token in tokens)
                if (token.Kind == DialogueTokenKind.Page) boundaries.Add(token.Offset);
            boundaries.Add(offsets.Length - 1);
            var pages = new List<DialoguePage>();
            var origins = new List<(int Start, int End, int Segment, bool Owns)>();
            float lineHeight = font.GetHeight(11) + 1;
            // For a 68-high area and a font height of 15, lineHeight is 16 and rows is floor(68 /
            // 16) = 4. It is never less than 1.
            int rows = Math.Max(1, (int)Math.Floor(size.Y / lineHeight));
            for (var segment = 0; segment < boundaries.Count - 1; segment++) {
                int start = boundaries[segment], stop = boundaries[segment + 1];
                // A segment that ends in a blank line before a page break loses those two newlines. The
                // final segment is never trimmed.
                if (segment < boundaries.Count - 2 && Text[offsets[start]..offsets[stop]].EndsWith("\n\n", StringComparison.Ordinal)) stop -= 2;
                // An empty segment still yields one page, so each page break keeps its own page.
                if (stop <= start) {
                    pages.Add(new DialoguePage { Text = "" });
                    origins.Add((start, start, segment, true));
                    continue;
                }
                using var paragraph = new TextParagraph {
                    Width = Math.Max(1, size.X),
                    BreakFlags = wrap
                        ? TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound | TextServer.LineBreakFlag.Adaptive
                        : TextServer.LineBreakFlag.Mandatory
                };
                // Line ranges from the paragraph are treated below as scalar positions relative to
                // the segment start.
                paragraph.AddString(Text[offsets[start]..offsets[stop]], font, 11);
                for (var first = 0; first < Math.Max(1, paragraph.GetLineCount()); first += rows) {
                    int scalarStart = paragraph.GetLineRange(first).X;
                    int scalarEnd = paragraph.GetLineRange(Math.Min(paragraph.GetLineCount() - 1, first + rows - 1)).Y;
                    string pageText = Text[offsets[start + scalarStart]..offsets[start + scalarEnd]];
                    // One trailing newline is dropped from the page text. scalar below counts
                    // runes after this trim.
                    if (pageText.EndsWith('\n')) pageText = pageText[..^1];
                    var lineStarts = new List<int> { 0 };
                    int scalar = 0;
                    // lineStarts gets the rune position just after each newline, so "ab\ncd" gives
                    // {0, 3}, and scalar ends at 5.
                    foreach (Rune character in pageText.EnumerateRunes())
                        if (++scalar is var nextScalar && character.Value is '\n') lineStarts.Add(nextScalar);
                    int[] lineRows = new int[lineStarts.Count];
                    for (var line = 0; line < lineRows.Length; line++)
                        while (lineRows[line] + 1 < Math.Min(rows, paragraph.GetLineCount() - first) && paragraph.GetLineRange(first + lineRows[line]).Y <= scalarStart + lineStarts[line]) lineRows[line]++;
                    var lineTexts = new string[lineRows.Length];
                    for (var line = 0; line < lineTexts.Length; line++) {
                        int lineStart = start + scalarStart + lineStarts[line];
                        // The last line ends at the rune count, so it excludes the trimmed
                        // newline.
                        int lineEnd = start + scalarStart + (line + 1 < lineStarts.Count ? lineStarts[line + 1] : scalar);
                        lineTexts[line] = Text[offsets[lineStart]..offsets[lineEnd]];
                        if (lineTexts[line].EndsWith('\n')) lineTexts[line] = lineTexts[line][..^1];
                    }
                    pages.Add(new DialoguePage {
                        Text = pageText,
                        ScalarCount = scalar,
                        LineRows = lineRows,
                        LineOffsets = lineStarts.ToArray(),
                        LineTexts = lineTexts,
                        LineHeight = lineHeight
                    });
                    // Owns is true only for a segment's first page. It decides below which page
                    // gets a token sitting exactly on a page boundary.
                    origins.Add((start + scalarStart, start + scalarEnd, segment, first == 0));
                }
            }
            // Ensures callers always get at least one page.
            if (pages.Count == 0) {
                pages.Add(new DialoguePage { Text = "" });
                origins.Add((0, 0, 0, true));
            }
            for (var index = 0; index < pages.Count; index++) {
                DialoguePage page = pages[index];
                (int start, int end, int segment, bool owns) = origins[index];
                // Control offsets become page-relative and are clamped to ScalarCount, because
                // trimmed newlines can leave a token past the page text. A token at 12 on a page
                // starting at 5 with 6 scalars gets 6.
                var controls = new List<DialogueToken>();
                var scalar = 0;
                // A token's segment is the number of Page tokens listed before it, not its
                // offset.
                foreach (DialogueToken token in tokens) {
                    if (token.Kind == DialogueTokenKind.Page) {
                        scalar++;
                        continue;
                    }
                    // Keeps tokens from the same segment whose offset lies in [start, end]. A
                    // token exactly at the start of a continuation page is skipped, because the
                    // previous page's inclusive end already takes it.
                    if (scalar != segment || token.Offset < start || (!owns && token.Offset == start) || token.Offset > end) continue;
                    // ConfirmWindow tokens become the page's confirm window rather than controls. A
                    // later one on the same page replaces an earlier one.
                    if (token.Kind == DialogueTokenKind.ConfirmWindow)
                        page.ConfirmWindow = new DialogueConfirmWindow(token.Ticks, token.ConfirmedTicks, token.TimeoutChoice);
                    else controls.Add(token with { Offset = Math.Min(page.ScalarCount, token.Offset - start) });
                }
                // A page with a confirm window drops its CharacterDelay controls.
                if (page.ConfirmWindow is not null) controls.RemoveAll(control => control.Kind == DialogueTokenKind.CharacterDelay);
                page.Controls = controls.ToArray();
            }
            DialoguePage[] result = pages.ToArray();
            _layouts.Add(key, result);
            return result;
        }
    }
}
namespace CalnoDex.World {
    public readonly record struct DialogueStyle(
        Godot.Vector2 Position,
        Godot.Vector2 Size,
        Godot.Vector2 TextPadding,
        bool Frameless = false,
        bool ShowPortrait = true,
        bool PortraitRight = false,
        string PortraitActor = null,
        bool DismissOnConfirm = true,
        bool Wrap = true,
        HorizontalAlignment Alignment = HorizontalAlignment.Left,
        DialogueShape Shape = null,
        int ShapeTicks = 1)
    {
        /// <summary>
        /// The default box spans x 16 to 304 and y 136 to 204, with 8 units of text padding on each
        /// axis and every other option at its default.
        /// </summary>
        public static DialogueStyle Default => new(new Godot.Vector2(16, 136), new Godot.Vector2(288, 68), new Godot.Vector2(8, 8));
    }
}
