namespace CalnoDex.World;
/// <summary>Capsule and box occupancy for field boundaries.</summary>
public enum ActorBoundsShape : byte { Capsule, Box }
