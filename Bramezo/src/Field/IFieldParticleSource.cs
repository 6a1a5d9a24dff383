
/*
 * Supplies particle code with random numbers, per-actor position, facing, scale and matrices, and
 * rig record frames.
 */
namespace Bramezo.Field;

public interface IFieldParticleSource
{
    int Random();

    Fixed3 EntityPosition(int actor);

    int EntityFacing(int actor);

    int EntityScale(int actor);

    GteMatrix WholeMatrix(int actor);

    GteMatrix RigRecordFrame(int slot, int record);

    /// <summary>
    /// Unless overridden, this never returns null and just forwards to RigRecordFrame.
    /// </summary>
    public GteMatrix? RigRecordFrameIfWritten(int slot, int record) => RigRecordFrame(slot, record);
}
