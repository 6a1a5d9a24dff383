using Godot;

namespace CalnoDex.World;

/// <summary>
/// How a dialogue window is drawn while it opens and closes: its fill colour, an optional picture
/// tiled over the fill (tinted by it), and its edge colour and width in pixels (0 for no edge).
/// </summary>
public sealed record DialogueShape(Color Fill, Color Edge, float EdgeWidth = 1f, Texture2D? Pattern = null);
