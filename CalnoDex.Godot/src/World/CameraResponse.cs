using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// Fixed-point camera smoothing: each tick a point moves toward its goal by the goal offset
/// times Rate, shifted down by FractionBits, in steps of Quantum world units. Arithmetic shifts
/// round toward negative infinity; InvertY flips the Y axis first, as on a Y-down display, so
/// that rounding falls the same way the source did. The default response is disabled and jumps
/// straight to the goal.
/// </summary>
public readonly struct CameraResponse
{
    public CameraResponse(int rate, double quantum, int fractionBits, bool invertY)
    {
        Rate = rate;
        Quantum = quantum;
        FractionBits = fractionBits;
        InvertY = invertY;
    }

    public int Rate { get; }
    public double Quantum { get; }
    public int FractionBits { get; }
    public bool InvertY { get; }
    public bool Enabled => Rate != 0 && Quantum > 0.0;

    /// <summary>Moves <paramref name="current"/> one tick toward <paramref name="goal"/>.</summary>
    public void Advance(ref Vector3 current, Vector3 goal)
    {
        if (!Enabled)
        {
            current = goal;
            return;
        }
        current = new Vector3(Step(current.X, goal.X, false), Step(current.Y, goal.Y, InvertY), Step(current.Z, goal.Z, false));
    }

    private float Step(float current, float goal, bool invert)
    {
        double sign = invert ? -1.0 : 1.0;
        long from = (long)Math.Round(current * sign / Quantum);
        long to = (long)Math.Round(goal * sign / Quantum);
        long moved = from + ((to - from) * Rate >> FractionBits);
        return (float)(moved * Quantum * sign);
    }
}
