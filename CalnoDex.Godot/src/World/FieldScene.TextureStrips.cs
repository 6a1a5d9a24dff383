/*
 * Applies per-actor sprite styles to shader materials, links per-layer material passes, and keeps
 * CPU-side pixel buffers for texture strips, texture patches and flipbooks. ApplySpriteStyle
 * updates the actor's SpritePresentationState, swaps in the blend material it needs, pushes shader
 * parameters, and ends with RefreshSpriteLayers, which links layer materials behind the base
 * material through NextPass. Texture strip sources are copied into byte buffers, then a surface
 * refresh filters them and uploads them to its ImageTexture. Texture patches are recorded once per
 * id and applied later by reassigning albedo textures. Flipbooks blit frames from a strip image
 * into a cached base image and re-upload only the textures whose frame moved.
 */
using Godot;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
    /// <summary>
    /// Only the fields that carry a value in style change state. A failure returned partway leaves
    /// the steps already run in effect, because nothing is rolled back.
    /// </summary>
    public Error ApplySpriteStyle(string actorId, SpriteStyle style)
    {
        if (!style.IsValid) return Error.InvalidData;
        // Poses are restored and the presentation is marked dirty before the actor is even looked
        // up, so this happens even when the call then fails.
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        if (!CharacterSprites.TryGetValue(actorId,
                out AnimatedSprite3D? sprite)) return Error.DoesNotExist;
        // The presentation state is created on the first style applied to the actor and is kept
        // afterwards.
        if (!SpriteStates.TryGetValue(actorId, out SpritePresentationState? state))
        {
            state = new SpritePresentationState(this, actorId, sprite);
            SpriteStates.Add(actorId, state);
        }
        // All three source names are resolved before any of them is applied, so an unknown name
        // returns DoesNotExist before facing, scale or angle change.
        ActorAppearance? facingActor = null;
        ActorAppearance? scaleActor = null;
        ActorAppearance? angleActor = null;
        if (style.FacingFromActor is { } facingName)
        {
            if (!TryGetActorAppearance(facingName, out ActorAppearance appearance))
                return Error.DoesNotExist;
            facingActor = appearance;
        }
        if (style.ScaleFromActor is { } scaleName)
        {
            if (!TryGetActorAppearance(scaleName, out ActorAppearance appearance))
                return Error.DoesNotExist;
            scaleActor = appearance;
        }
        if (style.AngleFromActor is { } angleName)
        {
            if (!TryGetActorAppearance(angleName, out ActorAppearance appearance))
                return Error.DoesNotExist;
            angleActor = appearance;
        }
        // Writing ActorSpriteMirrors pins the actor's mirror to the source actor's, and
        // CharacterFrameChanged then redraws with it.
        if (facingActor is { } actorFacing)
        {
            bool mirrored = actorFacing.DirectionMirror;
            ActorSpriteMirrors[actorId] = mirrored;
            state.DirectionMirror = mirrored;
            state.TransformMirror = actorFacing.Mirrored;
            CharacterFrameChanged(actorId);
        }
        // When both facing options are set, this runs second and removes the mirror entry that was
        // just written.
        if (style.FacingFromHeading)
        {
            ActorSpriteMirrors.Remove(actorId);
            UpdateCharacterDirection(actorId, false);
        }
        if (style.TransformMirror.HasValue) state.TransformMirror = style.TransformMirror.Value;
        if (style.ScaleBeforeRotation.HasValue)
            state.ScaleBeforeRotation = style.ScaleBeforeRotation.Value;
        if (style.WorldSpace.HasValue) state.WorldSpace = style.WorldSpace.Value;
        // Setting RepeatX restarts strip travel from the actor's current position.
        if (style.RepeatX is { } repeatX)
        {
            state.RepeatX = repeatX;
            state.StripOrigin = Actors[actorId].Position;
            state.StripTravel = 0;
        }
        if (style.StripQuantum.HasValue) state.StripQuantum = style.StripQuantum.Value;
        if (style.StripSpeed.HasValue) state.StripSpeed = style.StripSpeed.Value;
        if (style.MotionLineSeconds.HasValue)
        {
            state.MotionLineSeconds = style.MotionLineSeconds.Value;
            // Visibility is re-applied from the state's own flag after the motion line timing
            // changes.
            SetCharacterVisibility(actorId, state.Visible);
        }
        if (style.MotionLineToActor is { } target)
        {
            // An empty name clears the target. A non-empty name must be another existing actor, so
            // naming the actor itself returns DoesNotExist.
            if (target.Length > 0 && (target == actorId || !Actors.ContainsKey(target)))
                return Error.DoesNotExist;
            state.MotionLineTarget = target.Length == 0 ? null : target;
            state.PrepareMotionLine();
            SetCharacterVisibility(actorId, state.Visible);
        }
        if (style.MotionLineQuantum.HasValue)
            state.MotionLineQuantum = style.MotionLineQuantum.Value;
        if (style.MotionLineReferenceHeight.HasValue)
            state.MotionLineReferenceHeight = style.MotionLineReferenceHeight.Value;
        // With no blend given, the current one is kept. Only mix, add and subtract are accepted,
        // and each must already have a material for this actor, or Unconfigured is returned.
        string blendName = style.Blend ?? state.Blend;
        if (blendName is not ("mix" or "add" or "subtract")) return Error.InvalidData;
        // When this is true, every shader parameter below is pushed again, because the material
        // just assigned may hold values from an earlier use.
        bool materialChanged = state.Material is null ||
            sprite.MaterialOverride != state.Material ||
            state.Blend != blendName;
        if (!_spriteMaterials.TryGetValue((actorId, blendName),
                out ShaderMaterial? blendMaterial)) return Error.Unconfigured;
        if (materialChanged)
        {
            sprite.MaterialOverride = blendMaterial;
            state.Material = blendMaterial;
            state.Blend = blendName;
        }
        // At this point MaterialOverride is either the new blend material or the unchanged state
        // material, so the cast holds whenever the stored materials are ShaderMaterials.
        ShaderMaterial material = (ShaderMaterial)sprite.MaterialOverride;
        if (style.RenderPriority is { } priority)
            state.RenderPriority = priority;
        if (materialChanged || style.RenderPriority.HasValue)
            material.RenderPriority = state.RenderPriority;
        if (materialChanged || style.ScaleBeforeRotation.HasValue)
            material.SetShaderParameter(SpriteScaleBeforeRotationParameter, state.ScaleBeforeRotation);
        if (materialChanged || style.WorldSpace.HasValue)
            material.SetShaderParameter(SpriteWorldSpaceParameter, state.WorldSpace);
        if (materialChanged || style.RepeatX.HasValue)
        {
            // The shader receives RepeatX as a float. The frame is refreshed so the repeat applies
            // at once.
            material.SetShaderParameter(SpriteRepeatXParameter, (float)state.RepeatX);
            CharacterFrameChanged(actorId);
        }
        if (style.TintBypass.HasValue) state.TintBypass = style.TintBypass.Value;
        if (materialChanged || style.TintBypass.HasValue)
            material.SetShaderParameter(SpriteTintBypassMeta, state.TintBypass);
        // Channels start from style.Color or the stored tint, and each explicit channel then
        // overrides its own. The delta is added and clamped to Minimum..Maximum, and opacity is
        // left out of the delta. Example: stored red 0.9, delta 0.3, range 0..1 gives 1.0.
        // Math.Clamp throws if Minimum exceeds Maximum.
        if (materialChanged || style.Color.HasValue || style.ColorDelta.HasValue ||
            style.Red.HasValue || style.Green.HasValue || style.Blue.HasValue ||
            style.Opacity.HasValue)
        {
            if (!SpriteTints.TryGetValue(actorId, out SpriteTint? tint))
            {
                tint = new SpriteTint();
                SpriteTints.Add(actorId, tint);
            }
            SpriteColor baseColor = style.Color ?? tint.Value;
            double red = style.Red ?? baseColor.Red;
            double green = style.Green ?? baseColor.Green;
            double blue = style.Blue ?? baseColor.Blue;
            double opacity = style.Opacity ?? baseColor.Alpha;
            if (style.ColorDelta is { } delta)
            {
                red = Math.Clamp(red + delta.Red, style.Minimum, style.Maximum);
                green = Math.Clamp(green + delta.Green, style.Minimum, style.Maximum);
                blue = Math.Clamp(blue + delta.Blue, style.Minimum, style.Maximum);
            }
            tint.Value = new SpriteColor(red, green, blue, opacity);
            material.SetShaderParameter(SpriteTintMeta, tint.Value.Drawing);
        }
        // The second tint always has alpha 1. Layers that use it take the primary alpha in
        // RefreshSpriteLayers instead.
        if (materialChanged || style.SecondRed.HasValue || style.SecondGreen.HasValue ||
            style.SecondBlue.HasValue)
        {
            if (!SpriteTints.TryGetValue(actorId, out SpriteTint? tint))
            {
                tint = new SpriteTint();
                SpriteTints.Add(actorId, tint);
            }
            SpriteColor old = tint.Second;
            tint.Second = new SpriteColor(
                style.SecondRed ?? old.Red,
                style.SecondGreen ?? old.Green,
                style.SecondBlue ?? old.Blue,
                1.0);
            material.SetShaderParameter(SpriteSecondTintParameter, tint.Second.Drawing);
        }
        if (materialChanged)
        {
            // The picture is set straight on the RenderingServer from the current clip row and
            // frame, and only when the material changed.
            RenderingServer.MaterialSetParam(material.GetRid(), SpritePictureParameter,
                sprite.SpriteFrames.GetFrameTexture(CharacterClips[actorId][state.Clip].Row, sprite.Frame).GetRid());
        }
        // The scale comes from the source actor or the stored value. A uniform Scale replaces it
        // and the per-axis deltas are added after that. The sprite gets absolute values and the
        // shader gets the signs, so (-2,1,1) gives a sprite scale of (2,1,1) and a sign of
        // (-1,1,1). This runs on every call.
        Vector3 scale = scaleActor?.Scale ?? state.Scale;
        if (style.Scale is { } linearScale) scale = Vector3.One * linearScale;
        scale += new Vector3(style.ScaleXDelta ?? 0,
            style.ScaleYDelta ?? 0, style.ScaleZDelta ?? 0);
        state.Scale = scale;
        sprite.Scale = scale.Abs();
        material.SetShaderParameter(SpriteScaleSignParameter,
            new Vector3(Math.Sign(scale.X), Math.Sign(scale.Y), Math.Sign(scale.Z)));
        if (materialChanged || angleActor.HasValue || style.Angle.HasValue ||
            style.AngleDelta.HasValue || style.AngleX.HasValue ||
            style.AngleXDelta.HasValue || style.AngleY.HasValue ||
            style.AngleYDelta.HasValue)
        {
            // Angles hold the tilt in X and Y and the rotation in Z.
            Vector3 angles = angleActor?.Angles ?? new Vector3(state.Tilt.X, state.Tilt.Y, state.Angle);
            float angle = angles.Z;
            Vector2 tilt = new(angles.X, angles.Y);
            // With MirrorAngle set on a mirrored transform, only new values and deltas are
            // negated, never the inherited angle. Example: stored 0.5 with a delta of 0.2 gives
            // 0.5 - 0.2 = 0.3.
            float mirror = style.MirrorAngle && state.MirroredTransform ? -1 : 1;
            angle = (style.Angle * mirror ?? angle) + (style.AngleDelta ?? 0) * mirror;
            tilt.X = (style.AngleX * mirror ?? tilt.X) + (style.AngleXDelta ?? 0) * mirror;
            tilt.Y = (style.AngleY * mirror ?? tilt.Y) + (style.AngleYDelta ?? 0) * mirror;
            state.Angle = angle;
            state.Tilt = tilt;
            material.SetShaderParameter(SpriteAngleParameter, angle);
            material.SetShaderParameter(SpriteTiltParameter, tilt);
        }
        if (style.PivotFromDrawingAnchor is { } pivotAnchor)
        {
            if (!TryGetDrawingAnchor(actorId, pivotAnchor, out Vector3 anchor))
                return Error.DoesNotExist;
            // The anchor is divided by the current scale, and a zero axis gives 0. Example: anchor
            // X 3 at scale X 2 gives a pivot X of 1.5. An explicit Pivot is applied after this and
            // wins.
            state.Pivot = new Vector2(
                state.Scale.X == 0 ? 0 : anchor.X / state.Scale.X,
                state.Scale.Y == 0 ? 0 : anchor.Y / state.Scale.Y);
        }
        if (style.Pivot is { } pivot) state.Pivot = pivot;
        if (materialChanged || style.Pivot.HasValue || style.PivotFromDrawingAnchor.HasValue)
            material.SetShaderParameter(SpritePivotParameter, state.Pivot);
        // Angle becomes the elevation of the velocity above the XZ plane, and tilt Y becomes the
        // negated heading within that plane. Zero velocity gives 0 for both.
        if (style.AlignVelocity3D)
        {
            Vector3 velocity = ActorMotion.GetValueOrDefault(actorId)?.Velocity ?? Vector3.Zero;
            state.Angle = Mathf.Atan2(velocity.Y, new Vector2(velocity.X, velocity.Z).Length());
            state.Tilt = new Vector2(0, -Mathf.Atan2(velocity.Z, velocity.X));
            material.SetShaderParameter(SpriteAngleParameter, state.Angle);
            material.SetShaderParameter(SpriteTiltParameter, state.Tilt);
        }
        // When both align options are set, this runs second and overwrites Angle with the XY
        // direction, while the 3D tilt is kept.
        if (style.AlignVelocity)
        {
            Vector3 velocity = ActorMotion.GetValueOrDefault(actorId)?.Velocity ?? Vector3.Zero;
            float angle = Mathf.Atan2(velocity.Y, velocity.X);
            state.Angle = angle;
            material.SetShaderParameter(SpriteAngleParameter, angle);
        }
        if (style.DepthFromActor is { } sourceDepthActor)
        {
            // The depth source is the last step that can fail. Everything above it has already
            // been applied by then.
            Error depthError = SetSpriteDepthSource(actorId, sourceDepthActor);
            if (depthError != Error.Ok) return depthError;
        }
        if (style.DrawLayers.HasValue) state.DrawLayers = style.DrawLayers.Value;
        // Layers are rebuilt on every successful call, whether or not a layer setting changed.
        RefreshSpriteLayers(actorId);
        return Error.Ok;
    }
    /// <summary>
    /// Keys are cached per blend in a static list that grows up to the index asked for. Example:
    /// index 2 for "add" on an empty cache creates "add.layer.0" through "add.layer.2".
    /// </summary>
    private static string SpriteLayerKey(string blend, int index)
    {
        if (!SpriteLayerKeys.TryGetValue(blend, out List<string>? keys))
            SpriteLayerKeys.Add(blend, keys = new List<string>());
        while (keys.Count <= index) keys.Add($"{blend}.layer.{keys.Count}");
        return keys[index];
    }
    /// <summary>
    /// Layers are used when the current frame's sample is marked Layered, or when DrawLayers is on
    /// and the drawing has layers. A frame past the clip's samples uses none.
    /// </summary>
    private void RefreshSpriteLayers(string id)
    {
        if (!CharacterSprites.TryGetValue(id, out AnimatedSprite3D? sprite) ||
            !SpriteStates.TryGetValue(id, out SpritePresentationState? state)) return;
        ShaderMaterial? baseMaterial = sprite.MaterialOverride as ShaderMaterial;
        SpriteDrawingLayer[]? layers = null;
        if (CharacterDefinitions.TryGetValue(id, out CharacterDefinition? definition) &&
            definition.Animations.TryGetValue(state.Clip, out CharacterSample[]? samples) &&
            sprite.Frame < samples.Length &&
            (samples[sprite.Frame].Layered ||
             (state.DrawLayers && samples[sprite.Frame].Drawing.Layers is { Length: > 0 })))
            layers = samples[sprite.Frame].Drawing.Layers;
        // Pass chains are dropped from this actor's blend materials that are not the current base.
        // The base's own chain is dropped too when there are no layers.
        foreach (string blend in SpriteBlendNames)
            if (_spriteMaterials.TryGetValue((id, blend), out ShaderMaterial? material) &&
                (material != baseMaterial || layers is null))
                material.NextPass = null;
        if (layers is null || baseMaterial is null) return;
        // The base pass gets a shared 1x1 texture, created once, while each layer pass supplies
        // its own picture.
        _blankSpritePicture ??= ImageTexture.CreateFromImage(Image.CreateEmpty(1, 1, false, Image.Format.Rgba8));
        RenderingServer.MaterialSetParam(baseMaterial.GetRid(), SpritePictureParameter,
            _blankSpritePicture.GetRid());
        // An actor with no tint entry uses a fresh default SpriteTint, which is not stored.
        SpriteTint tint = SpriteTints.TryGetValue(id, out SpriteTint? actorTint)
            ? actorTint : new SpriteTint();
        Material? after = null;
        // Each new layer material points to the one before it, so with three layers the chain is
        // base, layer 2, layer 1, layer 0.
        for (int index = 0; index < layers.Length; index++)
        {
            SpriteDrawingLayer layer = layers[index];
            string layerKey = SpriteLayerKey(state.Blend, index);
            // Layer materials are created lazily for each actor and layer key. Their shader is
            // shared per blend under "blend.layer" and built with the layer variant of the shader
            // code.
            if (!_spriteMaterials.TryGetValue((id, layerKey), out ShaderMaterial? material))
            {
                string shaderKey = state.Blend + ".layer";
                if (!SpriteShaders.ContainsKey(shaderKey))
                    SpriteShaders[shaderKey] = new Shader { Code = SpriteShaderCode(state.Blend, true) };
                material = new ShaderMaterial { Shader = SpriteShaders[shaderKey] };
                _spriteMaterials.Add((id, layerKey), material);
            }
            // Shared parameters are copied from the base on each refresh, so layers follow the
            // base's transform and the values it received above.
            foreach (StringName parameter in SpriteLayerSharedParameters)
                material.SetShaderParameter(parameter, baseMaterial.GetShaderParameter(parameter));
            if (state.Blend == "add")
                material.SetShaderParameter(AdditiveHighlightParameter,
                    baseMaterial.GetShaderParameter(AdditiveHighlightParameter));
            // Secondary-tint layers use the second colour but keep the primary alpha, so opacity
            // still fades them.
            SpriteColor layerTint = layer.SecondaryTint ? tint.Second with { Alpha = tint.Value.Alpha } : tint.Value;
            material.SetShaderParameter(SpriteTintMeta, layerTint.Drawing);
            material.SetShaderParameter(SpriteClipSideParameter, 0);
            material.SetShaderParameter(SpriteDepthAnchorParameter, layer.DepthAnchor);
            material.SetShaderParameter(SpriteLayerDepthBiasParameter, layer.DepthBias);
            RenderingServer.MaterialSetParam(material.GetRid(), SpritePictureParameter,
                layer.Picture.GetRid());
            material.RenderPriority = baseMaterial.RenderPriority;
            material.NextPass = after;
            after = material;
        }
        baseMaterial.NextPass = after;
    }

    public IReadOnlyDictionary<(string Character, string Clip), RigInstance> RigBanks => _rigBanks;

    public Vector3[] WalkVertices => WalkLayer?.Vertices ?? [];
    public WalkTriangle[] WalkTriangles => WalkLayer?.Triangles ?? [];
    public int ActorPresentationTick { get; private set; }
    /// <summary>
    /// Setting this marks the camera pose dirty and re-syncs the fixed-Y billboard mirror at once.
    /// </summary>
    public bool MirrorView
    {
        get => _mirrorView;
        set
        {
            _mirrorView = value;
            _cameraPoseDirty = true;
            SyncFixedYBillboardMirror();
        }
    }
    public Vector3 CameraNudge { get; private set; }
    public float CameraNudgeRoll { get; private set; }
    /// <summary>
    /// The ref points into the player's physics entry. This throws if the player has none.
    /// </summary>
    public ref ActorJumpState PlayerJump
    {
        get
        {
            if (!ActorPhysics.TryGetValue(PlayerId, out ActorPhysicsState player))
                throw new InvalidOperationException("The controlled actor has no native physics owner.");
            return ref player.Jump;
        }
    }
    public float ScreenFadeLevel { get; private set; }
    public float ScreenFadeRate { get; private set; }
    public ScreenFadeMode ScreenFadeMode { get; private set; }
    public bool ScreenBlanked { get; private set; }
    /// <summary>
    /// Only effect nodes that are still valid are shown or hidden.
    /// </summary>
    public bool ParticlesSuspended
    {
        get => _particlesSuspended;
        set
        {
            _particlesSuspended = value;
            foreach (ParticleEffect effect in ParticleEffects)
                if (GodotObject.IsInstanceValid(effect.Node))
                    effect.Node.Visible = !value;
        }
    }
    /// <summary>
    /// An assigned ParticleRandomSource replaces the built-in generator.
    /// </summary>
    private float NextParticleRandom() =>
        ParticleRandomSource is null ? ParticleRandom.Randf() : ParticleRandomSource();

    /// <summary>
    /// Returns null for an unknown texture name.
    /// </summary>
    public ImageTexture? TextureStripTexture(string texture) =>
        _textureStripSurfaces.TryGetValue(texture, out TextureStripSurface? surface)
            ? surface.Texture : null;

    /// <summary>
    /// Only the first drawing in the animation whose surface matches is updated. The image is
    /// decompressed, converted to RGBA8 and stripped of mipmaps, so a matching width plus byte
    /// length also pins the height. Example: 16x8 needs 512 bytes. The surface is not re-uploaded
    /// here.
    /// </summary>
    public Error SetTextureStripSource(string id, string texture, Texture2D source)
    {
        if (!_textureStrips.TryGetValue(id, out TextureStripAnimation? animation))
            return Error.FileMissingDependencies;
        foreach (TextureStripDrawing drawing in animation.Drawings)
        {
            if (drawing.Surface.Id != texture) continue;
            using Image image = source.GetImage();
            if (image.IsCompressed() && image.Decompress() != Error.Ok) return Error.InvalidData;
            image.Convert(Image.Format.Rgba8);
            image.ClearMipmaps();
            byte[] pixels = image.GetData();
            if (image.GetWidth() != drawing.SourceWidth || pixels.Length != drawing.Source.Length)
                return Error.InvalidParameter;
            pixels.CopyTo(drawing.Source, 0);
            return Error.Ok;
        }
        return Error.DoesNotExist;
    }

    public Error RefreshTextureStripSurface(string texture)
    {
        if (!_textureStripSurfaces.TryGetValue(texture, out TextureStripSurface? surface))
            return Error.DoesNotExist;
        PresentTextureStripSurface(surface);
        return Error.Ok;
    }

    private void PresentTextureStripSurface(TextureStripSurface surface)
    {
        // A filter may return a replacement buffer but must keep its length, or this throws. The
        // upload uses the canvas size without mipmaps and then clears Dirty.
        byte[] pixels = TextureStripFilter?.Invoke(surface.Id, surface.Pixels) ?? surface.Pixels;
        if (pixels.Length != surface.Pixels.Length)
            throw new InvalidOperationException("A texture strip filter changed the picture size.");
        surface.Canvas.SetData(surface.Canvas.GetWidth(), surface.Canvas.GetHeight(),
            false, Image.Format.Rgba8, pixels);
        surface.Texture.Update(surface.Canvas);
        surface.Dirty = false;
    }

    public Error StartTextureStripAnimation(string id)
    {
        if (!_textureStrips.TryGetValue(id, out TextureStripAnimation? animation))
            return Error.FileMissingDependencies;
        // Starting resets every accumulator to zero and every strip's velocity to the initial one.
        Array.Clear(animation.Accumulators);
        Array.Fill(animation.Velocities, animation.InitialVelocity);
        animation.Active = true;
        return Error.Ok;
    }

    public Error SetTextureStripVelocity(string id, int strip, int velocity)
    {
        if (!_textureStrips.TryGetValue(id, out TextureStripAnimation? animation))
            return Error.FileMissingDependencies;
        // Casting to uint rejects negative strips, so -1 becomes a huge value and returns
        // InvalidParameter. Velocities must fit an sbyte.
        if ((uint)strip >= animation.Velocities.Length || velocity is < -128 or > 127)
            return Error.InvalidParameter;
        animation.Velocities[strip] = (sbyte)velocity;
        return Error.Ok;
    }

    public Error PrepareTexturePatch(string id, IReadOnlyDictionary<string, Texture2D> textures)
    {
        // The id must be non-empty and unused, and every texture must be a live object. Nothing is
        // stored unless all checks pass.
        if (string.IsNullOrEmpty(id) || _texturePatches.ContainsKey(id)) return Error.InvalidParameter;
        foreach (Texture2D texture in textures.Values)
            if (texture is null || !GodotObject.IsInstanceValid(texture)) return Error.InvalidData;
        List<MaterialTexture> changes = [];
        // Only materials whose recorded resource name appears in textures are included. The others
        // keep their albedo when the patch is applied.
        foreach (StandardMaterial3D material in Materials)
        {
            if (_materialTextures.TryGetValue(material, out string? resource) &&
                textures.TryGetValue(resource, out Texture2D? retained))
                changes.Add(new MaterialTexture(material, retained));
        }
        _texturePatches.Add(id, changes.ToArray());
        return Error.Ok;
    }

    public Error ApplyTexturePatch(string id)
    {
        if (!_texturePatches.TryGetValue(id, out MaterialTexture[]? changes))
            return Error.FileMissingDependencies;
        // Applying a patch only assigns textures. It stores no previous value and can be repeated.
        foreach (MaterialTexture change in changes) change.Material.AlbedoTexture = change.Texture;
        return Error.Ok;
    }

    private Error LoadFlipbooks(Godot.Collections.Dictionary document, Godot.Collections.Dictionary textures)
    {
        // The list is cleared first, so an InvalidData return leaves only the flipbooks read
        // before the bad entry.
        _flipbooks.Clear();
        var baseImages = new Dictionary<Texture2D, Image>();
        foreach (Variant value in document.GetValueOrDefault("texture_frames", new Godot.Collections.Array()).AsGodotArray())
        {
            Godot.Collections.Dictionary frame = value.AsGodotDictionary();
            Variant resource = textures.GetValueOrDefault(frame["texture"]);
            if (resource.AsGodotObject() is not ImageTexture texture) return Error.InvalidData;
            resource = textures.GetValueOrDefault(frame["strip"]);
            if (resource.AsGodotObject() is not Texture2D strip) return Error.InvalidData;
            // Flipbooks on the same texture share one base image, so their blits add up in a
            // single picture.
            if (!baseImages.TryGetValue(texture, out Image? baseImage))
            {
                baseImage = texture.GetImage();
                baseImage.ClearMipmaps();
                baseImages[texture] = baseImage;
            }
            // rect holds x, y, width and height. Frames and ticks are kept at least 1 so the
            // modulo and division in AdvanceFlipbooks never see zero.
            Godot.Collections.Array rect = frame["rect"].AsGodotArray();
            _flipbooks.Add(new TextureFlipbook
            {
                Texture = texture,
                Base = baseImage,
                Strip = strip.GetImage(),
                Area = new Rect2I(rect[0].AsInt32(), rect[1].AsInt32(), rect[2].AsInt32(), rect[3].AsInt32()),
                Frames = Math.Max(1, frame["frames"].AsInt32()),
                Ticks = Math.Max(1, frame["ticks_per_frame"].AsInt32())
            });
        }
        return Error.Ok;
    }

    private void AdvanceFlipbooks()
    {
        HashSet<ImageTexture>? changed = null;
        foreach (TextureFlipbook flipbook in _flipbooks)
        {
            // Example: tick 25 with 4 ticks per frame over 3 frames gives 6 % 3 = 0. Shown skips a
            // blit when the frame has not moved.
            int frame = (PresentationTick / flipbook.Ticks) % flipbook.Frames;
            if (frame == flipbook.Shown) continue;
            flipbook.Shown = frame;
            // Strip frames are stacked vertically at the area's size, so frame f starts at y =
            // height * f.
            flipbook.Base.BlitRect(flipbook.Strip,
                new Rect2I(0, flipbook.Area.Size.Y * frame, flipbook.Area.Size.X,
                flipbook.Area.Size.Y), flipbook.Area.Position);
            (changed ??= []).Add(flipbook.Texture);
        }
        if (changed is null) return;
        // One upload is made per changed texture. The break stops at the first flipbook because
        // all flipbooks on that texture share the base image.
        foreach (ImageTexture texture in changed)
            foreach (TextureFlipbook flipbook in _flipbooks)
                if (flipbook.Texture == texture)
                {
                    // Mipmaps are generated on a copy, so the base stays a single level for later
                    // blits.
                    Image next = (Image)flipbook.Base.Duplicate();
                    next.GenerateMipmaps(false);
                    texture.Update(next);
                    break;
                }
    }

    public Error PrepareActorTravel(string actorId)
    {
        // Travel state is added only once per actor, so repeated calls keep the existing entry.
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        if (!_actorTravelStates.ContainsKey(actorId))
            _actorTravelStates.Add(actorId, new ActorTravelState(actorId));
        // The job, wait and heading collections reserve room for every actor that has travel state
        // or is present.
        ActorJobs.EnsureCapacity(_actorTravelStates.Count);
        _travelWaits.EnsureCapacity(_actorTravelStates.Count);
        ActorHeadings.EnsureCapacity(Actors.Count);
        return Error.Ok;
    }
}
