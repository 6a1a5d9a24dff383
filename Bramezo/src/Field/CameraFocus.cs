/*
 * Camera focus points, implicitly numbered Target 0 and Eye 1.
 */
namespace Bramezo.Field;

public enum CameraFocus
{
    Target,
    Eye,
}
