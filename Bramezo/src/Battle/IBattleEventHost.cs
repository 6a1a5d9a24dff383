/*
 * Declares the calls a battle event script's commands make on the running battle, which an
 * implementation supplies; only Dialogue, Mount and BindChoreography hand a result back, every
 * other member returns nothing, so a command learns nothing from those calls.
 */
namespace Bramezo.Battle;

// What a battle event script asks of the running battle: dialogue, fades,
// gear and sprite actions, choreography, camera, music, sound and voice.
public interface IBattleEventHost
{
    bool Dialogue(int actor, int message, int portrait, int flags);

    void Fader(int frames, int mode, int red, int green, int blue);

    void GearAction(int gear, int targetMask, int action);

    void GearActionRetire();

    void GearAnimation(int gear, int targetMask, int animation);

    /// <summary>
    /// The @ prefix lets these parameters use the contextual keywords field, file and set as names.
    /// </summary>
    void ReturnDestination(int @field, int yaw, int entry, int mode);

    void Movie(int mode, int @file, int fade, int frames);

    void SceneShake(int x, int y, int z, int ticks);

    void Choreography(int handle, int clip);

    (int Resource, int Unit) BindChoreography(int participant, int asset);

    void RemoveChoreography(int handle, int resource);

    void ResetCamera();

    void MusicFade(int volume, int ticks);

    void Sound(bool resident, int sound, int volume, int pan);

    void SoundVolume(bool resident, int sound, int volume);

    bool Mount();

    void SpriteAnimation(int participant, int animation);

    void SpriteAnimationRestart(int participant);

    void SpritePlaybackReset(int participant);

    void SpriteTravel(int participant, int x, int y, int z, bool turn);

    void PrepareScriptedDamage(int target, int damageType);

    void SpriteAttack(int attacker, int target, int animation);

    void AbilityCast(int caster, int target, int ability);

    void PartyStatus(bool open);

    void ClearSpriteHighlights();

    void Voice(int @set, int clip);

    void BattleRoutine9c0e0();
}
