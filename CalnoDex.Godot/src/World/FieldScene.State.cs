/*
 * Declares the state of FieldScene's partial class: editor-exported settings, public tuning fields
 * and private fields for the camera, dialogue, particles, rigs, colour depth and overlay views.
 * The only logic here is the TextureFilter property, which stores the new filter and, once the
 * node is in the scene tree, asks the current SceneManager to refresh its view.
 */
using Godot;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>
    /// Exported so the filter can be chosen in the editor. It defaults through the backing field
    /// _textureFilter.
    /// </summary>
    [Export]
    public BaseMaterial3D.TextureFilterEnum TextureFilter
    {
        get => _textureFilter;
        set
        {
            // The value is stored before any refresh so RefreshView reads the new filter; while
            // the node is outside the tree, the value is only stored and nothing is redrawn.
            _textureFilter = value;
            if (IsInsideTree())
            {
                // Skipped when no SceneManager is held, so setting the filter before one exists
                // does not throw.
                _presentation?.RefreshView();
            }
        }
    }
    /// <summary>
    /// Returns the same SceneManager held in _presentation, and null while that field is unset.
    /// </summary>
    public CalnoDex.SceneManager Presentation => _presentation;

    int _freeActorConditionCount;
    int _actorConditionCount;
    bool _notifyingActorConditions;
    /// <summary>
    /// Read once when the field initializers run, so later changes to the solderen/screen/affine_grid_x
    /// and affine_grid_y project settings do not reach an existing scene.
    /// </summary>
    Vector2I _affineGrid = new(ProjectSettings.GetSetting("solderen/screen/affine_grid_x").AsInt32(),
        ProjectSettings.GetSetting("solderen/screen/affine_grid_y").AsInt32());

    int _animationWaitCapacity;
    long _animationWaitOrder;
    bool _notifyingAnimations;

    Vector3 _cameraEyeGoal, _cameraTargetGoal;

    BackBufferCopy _colourDepthCopy; ColorRect _colourDepthView;
    int _colourDepthBits = -1; BackBufferCopy _colourDepthFirstCopy;
    ColorRect _colourDepthFirst; BackBufferCopy _colourDepthFirstAfter;

    // Dialogue frame and transition-blend presentation state.
    StyleBoxFlat _dialogueFrame; StyleBoxEmpty _dialogueFrameless;
    ShaderMaterial _displayBlend;

    int _dialogueWaitCapacity; long _dialogueWaitSerial;
    bool _notifyingDialogues;
    bool _advancingDialogues;

    int _freeDistortionWaitCount;
    bool _notifyingDistortion;

    Texture2Drd _twistHeld; Rid _twistHeldRd;
    Texture2Drd _twistShown; Rid _twistShownRd;

    MeshInstance3D _dome;


    CalnoDex.SceneManager _presentation;
    bool _presentationDirty;
    bool _cameraPoseDirty;

    bool _roundCurvedModels;
    int _roundingGeneration;

    /// <summary>
    /// These public tuning fields default to 1.0; as plain fields, changing them triggers no
    /// refresh, unlike TextureFilter.
    /// </summary>
    public float PlayerSlideSpeed = 1.0f;
    public float SurfacePushHeading = 1.0f;
    public bool CameraFollowHeightHold;
    bool _cameraHeightHeld;
    float _cameraHeldHeight;

    Vector3 _supportPosition;
    float _supportYaw = -1f, _supportRadius = -1f;
    bool _pushPresent;
    bool _watchingDisplayViews;

    int _particleBank = -1;
    string _particleAttachment;
    ParticleSpace _particleSpace = ParticleSpace.Model;
    float _particleHeadingOffset;
    bool _particleStartOrigin = true;
    int _freeParticleCount;
    bool _particlesOnDemand;
    int _warmUpFrames = -1;

    int _freeRigWaitCount;
    bool _notifyingRigs, _selectingRig;
    ulong _nextRigWaitSequence = 1;

    bool _releaseColorEffectWhenZero;

    CanvasLayer _picturesFront, _picturesBehind;
    SubViewport _overView;
    Camera3D _overCamera;
    TextureRect _overPicture;

    /// <summary>
    /// Starts at zero, so no bits are set until a caller assigns a mask.
    /// </summary>
    public uint ScreenPicturesOverMask;
    ImageTexture _screenWhiteTexture;

    // Shared shadow representative.
    Shader _shadowShader;
    public bool ShadowsSubtractDisplay;

    ImageTexture _blankSpritePicture;
}
