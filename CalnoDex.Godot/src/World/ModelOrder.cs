/*
 * Four model ordering modes; Depth is value zero and so the default.
 */
namespace CalnoDex.World;

public enum ModelOrder { Depth, Average, Farthest, Nearest }
