/*
 * Holds eight banks and eight particle arrays; each particle array stays null until it is
 * assigned.
 */
namespace Bramezo.Field;

public sealed class FieldParticleGroup
{
    public readonly FieldParticleBank[] Banks = new FieldParticleBank[8];

    public readonly FieldParticle[][] Particles = new FieldParticle[8][];
}
