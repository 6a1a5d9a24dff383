/*
 * Flag set of position axes, where Xyz is 1|2|4, plus rounding modes.
 */
namespace CalnoDex.World;

using System;

[Flags]
public enum PositionAxes : byte { X = 1, Y = 2, Z = 4, Xyz = 7 }
public enum PositionRounding : byte { Floor, Ceiling, Nearest }
