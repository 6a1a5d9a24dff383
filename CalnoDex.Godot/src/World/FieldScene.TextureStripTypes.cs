/*
 * Nested data holders used by FieldScene for animated texture strips, flipbooks and vertex-lit
 * materials. A strip animation owns accumulator and velocity arrays plus drawings, and each
 * drawing pairs a shared surface with source bytes and spans.
 */
using Godot;

namespace CalnoDex.World;

public partial class FieldScene
{
    sealed record TextureStripAnimation(int Width, int Shift, sbyte InitialVelocity, short[] Accumulators, sbyte[] Velocities, TextureStripDrawing[] Drawings)
    {
        /// <summary>
        /// A public field outside the positional parameters, so it stays writable while the
        /// record's init-only properties do not.
        /// </summary>
        public bool Active;
    }

    readonly partial record struct MaterialTexture;

    readonly record struct TextureStripSpan(int Strip, Rect2I Destination, Vector2I Source, int PixelsPerWord, bool Repeat);

    sealed class TextureStripSurface
    {
        /// <summary>
        /// Every required member must be set in the object initializer. Dirty is optional and
        /// starts false.
        /// </summary>
        public required string Id;
        public required ImageTexture Texture;
        public required Image Canvas;
        public required byte[] Pixels;
        public bool Dirty;
    }

    readonly record struct TextureStripDrawing(TextureStripSurface Surface, byte[] Source, int SourceWidth, TextureStripSpan[] Spans);

    sealed class TextureFlipbook
    {
        public required ImageTexture Texture;
        public required Image Base;
        public required Image Strip;
        public Rect2I Area;
        public int Frames, Ticks;
        public int Shown = -1;
    }

    sealed class VertexLitMaterial
    {
        public required ShaderMaterial Material;
        public required StandardMaterial3D Source;
        public Texture2D? Texture;
        public Color Albedo;
        public bool Synced;
        public int Changes;
    }
}
