/*
 * Particle draw depth layers and the spaces a particle can be placed in.
 */
namespace CalnoDex.World;

public enum ParticleDepth : byte { Overlay, Forward, Normal, Backward }
public enum ParticleSpace : byte { Heading, Model, Anchor, Sprite }
