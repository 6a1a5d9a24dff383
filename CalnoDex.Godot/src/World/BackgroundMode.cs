/*
 * Names the three background modes: Panorama, Gradient and Plane.
 */
namespace CalnoDex.World;

public enum BackgroundMode : byte { Panorama, Gradient, Plane }
