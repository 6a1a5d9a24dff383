/*
 * Shows a CPU-built frame whose byte buffer stacks `levels` RGBA8 copies of a width×height picture
 * vertically, uploading it into an image texture that is reused while the size stays the same. A
 * canvas shader reads whatever is already drawn behind the control, through a BackBufferCopy when
 * levels is not 1, takes each channel's top five bits (value × 255 / 8, floored) as a row index
 * into the stack, and expands the fetched value to 8 bits. _Draw centres the frame in the control,
 * stretched by PixelAspect. Clear and _ExitTree release the image and texture.
 */
using System;
using Godot;

namespace CalnoDex.Display;

/// <summary>
/// Presents one immutable PS1 indexed-VRAM CPU result. Godot's LINEAR filtering
/// is bilinear interpolation of separate 5-bit values, not the PS1 colour sum,
/// so the retained table is a shader input rather than a CPU recomposition.
/// </summary>
public sealed partial class GodotPs1Screen : Control, IPs1ScreenHost
{
    private Image? _image;
    private ImageTexture? _picture;
    private BackBufferCopy? _background;
    private int _frameWidth = 320, _frameHeight = 224;

    public float PixelAspect { get; set; } = 1.0f;

    /// <summary>
    /// The final expansion is v × 8 + floor(v / 4): 31 gives 255 and 16 gives 132; when linear is
    /// set, colours are converted to sRGB before quantising and back after.
    /// </summary>
    const string CompositeShader = """
shader_type canvas_item;
render_mode unshaded, blend_disabled;
uniform sampler2D screen : hint_screen_texture, repeat_disable, filter_nearest;
uniform sampler2D transfer : repeat_disable, filter_nearest;
uniform int levels = 1;
uniform vec2 frame_size = vec2(320.0, 224.0);
uniform bool linear = false;
void fragment() {
    ivec2 max_pixel = ivec2(frame_size) - ivec2(1);
    int frame_h = int(frame_size.y);
    ivec2 pixel = ivec2(clamp(floor(UV * frame_size), vec2(0.0), vec2(max_pixel)));
    ivec3 background = ivec3(0);
    if (levels != 1) {
        vec3 c = textureLod(screen, SCREEN_UV, 0.0).rgb;
        if (linear) c = mix(c * 12.92, 1.055 * pow(max(c, vec3(0.0)), vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), c));
        background = ivec3(floor(clamp(c, vec3(0.0), vec3(1.0)) * 255.0 / 8.0));
    }
    vec3 result = vec3(texelFetch(transfer, pixel + ivec2(0, background.r * frame_h), 0).r,
                       texelFetch(transfer, pixel + ivec2(0, background.g * frame_h), 0).g,
                       texelFetch(transfer, pixel + ivec2(0, background.b * frame_h), 0).b);
    result = floor(result * 255.0 + 0.5);
    result = (result * 8.0 + floor(result / 4.0)) / 255.0;
    if (linear) result = mix(result / 12.92, pow((result + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), result));
    COLOR = vec4(result, 1.0);
}
""";

    public GodotPs1Screen()
    {
        // Fills its parent, ignores the mouse, and samples nearest so pixels stay hard-edged.
        MouseFilter = MouseFilterEnum.Ignore;
        AnchorRight = 1; AnchorBottom = 1;
        TextureFilter = TextureFilterEnum.Nearest;
    }

    public void Present(int width, int height, int levels, ReadOnlySpan<byte> pixels)
    {
        _frameWidth = width;
        _frameHeight = height;
        // For example, 224 rows with 32 levels gives a 7168-row texture; pixels must hold width ×
        // that × 4 bytes.
        int imageHeight = height * levels;
        // A new image and texture are made only when the dimensions change; otherwise the existing
        // texture is updated in place.
        if (_image == null || _image.GetWidth() != width || _image.GetHeight() != imageHeight)
        {
            _image?.Dispose();
            _picture?.Dispose();
            _image = Image.CreateFromData(width, imageHeight, false, Image.Format.Rgba8, pixels.ToArray());
            _picture = ImageTexture.CreateFromImage(_image);
        }
        else
        {
            _image.SetData(width, imageHeight, false, Image.Format.Rgba8, pixels.ToArray());
            _picture!.Update(_image);
        }
        if (Material is not ShaderMaterial)
        {
            Material = new ShaderMaterial { Shader = new Shader { Code = CompositeShader } };
            // Drawn behind the parent, so when enabled it copies what lies under the control
            // before the shader samples it.
            _background = new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Disabled, ShowBehindParent = true };
            AddChild(_background);
        }
        var material = (ShaderMaterial)Material!;
        material.SetShaderParameter("transfer", _picture);
        material.SetShaderParameter("levels", levels);
        material.SetShaderParameter("frame_size", new Vector2(width, height));
        // Under HDR 2D the screen holds linear values, which the shader's sRGB conversion accounts
        // for.
        material.SetShaderParameter("linear", GetViewport()?.UseHdr2D ?? false);
        // A single level needs no background lookup, so the viewport copy is switched off.
        _background!.CopyMode = levels == 1 ? BackBufferCopy.CopyModeEnum.Disabled : BackBufferCopy.CopyModeEnum.Viewport;
        QueueRedraw();
    }

    public void Clear()
    {
        if (_picture == null) return;
        _image?.Dispose();
        _picture.Dispose();
        _image = null;
        _picture = null;
        if (_background != null) _background.CopyMode = BackBufferCopy.CopyModeEnum.Disabled;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_picture == null) return;
        // Takes the smaller of the vertical and horizontal fit: a 1280×720 control with a 320×224
        // frame gives min(3.21, 4) = 3.21, so about 1029×720 centred at x ≈ 126.
        float integerScale = Mathf.Min(Size.Y / _frameHeight, Size.X / (_frameWidth * PixelAspect));
        var scale = new Vector2(integerScale * PixelAspect, integerScale);
        var rect = new Vector2(_frameWidth, _frameHeight) * scale;
        var position = (Size - rect) * 0.5f;
        DrawTextureRect(_picture, new Rect2(position, rect), false);
    }

    public override void _ExitTree()
    {
        // Frees the GPU texture and image when the control leaves the tree; a later Present
        // recreates them.
        _image?.Dispose(); _picture?.Dispose(); _image = null; _picture = null;
    }
}
