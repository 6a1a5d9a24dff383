/*
 * Lists the four ordering tests a threshold check can apply.
 */
using System.Buffers.Binary;
namespace CalnoDex.Flow;
public enum ThresholdComparison : byte { Less, LessOrEqual, Greater, GreaterOrEqual }
