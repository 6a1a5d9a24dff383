using System.Numerics;

using CalnoDex.Imaging;

namespace CalnoDex.Display;

/// <summary>A retained, declarative layer of overlay commands.</summary>
/// <remarks>The layer owns command intent. A surface or presenter translates that intent into an API.
/// Text content remains bound to a font resource designated by the caller.</remarks>
public sealed class OverlayLayer
{
	/// <summary>Gets the ordered commands drawn by this layer.</summary>
	public List<OverlayCommand> Commands { get; } = [];

	/// <summary>Gets or sets the layer order.</summary>
	public int Order { get; set; }

	/// <summary>Gets or sets the virtual display width contributed by this layer.</summary>
	public float VirtualWidth { get; set; } = 320;

	/// <summary>Gets or sets the virtual display height contributed by this layer.</summary>
	public float VirtualHeight { get; set; } = 224;

	/// <summary>Gets or sets the pixel aspect multiplier contributed by this layer.</summary>
	public float PixelAspect { get; set; } = 1;

	/// <summary>Removes every command from the layer.</summary>
	public void Clear() => Commands.Clear();

	/// <summary>Records a coordinate pinning separating simulation positions from display
	/// coordinates.</summary>
	public void Pin(OverlayPin pin) => Commands.Add(new OverlayPinCommand(pin));

	/// <summary>Records a solid axis-aligned rectangle.</summary>
	public void Rect(float x, float y, float w, float h, Rgba32 colour, OverlayBlend blend = OverlayBlend.Normal)
	{
		// Appended in call order. Negative or zero sizes are stored as given, without checks.
		Commands.Add(new OverlayRectCommand(x, y, w, h, colour, blend));
	}

	/// <summary>Records an axis-aligned linear-gradient rectangle running from <paramref name="from"/>
	/// to <paramref name="to"/>; <paramref name="vertical"/> selects the gradient axis.</summary>
	public void Gradient(
		float x,
		float y,
		float w,
		float h,
		Rgba32 from,
		Rgba32 to,
		bool vertical = false,
		OverlayBlend blend = OverlayBlend.Normal
	)
	{
		Commands.Add(new OverlayGradientCommand(x, y, w, h, from, to, vertical, blend));
	}

	/// <summary>Records a sprite or sub-image, optionally tinted.</summary>
	public void Sprite(
		string atlasId,
		float srcX,
		float srcY,
		float srcW,
		float srcH,
		float dstX,
		float dstY,
		float dstW,
		float dstH,
		Vector4? tint = null,
		OverlayBlend blend = OverlayBlend.Normal
	)
	{
		// A missing tint is stored as Vector4.One, so every sprite command carries a tint value.
		Commands.Add(
			new OverlaySpriteCommand(atlasId, srcX, srcY, srcW, srcH, dstX, dstY, dstW, dstH, tint ?? Vector4.One, blend)
		);
	}

	/// <summary>Records an arbitrary textured point quad.</summary>
	public void TexturedQuad(
		string atlasId,
		Vector2[] points,
		Vector2[] uvs,
		Vector4? tint = null,
		OverlayBlend blend = OverlayBlend.Normal
	)
	{
		// The single tint fills all four corners, so this records the same command type that Quad
		// does.
		var c = tint ?? Vector4.One;
		Commands.Add(new OverlayQuadCommand(atlasId, points, uvs, [c, c, c, c], blend));
	}

	/// <summary>Records a polyline with per-vertex colour.</summary>
	public void Polyline(Vector2[] points, Rgba32[] colours, float width = 1, OverlayBlend blend = OverlayBlend.Normal)
	{
		// Colours are meant per vertex; the two array lengths are not compared here.
		Commands.Add(new OverlayPolylineCommand(points, colours, width, blend));
	}

	/// <summary>Records a solid convex polygon.</summary>
	public void Polygon(Vector2[] points, Rgba32 colour, OverlayBlend blend = OverlayBlend.Normal)
	{
		// Convexity is the caller's rule; the points are stored unchecked.
		Commands.Add(new OverlayPolygonCommand(points, colour, blend));
	}

	/// <summary>Records a raw four-corner, textured, per-corner-coloured quad.</summary>
	public void Quad(
		string atlasId,
		Vector2[] points,
		Vector2[] uvs,
		Vector4[] colours,
		OverlayBlend blend = OverlayBlend.Normal
	)
	{
		// The caller supplies four entries in each array; the lengths are not checked here.
		Commands.Add(new OverlayQuadCommand(atlasId, points, uvs, colours, blend));
	}

	/// <summary>Records a text run. The font resource identifies its glyph source and metrics.</summary>
	public void Text(
		string fontId,
		string text,
		float x,
		float y,
		float size,
		Rgba32 colour,
		bool rightAlign = false,
		bool centerAlign = false
	)
	{
		Commands.Add(new OverlayTextCommand(fontId, text, x, y, size, colour, rightAlign, centerAlign));
	}
}
