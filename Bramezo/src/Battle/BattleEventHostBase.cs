/*
 * Gives every IBattleEventHost member a do-nothing default, so a subclass overrides only the
 * events it handles. Each member passes its own name to Note and does no other work. A few members
 * also answer the caller: Dialogue and Mount return true, and BindChoreography returns its two
 * arguments swapped into a pair.
 */
namespace Bramezo.Battle;

public abstract class BattleEventHostBase : IBattleEventHost
{
    /// <summary>
    /// This is the one hook all members call, each with its own member name. It is empty here, so
    /// overriding it alone records every event without changing any result.
    /// </summary>
    protected virtual void Note(string name) { }

    /// <summary>
    /// Answers true after noting. An override that skips the base call also skips Note.
    /// </summary>
    public virtual bool Dialogue(int actor, int message, int portrait, int flags)
    {
        this.Note("Dialogue");
        return true;
    }

    /// <summary>
    /// Fader's frame, mode and colour arguments are ignored, as are those of every void member
    /// below.
    /// </summary>
    public virtual void Fader(int frames, int mode, int red, int green, int blue) =>
        this.Note("Fader");

    public virtual void GearAction(int gear, int targetMask, int action) =>
        this.Note("GearAction");

    public virtual void GearActionRetire() =>
        this.Note("GearActionRetire");

    public virtual void GearAnimation(int gear, int targetMask, int animation) =>
        this.Note("GearAnimation");

    public virtual void ReturnDestination(int field, int yaw, int entry, int mode) =>
        this.Note("ReturnDestination");

    public virtual void Movie(int mode, int file, int fade, int frames) =>
        this.Note("Movie");

    public virtual void SceneShake(int x, int y, int z, int ticks) =>
        this.Note("SceneShake");

    public virtual void Choreography(int handle, int clip) =>
        this.Note("Choreography");

    /// <summary>
    /// The asset becomes Resource and the participant becomes Unit. For example,
    /// BindChoreography(3, 7) returns (Resource 7, Unit 3).
    /// </summary>
    public virtual (int Resource, int Unit) BindChoreography(int participant, int asset)
    {
        this.Note("BindChoreography");
        return (asset, participant);
    }

    public virtual void RemoveChoreography(int handle, int resource) =>
        this.Note("RemoveChoreography");

    public virtual void ResetCamera() => this.Note("ResetCamera");

    public virtual void MusicFade(int volume, int ticks) => this.Note("MusicFade");

    public virtual void Sound(bool resident, int sound, int volume, int pan) =>
        this.Note("Sound");

    public virtual void SoundVolume(bool resident, int sound, int volume) =>
        this.Note("SoundVolume");

    /// <summary>
    /// Like Dialogue, this answers true with no other work.
    /// </summary>
    public virtual bool Mount()
    {
        this.Note("Mount");
        return true;
    }

    public virtual void SpriteAnimation(int participant, int animation) =>
        this.Note("SpriteAnimation");

    public virtual void SpriteAnimationRestart(int participant) =>
        this.Note("SpriteAnimationRestart");

    public virtual void SpritePlaybackReset(int participant) =>
        this.Note("SpritePlaybackReset");

    public virtual void SpriteTravel(int participant, int x, int y, int z, bool turn) =>
        this.Note("SpriteTravel");

    public virtual void PrepareScriptedDamage(int target, int damageType) =>
        this.Note("PrepareScriptedDamage");

    public virtual void SpriteAttack(int attacker, int target, int animation) =>
        this.Note("SpriteAttack");

    public virtual void AbilityCast(int caster, int target, int ability) =>
        this.Note("AbilityCast");

    public virtual void PartyStatus(bool open) => this.Note("PartyStatus");

    public virtual void ClearSpriteHighlights() => this.Note("ClearSpriteHighlights");

    public virtual void Voice(int set, int clip) => this.Note("Voice");

    /// <summary>
    /// Note receives this member's name exactly as it is spelled.
    /// </summary>
    public virtual void BattleRoutine9c0e0() => this.Note("BattleRoutine9c0e0");
}
