/*
 * Quantities a motion track can measure, and semi-implicit or explicit integration.
 */
namespace CalnoDex.World;

public enum MotionMeasure : byte { PositionX, PositionY, PositionZ, VelocityX, VelocityY, VelocityZ, GroundClearance, TurnPending }
public enum MotionIntegration : byte { SemiImplicit, Explicit }
