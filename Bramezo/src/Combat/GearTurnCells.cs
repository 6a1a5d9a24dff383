namespace Bramezo.Combat;

/// <summary>Turn-cell remap writer at SLUS_008.67 0x8007ff14..0x8007ff78.</summary>
public static class GearTurnCells
{
    /// <summary>Writes three fuel costs into the command cells starting at 16, 20
    /// and 24 as decimal glyph indexes; cells of each three-cell run that hold no
    /// digit are set to 255.</summary>
    public static void Write(System.Span<int> mapping, System.ReadOnlySpan<int> fuelCosts)
    {
        // Costs beyond the first three are ignored.
        if (mapping.Length != 28 || fuelCosts.Length < 3)
            throw new System.ArgumentException("8007ff14 writes three fuel costs into a 28-cell mapping.");
        const int firstCommand = 16, commandBytes = 4, firstFuelGlyph = 131;
        const int highHalfSentinel = 255, decimalRadix = 10, hundred = 100;
        // Runs start at 16, 20 and 24, and cells 19, 23 and 27 are never written.
        for (int option = 0; option < commandBytes - 1; option++)
        {
            // Only the low byte is used, so a cost of 300 prints as 44.
            int fuel = fuelCosts[option] & 0xff;
            int runStart = firstCommand + commandBytes * option, length = 0;
            // The whole run is reset first, so shorter numbers leave trailing 255s.
            mapping[runStart] = highHalfSentinel;
            mapping[runStart + 1] = highHalfSentinel;
            mapping[runStart + 2] = highHalfSentinel;
            if (fuel >= hundred)
            {
                mapping[runStart + length++] = firstFuelGlyph + fuel / hundred;
                fuel %= hundred;
            }
            // Once a hundreds digit is written, the tens digit is forced, so 105 gives 1, 0, 5.
            if (fuel >= decimalRadix || length != 0)
            {
                mapping[runStart + length++] = firstFuelGlyph + fuel / decimalRadix;
                fuel %= decimalRadix;
            }
            // The units digit is always written; 42 becomes 135, 133, 255.
            mapping[runStart + length] = firstFuelGlyph + fuel;
        }
    }
}
