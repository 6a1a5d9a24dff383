using CalnoDex.Display;
namespace CalnoDex.World;
/// <summary>The geometry tone written by an authored modulation step.</summary>
public enum PortableGeometryTintTarget : byte { Black, Grey, Own }
/// <summary>
/// Unlike the tint target, these three enums are int-backed, not byte-backed.
/// </summary>
public enum PortableScreenBlend { Mix, Add, Subtract }
public enum PortableModelOrder { Depth, Average, Farthest, Nearest }
public enum PortableFieldBlend { Alpha, Add, Subtract }
