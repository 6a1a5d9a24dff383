using Bramezo.Disc;

namespace Bramezo;

/// <summary>
/// What a field or the world map hands the battle stage: the source field, the formation's row of
/// the encounter block, whether the source stage resumes afterwards or a field is entered anew,
/// the entry effect, and for the world map its own encounter block.
/// </summary>
public readonly record struct BattleHandoff(
    int Field,
    int Formation,
    bool Resume,
    FieldDestination? Return,
    BattleEntryMode Entry,
    byte[]? Encounters = null,
    bool StarterMusic = false,
    bool WorldMap = false)
{
    /// <summary>
    /// The 16-row encounter block the formation is read from: the one handed over, else the
    /// source field's own.
    /// </summary>
    public byte[] EncounterBlock(BramezoDisc disc) => Encounters ?? FieldArchive.Load(disc, Field).Encounters;
}
