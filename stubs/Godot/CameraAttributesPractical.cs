namespace Godot;

public partial class CameraAttributesPractical : CameraAttributes
{
    public CameraAttributesPractical() { }
    public float DofBlurAmount { get; set; }
    public float DofBlurFarDistance { get; set; }
    public bool DofBlurFarEnabled { get; set; }
    public float DofBlurFarTransition { get; set; }
    public float DofBlurNearDistance { get; set; }
    public bool DofBlurNearEnabled { get; set; }
    public float DofBlurNearTransition { get; set; }
}
