/*
 * Byte-backed hit stages: Drift 0, Hold 1, Fade 2, Miss 3.
 */
namespace Bramezo.Combat;

public enum HitStage : byte { Drift, Hold, Fade, Miss }
