/*
 * Host display that shows or clears a sized pixel buffer.
 */
namespace CalnoDex.Display;
public interface IPs1ScreenHost { bool Visible { get; set; } void Present(int width,int height,int levels,ReadOnlySpan<byte> pixels); void Clear(); }
