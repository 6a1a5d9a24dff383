namespace Bramezo.Field;

/// <summary>
/// Op 1D sub 4 (opcode 29): a single-target gate. Copies the listed
/// parameter field from the gate to world screen object 1's tick-driver
/// table; playing fields have no object 1, making it an inert no-op.
/// </summary>
public enum FieldBackgroundChange
{
    Panorama,
    /// <summary>
    /// Panorama is 0 and Anchor is 1; Gradient follows as 2.
    /// </summary>
    Anchor,
    /// <summary>Op 1D sub 5 (opcode 29): the scene-parameter tables'
    /// colour pair.</summary>
    Gradient
}
