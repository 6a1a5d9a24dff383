/*
 * Immutable value of seven integers X, Y, U, V, R, G, B with value equality.
 */
namespace CalnoDex.PS1;

public readonly record struct Ps1Corner(int X, int Y, int U, int V, int R, int G, int B);
