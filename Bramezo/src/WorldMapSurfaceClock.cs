/*
 * Keeps a counter that Advance raises by a fixed step and Reset zeroes, next to a fixed Phase;
 * both constants are read from the program after the listed words are passed to Expect.
 */
namespace Bramezo;

public sealed class WorldMapSurfaceClock
{
    private static readonly (long, uint)[] Words =
    [
        (0x80097D30L, 0x24020400U), (0x80097D38L, 0xAC20C5BCU),
        (0x80097D40L, 0xAC22C618U), (0x80097C44L, 0x24020400U),
        (0x80097C54L, 0xAC20C5BCU), (0x80097C5CL, 0xAC22C618U),
        (0x80071B44L, 0x24420040U), (0x80071B4CL, 0xAC22C5BCU),
        (0x8007250CL, 0x0C025EF0U), (0x80072548L, 0x0C025F2EU)];
    private readonly int _step;

    public WorldMapSurfaceClock(WorldMapProgram program)
    {
        program.Expect("map draw clock", Words);
        // Outside the Japanese build, the short cast keeps only the sign-extended low 16 bits of
        // each code word.
        Phase = program.IsJapanese ? 0x400 : (short)program.Code(0x80097D30L);
        _step = program.IsJapanese ? 0x40 : (short)program.Code(0x80071B44L);
    }

    public int Phase { get; }

    public int Clock { get; private set; }

    public void Advance() => Clock += _step;

    public void Reset() => Clock = 0;
}
