using System;

namespace Bramezo.Battle;
/// <summary>
/// The host surface the effect machine reaches out through — only the outer world.
/// </summary>
public interface IBattleEffectHost
{
    /// <summary>
    /// The range is whatever the constructor's delegate returns.
    /// </summary>
    int Random();

    /// <summary>Instruction 18's action result for the task.</summary>
    int ActionResult(BattleEffectTask task);

    /// <summary>900b7c target slots 17/18.</summary>
    bool ComboActive { get; }

    void Drew(BattleEffectTask task);
    void Sound(BattleEffectTask task, object? soundSet, int sound, uint routine);
    void StopSound(BattleEffectTask task, object? soundSet, int sound);

    /// <summary>800da12c's six-step fade (mode 0..5, 16 sub-steps each).</summary>
    void Fade(int mode, int red, int green, int blue, int duration);

    /// <summary>Command 0x1d's screen shake.</summary>
    void Shake(int x, int y, int z, int duration);

    /// <summary>001f 34 xx: the subgroup operand's top two bits select a target slot (or all
    /// six); the source mask picks the gear on the caster.</summary>
    void GearAnimation(int slot, int sourceMask, int animation);

    void FrameCamera(int mask);

    /// <summary>
    /// Slot 0..5's home coordinate, or 6 the party's shared vector.
    /// </summary>
    (int X, int Y) Home(int slot);

    /// <summary>The slot's effect object number.</summary>
    int Character(int slot);

    void HitCue(BattleEffectTask task);
    BattleEffectTask? SlotSprite(int slot);
    void Spawned(BattleEffectTask child);

    void Released(BattleEffectTask task);
    /// <summary>
    /// BattleEffectHostBase does not implement this, so on it the call throws. A subclass must
    /// re-implement the interface member to handle Gear sub-ops.
    /// </summary>
    void AbilityGear(int sub, int operand, int actorSlot, int targetMask) =>
        throw new BattleEffectException($"Effect sub {sub:x2} ({operand}): this host has no Gear interpreter (slot 0bh).");

    /// <summary>
    /// Throws by default; BattleEffectHostBase repeats this as a virtual so subclasses can override
    /// it.
    /// </summary>
    void MoveImage(int x, int y, int width, int height, int toX, int toY) =>
        throw new BattleEffectException($"MoveImage ({x},{y},{width},{height}) -> ({toX},{toY}): this host has no VRAM.");
}

/// <summary>
/// Everything defaults to a no-op, 0, false or null except Random and MoveImage, so a host
/// overrides only what it needs.
/// </summary>
public class BattleEffectHostBase(Func<int> random) : IBattleEffectHost
{
    public int Random() => random();

    public virtual int ActionResult(BattleEffectTask task) => 0;
    public virtual bool ComboActive => false;
    public virtual void Drew(BattleEffectTask task) { }
    public virtual void Sound(BattleEffectTask task, object? soundSet, int sound, uint routine) { }
    public virtual void StopSound(BattleEffectTask task, object? soundSet, int sound) { }
    public virtual void Fade(int mode, int red, int green, int blue, int duration) { }
    public virtual void Shake(int x, int y, int z, int duration) { }
    public virtual void GearAnimation(int slot, int sourceMask, int animation) { }
    public virtual void FrameCamera(int mask) { }

    /// <summary>
    /// Every slot, including 6, reports (0, 0).
    /// </summary>
    public virtual (int X, int Y) Home(int slot) => (0, 0);
    public virtual int Character(int slot) => 0;
    public virtual void HitCue(BattleEffectTask task) { }
    /// <summary>
    /// No slot ever has a sprite unless overridden.
    /// </summary>
    public virtual BattleEffectTask? SlotSprite(int slot) => null;
    public virtual void Spawned(BattleEffectTask child) { }
    public virtual void Released(BattleEffectTask task) { }
    public virtual void MoveImage(int x, int y, int width, int height, int toX, int toY) =>
        throw new BattleEffectException($"MoveImage ({x},{y},{width},{height}) -> ({toX},{toY}): this host has no VRAM.");
}

public sealed class BattleEffectException(string message) : Exception(message);
