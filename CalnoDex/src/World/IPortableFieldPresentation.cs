/*
 * Defines what field code asks of a renderer: loading field and model data, placing and animating
 * actors, and driving the camera, lights, fog, screen effects, screen pictures and dialogue.
 * Members without a body must be implemented. The rest have default bodies that do nothing and
 * return false, null, zero or an empty string, so an implementation can supply only the features
 * it draws. The exceptions include PresentationHz, which reads 60, PhysicsProcessing, which reads
 * true, and TryGetActorShape, whose scale comes back as one. Many requests return bool, and false
 * is what any request left to its default yields.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Imaging;

namespace CalnoDex.World;

public interface IPortableFieldPresentation
{
    int LoadedModels { get; }
    int WalkmeshLayerCount { get; }
    string PlayerId { get; set; }
    int PlayerTriangle { get; }
    bool ControlEnabled { get; set; }
    /// <summary>
    /// The default getter always reads false and the setter discards its value, so assigning true
    /// changes nothing unless both are overridden.
    /// </summary>
    bool MirrorView { get => false; set { } }
    bool CameraScriptMode { get; set; }
    Vector3 CameraEye { get; set; }
    Vector3 CameraTarget { get; set; }
    Vector3 CameraGlobalPosition { get; }
    bool HasActor(string actorId);
    Vector3 ActorPosition(string actorId);
    bool ActorVisible(string actorId);
    Matrix4x4 ActorWorldMatrix(string actorId);
    bool LoadField(PortableFieldDocument document, IReadOnlyDictionary<string, RasterImage> textures);
    bool LoadModels(IReadOnlyList<PortableModel> models, IReadOnlyDictionary<string, RasterImage> textures);
    void PrepareEnvironment();
    /// <summary>
    /// basis is optional and defaults to null.
    /// </summary>
    bool AddActor(string actorId, int model, Vector3 position, Matrix4x4? basis = null);
    bool SetActorTransform(string actorId, Vector3 position, Vector3 rotationDegrees, Vector3 scale);
    bool SetActorBasisTransform(string actorId, Vector3 position, Matrix4x4 basis);
    bool SetActorVisible(string actorId, bool visible);
    bool SetActorSurfaceVisible(string actorId, int surface, bool visible);
    /// <summary>
    /// layerIndex defaults to -1 and requireSurface to true. What -1 selects is up to the
    /// implementation.
    /// </summary>
    bool AttachPlayer(string id, int layerIndex = -1, bool requireSurface = true);
    /// <summary>
    /// The triangle hint and the layer both default to -1, and the result comes back as a
    /// PortableSurfaceHit rather than a bool.
    /// </summary>
    PortableSurfaceHit SurfacePosition(Vector3 point, int startTriangle = -1, int layerIndex = -1);
    /// <summary>
    /// First of the optional members: the default ignores the nullable height and returns false.
    /// </summary>
    bool SetCameraFocusHeight(float? height) => false;
    bool SetDepthOfField(PortableDepthOfField? field) => false;
    bool FollowCamera(string actor, float ticks = 0);
    /// <summary>
    /// spriteNear defaults to 0, so a caller may pass only the four geometry values.
    /// </summary>
    bool SetCameraGeometry(float distance, float verticalFov, float azimuth, float pitchDegrees, float spriteNear = 0);
    bool SetCameraLensShift(Vector2 shift) => false;
    bool SetCameraLimits(Vector2 minimum, Vector2 maximum);
    void SetCameraPerspective(float fovDegrees, float near, float far);
    void SetCameraTransform(Vector3 eye, Vector3 target, Vector3 up);
    bool SetAmbientLight(Rgba32 color, bool linearColor = false);
    void PrepareDirectionalLight(string id);
    /// <summary>
    /// color and direction are nullable and default to null. linearColor defaults to false, as in
    /// SetAmbientLight.
    /// </summary>
    bool SetDirectionalLight(string id, Rgba32? color = null, Vector3? direction = null, bool linearColor = false);
    /// <summary>
    /// minimumSpan 0, affectBackground true, strength 1 and curve 1 are the defaults, so a plain
    /// call passes only a colour and the near and far distances.
    /// </summary>
    bool SetDepthFog(Rgba32 color, float near, float far, float minimumSpan = 0, bool affectBackground = true,
        float strength = 1, float curve = 1);
    bool SetDisplayFog(Rgba32 color, float near, float far, float nearDensity, float farDensity) => false;
    void SetDialogueBox(string channelId, PortableDialogueBox box);
    void CloseDialogue(string actorId, bool removed = false);
    /// <summary>
    /// On a default implementation the setter drops its value, so reading back after assigning 30
    /// still gives 60.
    /// </summary>
    float PresentationHz { get => 60f; set { } }
    /// <summary>
    /// Same pattern: the getter reads true and assignments are discarded unless overridden.
    /// </summary>
    bool PhysicsProcessing { get => true; set { } }
    /// <summary>
    /// Both default to empty bodies, so calling them on an implementation without overrides does
    /// nothing.
    /// </summary>
    void AdvancePresentation() { }
    void CommitPresentationFrame() { }
    bool BindActorRig(string actorId, IReadOnlyList<PortableBoneRest> bones);
    bool SetActorRigPose(string actorId, ReadOnlySpan<PortableBonePose> poses);
    bool SetAffineTextures(int gridX, int gridY) => false;
    bool SetColourDepth(int bits) => false;
    bool SetOrderingTable(PortableOrderingTable? table) => false;
    bool SetModelDepthCue(PortableModelDepthCue? cue) => false;
    /// <summary>
    /// set defaults to the empty string.
    /// </summary>
    bool SetVertexLight(PortableVertexLight light, string set = "") => false;
    bool SetModelVertexColours(string actorId, IReadOnlyList<Vector4[]> colours, bool unshaded = false) => false;
    /// <summary>
    /// This SetGeometryTint overload takes only weight and ticks. The one below adds a target, a
    /// level count and packedBorrow, and both default to false.
    /// </summary>
    bool SetGeometryTint(int weight, int ticks) => false;
    bool PrepareGeometryTint(int modelCount, bool untextured = true) => false;
    bool SetGeometryTint(int weight, int ticks, PortableGeometryTintTarget target, int levels,
        bool packedBorrow = false) => false;
    void UpdateTexture(string textureName, RasterImage image) { }
    /// <summary>
    /// Required. The loader's return type is a nullable image, so it may yield null for a name.
    /// </summary>
    void SetEffectBillboards(string groupId, IReadOnlyList<PortableBillboard> billboards,
        Func<string, RasterImage?> textureLoader);
    void ClearEffectBillboards(string groupId);
    /// <summary>
    /// Point lights are addressed by integer index. range defaults to 40 and attenuation to 1.
    /// </summary>
    void SetPointLight(int index, Vector3 position, Vector3 color, float range = 40f, float attenuation = 1f);
    void ClearPointLights();
    /// <summary>
    /// Defaults of radius 0.42 and alpha 0.35 apply when a caller passes only the actor, position
    /// and visibility.
    /// </summary>
    void SetActorShadow(string actorId, Vector3 position, bool visible, float radius = 0.42f, float alpha = 0.35f);
    void ClearActorShadows();
    bool SetActorPosition(string actorId, Vector3 position, bool relative = false) => false;
    bool SetActorScale(string actorId, Vector3 scale) => false;
    bool SetActorModelRotation(string actorId, int axis, float radians) => false;
    bool SetActorAnimation(string actorId, string animation, bool defaultForIdle = false) => false;
    bool SetActorControlInput(string actorId, Vector2 axis, bool jump = false, float speedScale = 1f,
        string? locomotion = null) => false;
    bool SetActorPhysics(string actorId, PortableActorPhysics physics) => false;
    bool SetActorSpeed(string actorId, float speed) => false;
    bool SetActorLight(string actorId, Rgba32 light) => false;
    bool SetActorColour(string actorId, Vector4 colour) => false;
    bool SetFieldLight(Rgba32 light, IEnumerable<string>? keepLit = null) => false;
    bool ParentActor(string actorId, string parentId, string anchorName = "") => false;
    bool SetActorCameraSpace(string actorId, bool enabled) => false;
    bool SetCharacter(string actorId, PortableCharacterBank bank,
        IReadOnlyDictionary<string, RasterImage> images, bool preservePresentation = false) => false;
    bool SetCharacterVisibility(string actorId, bool visible) => false;
    bool SetCharacterScreenDrawn(string actorId, bool screenDrawn) => false;
    bool ApplySpriteStyle(string actorId, PortableSpriteStyle style) => false;
    bool SetSpriteClip(string actorId, int side, float height) => false;
    PortablePresentedDrawing? GetPresentedActorDrawing(string actorId) => null;
    /// <summary>
    /// C# requires the out parameter to be set on every path, so the default assigns the zero
    /// vector before returning false.
    /// </summary>
    bool TryGetDrawingAnchor(string actorId, int index, out Vector3 offset)
    {
        offset = default;
        return false;
    }
    void UpdateCharacterDirection(string actorId, bool walking, float? requestedHeading = null, string? locomotion = null)
    { }
    bool SetModelOrder(string actorId, PortableModelOrder order, Vector2? layer = null) => false;
    bool SetModelScreenBound(string actorId, PortableModelScreenBound? bound) => false;
    bool SetRigLight(string actorId, Rgba32 tint, Vector3? back = null) => false;
    bool SetActorVertexLight(string actorId, PortableVertexLight light) => false;
    bool SetActorSpecular(string actorId, float strength) => false;
    float GetRigDrawingHeight(string actorId) => 0;
    bool SetGeometryTintOffset(PortableGeometryTintOffset? offset) => false;
    RasterImage? CaptureScreen(int width, int height) => null;
    bool SetCameraView(Vector3 eye, Vector3 target) => false;
    /// <summary>
    /// The default step is 45 degrees in radians, 45 × π / 180 ≈ 0.785, and ticks defaults to 8.
    /// </summary>
    bool SetCameraOrbitControl(bool enabled, float step = 45f * float.Pi / 180, int ticks = 8) => false;
    bool SnapCamera(CameraPart component, Vector3 destination) => false;
    bool SetBackgroundLayerEnabled(string resourceId, bool enabled) => false;
    bool SetBackgroundColors(string resourceId, Vector3 top, Vector3 middle, Vector3 bottom, float? lowerAnchorScale = null) => false;
    bool SetBackgroundPanorama(string resourceId, float turns) => false;
    bool SetBackgroundPanoramaPicture(string resourceId, RasterImage image, Vector2 pixelSize) => false;
    bool SetBackgroundAnchor(float distance, float height) => false;
    /// <summary>
    /// The default returns the zero vector.
    /// </summary>
    Vector2 ProjectToScreen(Vector3 worldPosition) => default;
    bool IsBehindCamera(Vector3 worldPosition) => false;
    bool SetScreenBackground(Rgba32 color) => false;
    void FadeScreen(bool fadeIn, int ticks) { }
    void SetScreenFade(ScreenFadeMode mode, float level, float ratePerTick) { }
    /// <summary>
    /// Defaults are the Mix blend, actorClock false, gain 1 and releaseWhenZero false.
    /// </summary>
    bool SetScreenColorEffect(Rgba32 color, int ticks, PortableScreenBlend blend = PortableScreenBlend.Mix,
        bool actorClock = false, float gain = 1f, bool releaseWhenZero = false) => false;
    bool SetScreenDistortion(PortableScreenDistortion distortion) => false;
    bool SetScreenTwist(Vector2 frame, float turn, float gain, bool held, float trail = 0)
        => false;
    void StopScreenTwist() { }
    bool SetScreenHold(float opacity)
        => false;
    void StopScreenHold() { }
    bool StopScreenDistortion(int ticks = 0, bool release = false) => false;
    bool SetScreenPrompt(string text, bool visible = true) => false;
    void OpenDialogue(string actorId, string text, PortableDialogueStyle style) { }
    void AdvanceDialogue() { }
    bool ShowScreenQuads(string key, IReadOnlyList<PortableScreenQuad> quads,
        IReadOnlyDictionary<string, RasterImage>? textures = null, Vector2? screenPosition = null,
        string actorId = "") => false;
    bool ShowScreenPolygons(string key, IReadOnlyList<PortableScreenPolygon> polygons,
        IReadOnlyDictionary<string, RasterImage>? textures = null) => false;
    void HideScreenQuads(string key) { }
    void HideScreenPolygons(string key) { }
    void DrawLines(string key, ReadOnlySpan<PortableLine> lines, bool additive = true, uint layerMask = 1) { }
    void RegisterTexture(string id, RasterImage image) { }
    void DrawTriangles(string key, ReadOnlySpan<PortableTriangle> triangles, uint layerMask = 1,
        float emissionBoost = 0f) { }
    void RemoveTriangles(string key) { }
    PortableCameraView? GetCameraView() => null;
    float EffectEmissionBoost => 0;
    void SetEffectLight(string key, Vector3 position, Vector3 color, int sprites, float range) { }
    void RemoveEffectLight(string key) { }
    /// <summary>
    /// The default returns false and never invokes onComplete.
    /// </summary>
    bool PresentCommand(CalnoDex.Flow.PresentationReceipt receipt, FieldCommand command, Action<CalnoDex.Flow.PresentationReceipt> onComplete) => false;
    void SetScreenBlank(bool blank) { }
    float ScreenFadeLevel => 0;
    Vector2? UnprojectPosition(Vector3 worldPoint) => null;
    void SetActorPartHighlight(string actorId, int[] boneLimbs, int part) { }
    void PulseActorPartHighlight(string actorId, float pulse, float flash) { }
    void ShowRangeEllipsoid(string key, Matrix4x4 space, Vector3 centre, float yawRadians, Vector3 radii,
        Rgba32 color, int meridians = 4, int steps = 32) { }
    void HideRangeEllipsoid(string key) { }
    void ShowFloatingText(string text, Vector3 worldPosition, Rgba32 color, int frames, float pixelSize = 0.008f,
        int fontSize = 36, float risePerFrame = 0.015f) { }
    void StepFloatingTexts() { }
    void ClearFloatingTexts() { }
    float ActorHeading(string actorId) => 0;
    void SetActorHeading(string actorId, float radians) { }
    /// <summary>
    /// The default sets angles to zero, scale to Vector3.One and swayCount to 0, then returns
    /// false.
    /// </summary>
    bool TryGetActorShape(string actorId, out Vector3 angles, out Vector3 scale, out int swayCount)
    {
        angles = default; scale = Vector3.One; swayCount = 0; return false;
    }
    void ApplyActorBody(string actorId) { }
    /// <summary>
    /// Inside the interface the bare name ActorActivity binds to this method, so the default names
    /// the None member through its full namespace.
    /// </summary>
    ActorActivity ActorActivity(string actorId) => CalnoDex.World.ActorActivity.None;
    string ActorCurrentAnimation(string actorId) => "";
    double ActorAnimationPosition(string actorId) => 0;
    double ActorAnimationLength(string actorId, string? clip = null) => 0;
    bool HasActorAnimation(string actorId, string clip) => false;
    void SetActorAnimationSpeed(string actorId, float speedScale) { }
    Matrix4x4? ActorBoneGlobalTransform(string actorId, string boneName) => null;
    Matrix4x4? ActorWeaponBoneGlobalTransform(string actorId, string boneName) => null;
    bool AttachActorToBone(string actorId, string parentActorId, string boneName, Matrix4x4 localTransform) => false;
    void DetachActorFromBone(string actorId) { }
    float ActorWeaponReach(string actorId) => 0;
    void SetActorWeaponGlow(string actorId, int grey) { }
    /// <summary>
    /// project takes a point and three floats and returns a screen position with a UV vector.
    /// gpuDrops takes three 2D points and returns a bool. UpdateRoomNearFaces takes delegates of
    /// the same shapes.
    /// </summary>
    void ProjectActorNear(string actorId, float projection, float far, float unitsPerMetre,
        Func<Vector3, float, float, float, (Vector2 Screen, Vector3 Uv)> project,
        Func<Vector2, Vector2, Vector2, bool> gpuDrops) { }
    bool SpawnGltfActor(string actorId, string gltfPath) => false;
    /// <summary>
    /// headBone defaults to -1.
    /// </summary>
    bool SpawnCompiledModel(string actorId, string cacheKey, byte[] artifact, int headBone = -1) => false;
    bool AddActorAnimationSet(string actorId, string gltfPath) => false;
    bool AddCompiledAnimationClips(string actorId, IReadOnlyList<(string Name, CalnoDex.Models.RigClip Clip)> clips) => false;
    bool RemoveActor(string actorId) => false;
    bool AttachActorEquipment(string actorId, string boneName, string gltfPath, bool shield,
        Matrix4x4 localTransform) => false;
    /// <summary>
    /// Compiled counterpart of AttachActorEquipment: it takes a bone index instead of a bone name,
    /// and visible defaults to true.
    /// </summary>
    bool AttachCompiledEquipment(string actorId, int boneIndex, string cacheKey, byte[] artifact,
        bool shield, Matrix4x4 localTransform, bool visible = true) => false;
    void SetActorEquipmentVisible(string actorId, bool weaponVisible, bool shieldVisible) { }
    void ClearActorEquipment(string actorId) { }
    void SetActorTint(string actorId, Vector3 color, bool tinted) { }
    void SetActorLight(string actorId, Vector3 color) { }
    void PlaceSlopedActorShadow(string actorId, Matrix4x4 worldTransform, float alpha, bool visible) { }
    void SetRoomDim(bool dim, IEnumerable<string>? excludeActors = null) { }
    void SetFieldNearCut(float pixelCut) { }
    /// <summary>
    /// Overload of SetModelOrder taking a bool instead of a PortableModelOrder. Unlike that one, it
    /// returns nothing.
    /// </summary>
    void SetModelOrder(string actorId, bool depthOrder) { }
    void SetRoomNearFaces(IReadOnlyList<(string Actor, int[][] Faces)> roomFaces) { }
    void UpdateRoomNearFaces(float projection, float far, float near, float unitsPerMetre, bool firstPerson,
        Func<Vector3, float, float, float, (Vector2 Screen, Vector3 Uv)> project,
        Func<Vector2, Vector2, Vector2, bool> gpuDrops) { }
    void LoadScreenPictures(IReadOnlyList<(RasterImage Image, Rgba32? Key)> layers) { }
    void SetScreenPicturesOverMask(uint mask) { }
    /// <summary>
    /// Takes another presentation as its source. The default does nothing.
    /// </summary>
    void CarryScreenPicturesFrom(IPortableFieldPresentation previous) { }
    void ClearScreenPictures() { }
    void StopCameraPoints() { }
    void SetCameraAnchor(string actorId) { }
    string CameraAnchor => "";
    void ResetPhysicsInterpolation() { }
    /// <summary>
    /// Numeric overload of SetOrderingTable, beside the one taking a PortableOrderingTable. Both
    /// default to false.
    /// </summary>
    bool SetOrderingTable(float unitScale, float nearBias, float farBias, float actorBias, int subdivisions,
        float nearClip, float lastEntry) => false;
}
