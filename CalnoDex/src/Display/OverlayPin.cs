namespace CalnoDex.Display;
/// <summary>Anchors an overlay inside a virtual display.</summary>
public enum OverlayPin { Stretch, Left, Center, Right }
/// <summary>Combines an overlay with the surface beneath it.</summary>
public enum OverlayBlend { Normal, Add, Subtract }
/// <summary>Projects a translation subject into an explicit 3-D camera pose.</summary>
public interface IModelPreviewStage
{
    bool HasSubject { get; }
    void Clear();
    void ShowActorCopy(CalnoDex.World.IPortableFieldPresentation field, string actorId, string clipName);
    void SetCameraPose(System.Numerics.Vector3 eye, System.Numerics.Vector3 lookAt);
    /// <summary>
    /// The projection is nullable, so callers must handle no point; yOffset defaults to zero.
    /// </summary>
    System.Numerics.Vector2? ProjectBone(string boneName, float virtualWidth, float virtualHeight, float yOffset = 0);
}
