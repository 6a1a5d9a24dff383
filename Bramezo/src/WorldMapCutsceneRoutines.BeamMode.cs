namespace Bramezo;

public static partial class WorldMapCutsceneRoutines
{
    /// <summary>
    /// The blend modes a beam instance draws with (the page's semi-transparency rate): plain adds
    /// the beam onto the screen, inverted subtracts it.
    /// </summary>
    public static class BeamMode
    {
        public const int Plain = 1;
        public const int Inverted = 2;
    }
}
