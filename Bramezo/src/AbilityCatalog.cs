using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bramezo;

/// <summary>One field ether. <c>Party</c> applies it to the whole party; <c>Power</c> is ether power.</summary>
public readonly record struct FieldEther(string Name, string Description, int Cost, bool Party, int Power);

/// <summary>One character's ordered list of thirteen deathblow names and learning requirements.</summary>
public sealed record DeathblowTable(string[] Names, int[] Ap, int[][] Requirements);

/// <summary>A rendered deathblow slot.</summary>
public readonly record struct DeathblowRow(DeathblowRowState State, string Name, int Ap, int Percent);

/// <summary>The immutable ability data.</summary>
public sealed class AbilityCatalog
{
    /// <summary>Twelve field ethers per character.</summary>
    public const int Cells = 12;
    /// <summary>Deathblow slots per character.</summary>
    public const int Deathblows = 13;
    /// <summary>Original deathblow proficiency categories.</summary>
    public const int Proficiencies = 7;

    /// <summary>The original or edited field ethers, indexed [character][cell].</summary>
    public FieldEther[][] Ethers { get; }
    /// <summary>Per-character mask of the cells usable on the menu, bit n for cell n.</summary>
    public int[] Usable { get; }
    /// <summary>The full original deathblow list, indexed [character][deathblow].</summary>
    public DeathblowTable[] Skills { get; }
    /// <summary>The original or edited deathblow button rows.</summary>
    public int[][] Buttons { get; }

    /// <summary>Wraps three JSON arrays in field order: eleven twelve-cell ether rows, eleven API-B masks, thirteen deathblows each for eleven characters.</summary>
    public AbilityCatalog(JsonElement ethers, JsonElement usable, JsonElement deathblows,
        JsonElement? buttons = null)
    {
        // Without this argument Buttons stays null, and AbilityRules.Buttons then renders every
        // row as an empty string.
        if (buttons is { } list)
        {
            Buttons = JsonSerializer.Deserialize<int[][]>(list)!;
            // There must be exactly thirteen rows of at most five entries each, and every entry
            // must be 249, 250 or 251, the only glyphs AbilityRules.Buttons draws.
            if (Buttons.Length != Deathblows || Array.Exists(Buttons,
                row => row.Length > 5 ||
                    Array.Exists(row, glyph => glyph is < 249 or > 251)))
                throw new ArgumentException("The original deathblow buttons are thirteen rows of up to five button glyphs.");
        }

        Usable = JsonSerializer.Deserialize<int[]>(usable)!;
        // All three tables must hold eleven characters, so the row loops below can never index
        // past Ethers or Skills.
        if (ethers.GetArrayLength() != 11 || Usable.Length != 11 || deathblows.GetArrayLength() != 11)
            throw new ArgumentException("The ability tables cover the eleven original characters.");
        Ethers = new FieldEther[11][];
        Skills = new DeathblowTable[11];

        var index = 0;
        foreach (var row in ethers.EnumerateArray())
        {
            // The cell count is checked before the inner loop, so column stays below Cells.
            if (row.GetArrayLength() != Cells)
                throw new ArgumentException("The original ether list has twelve cells.");
            var cells = Ethers[index++] = new FieldEther[Cells];
            var column = 0;
            foreach (var value in row.EnumerateArray())
                cells[column++] = new(value.GetProperty("Name").GetString()!,
                    value.GetProperty("Description").GetString()!,
                    value.GetProperty("Cost").GetInt32(),
                    value.GetProperty("Party").GetBoolean(),
                    value.GetProperty("Power").GetInt32());
        }

        index = 0;
        foreach (var character in deathblows.EnumerateArray())
        {
            // A table is stored before it is checked, but a failed check throws out of the
            // constructor, so no partly filled catalog is returned.
            var table = Skills[index++] = new(
                JsonSerializer.Deserialize<string[]>(character.GetProperty("Names"))!,
                JsonSerializer.Deserialize<int[]>(character.GetProperty("Ap"))!,
                JsonSerializer.Deserialize<int[][]>(character.GetProperty("Requirements"))!);
            // Ap holds seven entries, one per proficiency rather than one per deathblow, so only
            // rows 0 to 6 have an AP cost. Every requirement row has seven entries.
            if (table.Names.Length != Deathblows || table.Ap.Length != Proficiencies ||
                table.Requirements.Length != Deathblows || Array.Exists(table.Requirements, row => row.Length != Proficiencies))
                throw new ArgumentException("The original deathblow list has thirteen rows of seven requirements.");
        }
    }
}
