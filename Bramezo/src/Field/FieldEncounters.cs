using System;

namespace Bramezo.Field;

/// <summary>Field encounter timers and current field-to-battle variables, FF618 8008e718.</summary>
public sealed class FieldEncounters
{
    public const int TimerSlots = 32;
    public const int Formations = 16;
    public const int WeightsOffset = 0x200;
    public const int EncounterMusic = 29;

    public int Period, Count, Countdown;
    public readonly ushort[] Timers = new ushort[TimerSlots];
    public readonly byte[] Weights = new byte[Formations];
    public readonly ushort[] Music = new ushort[Formations];
    public int BattleMusic = EncounterMusic, Formation = -1;

    public FieldEncounters()
    {
        Array.Fill(Music, (ushort)EncounterMusic);
        Array.Fill(Timers, ushort.MaxValue);
    }

    public static FieldEncounters ForSection(ReadOnlySpan<byte> section)
    {
        var result = new FieldEncounters();
        // A short section leaves all weights at zero.
        if (section.Length >= WeightsOffset + Formations)
            section.Slice(WeightsOffset, Formations).CopyTo(result.Weights);
        return result;
    }

    public void Arm(int period, int count, Func<int> random)
    {
        Period = period;
        // More than 32 timers are clamped to the array size.
        Count = count > TimerSlots ? TimerSlots : count;
        Refill(random);
    }

    public void Refill(Func<int> random)
    {
        Countdown = Period;
        // Countdown is reset even here; a zero count disarms by zeroing Period.
        if (Count == 0) { Period = 0; return; }
        Array.Fill(Timers, ushort.MaxValue);
        for (int store = 0; store < Count; store++)
        {
            ushort value;
            int attempts = 0;
            do
            {
                // Throws rather than spin when there are more timers than distinct steps in
                // 0..Period.
                if (attempts++ > 1 << 20)
                    throw new InvalidOperationException($"Field encounter refill (8008e718) cannot find a free step: period {Period}, {Count} timers.");
                // With random in 0..32767 this lies in 0..Period. Example: 16384 with Period 99
                // gives 50.
                value = (ushort)(random() * (Period + 1) >> 15);
            } while (Array.IndexOf(Timers, value) >= 0);
            Timers[store] = value;
        }
        // Steps become 1..Period+1 after uniqueness was checked; unused slots stay MaxValue.
        for (int index = 0; index < Count; index++) Timers[index]++;
    }

    /// <summary>
    /// One encounter step. Countdown runs from Period down to 0, so a round has the steps
    /// 1..Period+1; a step that one of the armed timers names meets an encounter, and the step
    /// that ends the round draws new timers. An encounter picks its formation by the weights and
    /// takes that formation's music; with every weight 0 none is met.
    /// </summary>
    public bool Step(Func<int> random)
    {
        int step = Period + 1 - Countdown;
        bool met = Array.IndexOf(Timers, (ushort)step, 0, Count) >= 0;
        if (Countdown-- == 0) Refill(random);
        if (!met) return false;
        int total = 0;
        foreach (byte weight in Weights) total += weight;
        if (total == 0) return false;
        // With random in 0..32767 the roll lies in 0..total-1; each formation takes as many
        // values as its weight, in order.
        int roll = random() * total >> 15;
        for (int formation = 0; formation < Formations; formation++)
        {
            roll -= Weights[formation];
            if (roll >= 0) continue;
            Formation = formation;
            BattleMusic = Music[formation];
            return true;
        }
        return false;
    }
}
