
namespace Bramezo.Disc;

/// <summary>
/// Represents data used by the user interface during battles, including textures, glyphs, names, and window colors.
/// </summary>
/// <remarks>The BattleInterfaceData class aggregates the resources and position data required to render the
/// battle interface, such as character names, portraits, stat bars, and formatted labels.</remarks>
public sealed class BattleInterfaceData
{
    /// <summary>
    /// Gets the collection of textures used in rendering, indexed by their unique names.
    /// </summary>
    public required Dictionary<string, RgbaImage> Textures { get; init; }

    /// <summary>
    /// Gets the collection of quads that define the visual glyphs.
    /// </summary>
    public required InterfaceQuad[][] Glyphs { get; init; }

    /// <summary>
    /// Gets the collection of images used to represent names, indexed by their unique identifiers.
    /// </summary>
    public required Dictionary<string, RgbaImage> Names { get; init; }

    /// <summary>
    /// Gets a value that indicates the result flag of the battle interface data.
    /// </summary>
    public bool Result { get; init; }

    /// <summary>
    /// Gets the color values of the window, represented as a tuple of Red, Green, and Blue components.
    /// </summary>
    public (int Red, int Green, int Blue) WindowColor { get; init; } = (136, 118, 84);

    /// <summary>
    /// Gets the collection of integer descriptors.
    /// </summary>
    /// <remarks>The array is initialized to an empty array by default.</remarks>
    public int[] Descriptors { get; init; } = [];

    /// <summary>
    /// Gets the collection of column indices representing the party composition.
    /// </summary>
    public int[] PartyColumns { get; init; } = [];

    /// <summary>
    /// Gets the offset values for each party member.
    /// </summary>
    public int[] PartyOffsets { get; init; } = [];

    /// <summary>
    /// Gets the collection of images used to represent portraits.
    /// </summary>
    public RgbaImage[] Portraits { get; init; } = [];

    /// <summary>
    /// Gets the set of labels used to display summary information.
    /// </summary>
    public InterfaceLabel[] SummaryLabels { get; init; } = [];

    /// <summary>
    /// Gets the collection of interface labels used to display progress information.
    /// </summary>
    public InterfaceLabel[] ProgressLabels { get; init; } = [];

    /// <summary>
    /// Gets the collection of images used to represent progress bars.
    /// </summary>
    public RgbaImage[] ProgressBars { get; init; } = [];

    /// <summary>
    /// Gets the collection of reward headings, each consisting of a name, offset and width.
    /// </summary>
    public (string Name, int X, int Width)[] RewardHeadings { get; init; } = [];
}

/// <summary>
/// Represents a quadrilateral with texture, position, size, and flipping attributes for use in UI or rendering scenarios.
/// </summary>
/// <remarks>InterfaceQuad is typically used to define the appearance and transformation of a screen element.
/// The combination of FlipX and FlipY allows for mirroring of textures. All properties are init-only and can be set
/// during object creation.</remarks>
/// <param name="Texture">The name or identifier of the texture to apply to the quadrilateral.</param>
/// <param name="X">The horizontal position of the quadrilateral's origin, in pixels.</param>
/// <param name="Y">The vertical position of the quadrilateral's origin, in pixels.</param>
/// <param name="Width">The width of the quadrilateral, in pixels.</param>
/// <param name="Height">The height of the quadrilateral, in pixels.</param>
/// <param name="FlipX">true to mirror the texture horizontally; otherwise, false.</param>
/// <param name="FlipY">true to mirror the texture vertically; otherwise, false.</param>
public sealed record InterfaceQuad(string Texture, int X, int Y, int Width, int Height, bool FlipX, bool FlipY);

/// <summary>
/// Represents an interface label that defines the position, glyph, and color attributes for rendering
/// text elements in a user interface.
/// </summary>
/// <param name="Glyph">The identifier of the glyph to be displayed.</param>
/// <param name="X">The horizontal position of the label, in pixels.</param>
/// <param name="Y">The vertical position of the label, in pixels.</param>
/// <param name="Red">The red component of the label's color.</param>
/// <param name="Green">The green component of the label's color.</param>
/// <param name="Blue">The blue component of the label's color.</param>
/// <param name="Alpha">The alpha (opacity) value of the label.</param>
public readonly record struct InterfaceLabel(int Glyph, int X, int Y, float Red, float Green, float Blue, float Alpha);
