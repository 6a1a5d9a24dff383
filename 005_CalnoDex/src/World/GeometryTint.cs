namespace CalnoDex.World;

/// <summary>
/// Both tint enums have a Black member, so qualify it with the enum type.
/// </summary>
public enum GeometryTintBase : byte { Own, Half, Quarter, Mean, Black }
public enum GeometryTintTarget : byte { Black, Grey, Own }
