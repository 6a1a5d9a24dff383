/*
 * Builds, once per open disc, the menu catalogues read from its executable tables and caches them
 * against that disc object. The private constructor pulls main menu, 40 shops, 30 Gear merchants,
 * name entry, character names, insert-disc text and save prompts from one MenuTables instance. For
 * returns the same instance for the same disc while that disc is alive.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Bramezo.Disc;

namespace Bramezo;

/// <summary>Executable-backed menu catalogues for one open disc.</summary>
public sealed class DiscMenuCatalogs
{
    private static readonly ConditionalWeakTable<BramezoDisc, DiscMenuCatalogs> Cache = new();

    public MainMenuCatalog MainMenu { get; }
    public ShopCatalog[] Merchants { get; }
    public GearEquipmentCatalog GearEquipment { get; }
    public GearMerchantCatalog?[] GearMerchants { get; }
    /// <summary>
    /// Indexed by Gear merchant number 0-29; a slot is set only when that merchant's table failed
    /// to parse.
    /// </summary>
    public string?[] GearMerchantErrors { get; } = new string?[30];
    public JsonElement NameEntry { get; }
    public string[] CharacterNames { get; }
    public SavePromptPlan SavePrompt { get; }
    public string[] InsertDisc { get; }

    private DiscMenuCatalogs(BramezoDisc disc)
    {
        var tables = new MenuTables(disc);
        MainMenu = new MainMenuCatalog(tables.MainMenu());
        Merchants = Enumerable.Range(0, 40).Select(m => new ShopCatalog(tables.Merchant(m))).ToArray();
        // A main menu without Gear tables throws here, so For throws and nothing is cached for the
        // disc.
        GearEquipment = (MainMenu.Gear
            ?? throw new InvalidOperationException("The disc's main-menu catalogue has no Gear tables.")).Equipment;
        GearMerchants = Enumerable.Range(0, 30)
            .Select(m =>
            {
                // Only ArgumentException is caught; the error text holds the merchant index and
                // its raw JSON, read from the tables a second time.
                try { return new GearMerchantCatalog(tables.GearMerchant(m)); }
                catch (ArgumentException error)
                {
                    GearMerchantErrors[m] = $"Gear merchant {m}: {error.Message} ({tables.GearMerchant(m).GetRawText()})";
                    return null;
                }
            })
            .OfType<GearMerchantCatalog>().ToArray();
        var names = tables.Names;
        // Name entry receives only the slots whose name is non-empty.
        NameEntry = tables.NameEntry(Enumerable.Range(0, names.Length).Where(slot => names[slot].Length != 0));
        // Takes the first 11 names and throws if fewer exist.
        CharacterNames = names[..11];

        var menuText = tables.MenuText();
        InsertDisc = Enumerable.Range(0, 2).Select(index => string.Join("\n",
            menuText.Skip(131 + index * 3).Take(3).Select(line => line.Trim()).Where(line => line.Length != 0))).ToArray();
        // Japanese discs also split answers on the first character of BramezoText.Character(79).
        var answerSeparators = disc.IsJapanese
            ? new[] { ' ', BramezoText.Character(79)[0] }
            : new[] { ' ' };
        SavePromptQuestion Read(int first)
        {
            // Needs entries first to first+2, so Read(125) uses 125-127; the error shows first in
            // hex, e.g. 7d.
            if (first + 2 >= menuText.Length)
                throw new InvalidOperationException($"Save prompt text {first:x} lies outside the menu text.");
            string[] rows = new[] { menuText[first].Trim(), menuText[first + 1].Trim() }
                .Where(line => line.Length > 0).ToArray();
            // Separator runs count as one because empty entries are removed, and exactly two
            // answers must remain.
            string[] answers = menuText[first + 2].Split(answerSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (rows.Length == 0 || answers.Length != 2)
                throw new InvalidOperationException($"Save prompt text {first:x} is not two rows and two answers.");
            return new SavePromptQuestion(rows, answers[0], answers[1]);
        }
        SavePrompt = new SavePromptPlan(Read(125), Read(128));
    }

    /// <summary>Returns cached executable-backed menu catalogues for one disc.</summary>
    public static DiscMenuCatalogs For(BramezoDisc disc) => Cache.GetValue(disc, d => new DiscMenuCatalogs(d));
}

/// <summary>The original Gear-launch timing contract.</summary>
public sealed record CharacterLaunch(
    string Animation,
    double Hz,
    int TakeoffTicks,
    double VelocityPerTick,
    double GravityPerTick,
    float[] SpeedScale)
{
    /// <summary>Returns the source speed for one previous-flight tick.</summary>
    public float Speed(int tick) => SpeedScale[Math.Clamp(tick, 0, SpeedScale.Length - 1)];
}
