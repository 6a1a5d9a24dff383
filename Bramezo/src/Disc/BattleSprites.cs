namespace Bramezo.Disc;

public static class BattleSprites
{
    public const int Directory = 45;
    /// <summary>Directory file for a character's detailed portrait/status sprite bank.</summary>
    public static int PartyFile(int character)
    {
        if ((uint)character >= PartyFiles.Length) throw new ArgumentOutOfRangeException(nameof(character));
        // Table values are directory files plus 1. Entries 2 and 3 are swapped, so character 2
        // reads file 3 and character 3 reads file 2.
        return PartyFiles[character] - 1;
    }
    public static SpriteBank Party(BramezoDisc disc, int character) =>
        new(disc.DirectoryFile(Directory, PartyFile(character)));
    private static readonly int[] PartyFiles = { 1, 2, 4, 3, 5, 6, 7, 8, 9, 10, 11 };
}
