using System.Buffers.Binary;
using Bramezo.Battle;
using Bramezo.Battling;
using Bramezo.Field;

namespace Bramezo.Menu;

/// <summary>
/// The ground shadow under every gear: a textured quad laid at ground height,
/// turned to the gear's facing and projected through the field camera.
/// </summary>
public static class GearShadow
{
    /// <summary>The packet's command and colour: 0x2E with 64 in each channel.</summary>
    public const uint Colour = 0x2E40_4040;

    /// <summary>The shadow texture's CLUT.</summary>
    public const int Clut = 15568;

    /// <summary>The shadow texture's page.</summary>
    public const int Page = 90;

    /// <summary>
    /// Builds the shadow packet for a live gear.
    /// </summary>
    /// <param name="controller">The live gear whose skeleton supplies the shadow root and first record.</param>
    /// <param name="camera">The field camera matrix used for GTE shadow-rectangle projection.</param>
    /// <param name="arctangent">The arctangent helper that orients the shadow rectangle from its top matrix vertices.</param>
    /// <param name="h">The projection-plane distance paired with <paramref name="camera"/>.</param>
    /// <param name="offsetX">The horizontal screen offset applied to each projected shadow vertex.</param>
    /// <param name="offsetY">The vertical screen offset applied to each projected shadow vertex.</param>
    /// <returns>
    /// The drawn shadow packet, or <see langword="null"/> when the controller's
    /// shadow toggle is zero or its <c>0x4A</c> status bit is active.
    /// </returns>
    public static MenuPacket? Packet(
        GearController controller,
        in GteMatrix camera,
        BattlingArctangent arctangent,
        int h,
        int offsetX = 160,
        int offsetY = 112)
    {
        // A zero byte at 52, or bit 0 of the halfword at 74, means nothing is drawn.
        if (controller.U8(52) == 0 || (controller.U16(74) & 1) != 0) return null;
        GearSkeleton skeleton = controller.Skeleton;
        BattlingMatrix bone = skeleton.Matrix(0, 12);
        BattlingMatrix parent = skeleton.Matrix(1, 44);
        return Packet(
            bone, parent,
            skeleton.S32(0, 96),
            controller.S16(96),
            (short)controller.MotionScale,
            controller.S16(38), controller.S16(40),
            camera, arctangent, h, offsetX, offsetY);
    }

    /// <summary>
    /// The scalar-and-matrix core. Composes the root and record-1 bone matrices,
    /// takes the shadow's yaw from the composed matrix by atan2, and projects the
    /// four corners of a quad laid at ground height, composed with the camera and
    /// scaled by the drawing scale.
    /// </summary>
    /// <param name="root">The live root shadow bone in battle-region coordinates.</param>
    /// <param name="record1">The live bone of the skeleton's second record.</param>
    /// <param name="rootY">The body's root height.</param>
    /// <param name="ground">The ground height the quad is laid at.</param>
    /// <param name="drawingScale">The gear's motion scale.</param>
    /// <param name="halfX">The half rectangle edge across the shadow's facing.</param>
    /// <param name="halfZ">The half rectangle edge along the shadow's facing.</param>
    /// <param name="camera">The field camera matrix used for projection.</param>
    /// <param name="arctangent">The arctangent helper that extracts the facing yaw from the composed shadow matrix.</param>
    /// <param name="h">The projection-plane distance paired with <paramref name="camera"/>.</param>
    /// <param name="offsetX">The horizontal screen offset applied to each projected shadow vertex.</param>
    /// <param name="offsetY">The vertical screen offset applied to each projected shadow vertex.</param>
    public static MenuPacket Packet(
        in BattlingMatrix root,
        in BattlingMatrix record1,
        int rootY,
        int ground,
        int drawingScale,
        int halfX,
        int halfZ,
        in GteMatrix camera,
        BattlingArctangent arctangent,
        int h,
        int offsetX = 160,
        int offsetY = 112)
    {
        BattlingMath.Compose(root, record1, out BattlingMatrix shadow);
        BattlingVector top = BattlingMath.ApplyShort(shadow, 0, 0, z: 4096, translate: true);
        BattlingVector centre = BattlingMath.ApplyShort(shadow, 0, 0, 0, translate: true);
        // The yaw is the atan2 of the X-Z difference between the point the matrix carries 4096 up
        // and the point it carries the origin to.
        int yaw = arctangent.Atan2(top.Z - centre.Z, top.X - centre.X);

        // Draw-frame quad: yaw, ground height, current centre.
        GteMatrix quad = PsxGte.RotMatrix(0, (short)-yaw, 0);
        // The quad takes the ground's height, not the centre's, so it lies flat under the gear.
        quad = quad with { TX = centre.X, TY = ground, TZ = centre.Z };
        // Corner captures quad and reads it when called. The corners below therefore use the
        // composed, scaled matrix, not this one.
        uint Corner(int cx, int cz)
        {
            GteProjection pj = FieldProjection.Rtps(quad, (cx, 0, cz), h, offsetX, offsetY);
            // X goes in the low halfword and Y in the high, each truncated to 16 bits.
            return (ushort)pj.X | (uint)(ushort)pj.Y << 16;
        }

        // The drawing scale shrinks by a quarter of the root's height above the ground.
        int rp0 = Math.Max(0, drawingScale - ((ground - rootY) / 4));

        // The quad is composed with the camera and scaled before its corners are projected.
        GteMatrix worldShadow = PsxGte.CompMatrix(camera, quad);
        // For example, scale 4096 with ground − rootY = 800 gives 4096 − 200 = 3896. A negative
        // difference raises the scale, and Max never lets it go below 0.
        quad = PsxGte.ScaleMatrix(worldShadow, rp0, rp0, rp0);
        // Corners go (+,+), (−,+), (+,−), (−,−). Each is followed by its texel word, with U 0 or
        // 0x0F and V 0xE0 or 0xEF; the first two also carry the CLUT and page.
        return new MenuPacket([
            Colour,
            Corner(halfX, halfZ),   (uint)Clut << 16 | 0xE000,
            Corner(-halfX, halfZ),  (uint)Page << 16 | 0xE00F,
            Corner(halfX, -halfZ),  0xEF00,
            Corner(-halfX, -halfZ), 0xEF0F]);
    }
}
