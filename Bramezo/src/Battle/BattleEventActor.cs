/*
 * Declares a per-pass update contract that collects serials, updates each one and ends the pass.
 * It also holds plain state for an event actor with eight program-counter slots, each with its own
 * priority and routine byte.
 */
using System.Collections.Generic;

namespace Bramezo.Battle;

public interface IKernelUpdateObjects
{
    void Collect(List<long> serials);
    void Update(long serial);
    void EndPass();
    /// <summary>
    /// A default interface member, so implementers get false unless they override it.
    /// </summary>
    bool HoldsAllowedTask => false;
}

/// <summary>Persistent event actor: eight 16-bit program counters with
/// per-slot priority and routine bytes.</summary>
public sealed class BattleEventActor
{
    public readonly ushort[] Pc = new ushort[8];
    public readonly byte[] Priority = new byte[8];
    public readonly byte[] Routine = new byte[8];
    public byte Current;
    public byte CurrentRoutine;
    /// <summary>
    /// Flags22, Requested and Portrait start at 0xFF rather than zero.
    /// </summary>
    public byte Flags22 = 0xFF;
    public byte Requested = 0xFF;
    public byte Portrait = 0xFF;
    public short WaitTicks;
    public bool Waiting;
    public int ChoreographyResource;
    public int ChoreographyHandle;
    public bool ChoreographyBound;
    public byte GearPhase;
}
