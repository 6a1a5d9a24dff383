/*
 * Names the three curved profile kinds: Arc, Curve and Outline.
 */
namespace CalnoDex.World;

public enum CurvedProfileKind { Arc, Curve, Outline }
