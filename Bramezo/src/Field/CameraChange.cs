/*
 * Camera change kinds, implicitly numbered Geometry 0 and Shake 1.
 */
namespace Bramezo.Field;

public enum CameraChange
{
    Geometry,
    Shake
}
