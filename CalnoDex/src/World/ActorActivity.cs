namespace CalnoDex.World;
/// <summary>A compatible set of independent actor behaviours.</summary>
[Flags] public enum ActorActivity : byte
{ None=0, Travelling=1, Turning=2, Animating=4, Walking=8, Arriving=16, Routing=32, Scaling=64, Shaping=128 }
