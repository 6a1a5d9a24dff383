// The engine's stand-in (see stubs/README.md): the settings of the standard 3D material; they are
// held (starting at the engine's defaults) and nothing is drawn.
namespace Godot;

public partial class BaseMaterial3D : Material
{
    public enum TextureFilterEnum : long
    {
        Nearest = 0,
        Linear = 1,
        NearestWithMipmaps = 2,
        LinearWithMipmaps = 3,
        NearestWithMipmapsAnisotropic = 4,
        LinearWithMipmapsAnisotropic = 5,
    }

    public enum TransparencyEnum : long
    {
        Disabled = 0,
        Alpha = 1,
        AlphaScissor = 2,
        AlphaDepthPrePass = 4,
    }

    public enum ShadingModeEnum : long
    {
        Unshaded = 0,
        PerPixel = 1,
    }

    public enum BlendModeEnum : long
    {
        Mix = 0,
        Add = 1,
        Sub = 2,
        Mul = 3,
    }

    public enum DepthDrawModeEnum : long
    {
        OpaqueOnly = 0,
        Always = 1,
        Disabled = 2,
    }

    public enum CullModeEnum : long
    {
        Back = 0,
        Front = 1,
        Disabled = 2,
    }

    /// <summary>
    /// Only LambertWrap is named in this stub; the engine's enum also has Burley (0, the default),
    /// Lambert and Toon, so a new material's default value has no name here.
    /// </summary>
    public enum DiffuseModeEnum : long
    {
        LambertWrap = 2,
    }

    /// <summary>
    /// Only Disabled is named in this stub; the engine also names SchlickGgx (0, the default) and
    /// Toon.
    /// </summary>
    public enum SpecularModeEnum : long
    {
        Disabled = 2,
    }

    public enum BillboardModeEnum : long
    {
        Disabled = 0,
        Enabled = 1,
        FixedY = 2,
    }

    public enum DistanceFadeModeEnum : long
    {
        Disabled = 0,
        PixelDither = 2,
    }

    public Color AlbedoColor { get; set; } = new(1f, 1f, 1f, 1f);
    public Texture2D AlbedoTexture { get; set; }
    public float AlphaScissorThreshold { get; set; } = 0.5f;
    public bool BillboardKeepScale { get; set; }
    public BaseMaterial3D.BillboardModeEnum BillboardMode { get; set; }
    public BaseMaterial3D.BlendModeEnum BlendMode { get; set; }
    public BaseMaterial3D.CullModeEnum CullMode { get; set; }
    public BaseMaterial3D.DepthDrawModeEnum DepthDrawMode { get; set; }
    public BaseMaterial3D.DiffuseModeEnum DiffuseMode { get; set; }
    public bool DisableFog { get; set; }
    public float DistanceFadeMaxDistance { get; set; } = 10f;
    public float DistanceFadeMinDistance { get; set; }
    public BaseMaterial3D.DistanceFadeModeEnum DistanceFadeMode { get; set; }
    public Color Emission { get; set; } = new(0f, 0f, 0f, 1f);
    public bool EmissionEnabled { get; set; }
    public Texture2D EmissionTexture { get; set; }
    public float Metallic { get; set; }
    public float MetallicSpecular { get; set; } = 0.5f;
    public float Roughness { get; set; } = 1f;
    public BaseMaterial3D.ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public BaseMaterial3D.SpecularModeEnum SpecularMode { get; set; }
    public BaseMaterial3D.TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.LinearWithMipmaps;
    public bool TextureRepeat { get; set; } = true;
    public BaseMaterial3D.TransparencyEnum Transparency { get; set; }
    public Vector3 Uv1Offset { get; set; }
    public Vector3 Uv1Scale { get; set; } = new(1f, 1f, 1f);
    public bool VertexColorIsSrgb { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
}
