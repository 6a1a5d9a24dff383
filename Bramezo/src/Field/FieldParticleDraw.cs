namespace Bramezo.Field;

/// <summary>One particle prim draw: the record it read and its packet.</summary>
public readonly record struct FieldParticleDraw(int Group, int Bank, int Index, int Entry, FieldParticlePacket Packet, FieldParticle Particle, int Blend, int Shape);
