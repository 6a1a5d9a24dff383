// The engine's stand-in (see stubs/README.md): depth-of-field blur settings; they are held and
// nothing is blurred.
namespace Godot;

public partial class CameraAttributesPractical : CameraAttributes
{
    public CameraAttributesPractical() { }

    public float DofBlurAmount { get; set; } = 0.1f;
    public float DofBlurFarDistance { get; set; } = 10f;
    public bool DofBlurFarEnabled { get; set; }
    public float DofBlurFarTransition { get; set; } = 5f;
    public float DofBlurNearDistance { get; set; } = 2f;
    public bool DofBlurNearEnabled { get; set; }
    public float DofBlurNearTransition { get; set; } = 1f;
}
