/*
 * Enumerates camera path kinds and shake envelope shapes, both stored as bytes.
 */
using System.Numerics;
namespace CalnoDex.World;
public enum CameraPathKind : byte { Line, Radius, Orbit, Turn, Follow, Actor, Arc, Away, Focus, Land, PerspectiveZoom, OrthographicZoom }
public enum CameraShakeEnvelope : byte { Steady, Fall, Swell, Rise }
