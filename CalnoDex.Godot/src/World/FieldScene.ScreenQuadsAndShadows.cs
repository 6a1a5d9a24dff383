/*
 * Keeps FieldScene's keyed groups of screen-space quads, actor shadow decals, sprite depth-sort
 * aliases, actor appearance queries and per-actor sprite shader materials. ShowScreenQuads checks
 * every drawing before it changes any state. It then either pins a display at a screen position or
 * anchors it to an actor, and the Move, Tint, Hide and Close calls act on that stored display by
 * key. A shadow must be prepared before PlaceActorShadow or SetActorShadowVisible will accept it.
 * Depth-source aliases form chains, which UpdateSpriteDepthSources turns into sorting offsets from
 * the sampled camera pose.
 */
using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Display;
namespace CalnoDex.World;

public partial class FieldScene
{
    /// <summary>
    /// The caller must give a finite screen position, a known actorId, or both. If both are given,
    /// the control uses the screen position and the anchor still takes the actor's position. Any
    /// failure returns before state changes, except an error from PrepareScreenQuads.
    /// </summary>
    public Godot.Error ShowScreenQuads(string key,IReadOnlyList<ScreenQuad> drawings,
        Godot.Vector2? screenPosition=null,string actorId="")
    {
        if(key.Length==0||screenPosition.HasValue&&!screenPosition.Value.IsFinite())return Godot.Error.InvalidData;
        // An unknown or empty actorId leaves the anchor null rather than failing here.
        Godot.Node3D anchorActor=Actors.TryGetValue(actorId,out var actorNode)?actorNode:null;
        if(!screenPosition.HasValue&&anchorActor==null)return Godot.Error.InvalidData;
        // Every drawing is checked before anything is touched, so one bad quad leaves the existing
        // display as it was. A missing Blend is allowed; a set Blend must be Mix, Add or Sub.
        for(int index=0;index<drawings.Count;index++)
        {
            var drawing=drawings[index];
            if(!drawing.Offset.IsFinite()||!drawing.Size.IsFinite()||drawing.Size.X<=0||
                drawing.Size.Y<=0||!float.IsFinite(drawing.Tint.R)||!float.IsFinite(drawing.Tint.G)||
                !float.IsFinite(drawing.Tint.B)||!float.IsFinite(drawing.Tint.A)||
                drawing.Blend.HasValue&&drawing.Blend.Value is not (Godot.CanvasItemMaterial.BlendModeEnum.Mix or
                    Godot.CanvasItemMaterial.BlendModeEnum.Add or Godot.CanvasItemMaterial.BlendModeEnum.Sub))
                return Godot.Error.InvalidData;
        }
        // Presentation poses are restored and marked dirty before the anchor's global position is
        // written below.
        _presentation?.RestorePresentationPoses();
        _presentationDirty=true;
        // After Ok, the code indexes ScreenQuads[key] and then Drawings and Copies up to
        // drawings.Count, so it relies on PrepareScreenQuads to create at least that many views.
        Godot.Error error=PrepareScreenQuads(key,drawings.Count);
        if(error!=Godot.Error.Ok)return error;
        var display=ScreenQuads[key];
        // Modulate goes back to white, which drops any earlier TintScreenQuads. A display anchored
        // to an actor keeps its control at zero.
        display.Active=true;display.Control.Modulate=Colors.White;display.Control.Position=screenPosition??Vector2.Zero;
        display.Control.Visible=true;
        display.ScreenPosition=screenPosition;
        display.Anchor.GlobalPosition=anchorActor?.GlobalPosition??Vector3.Zero;
        // Only displays anchored to an actor record a presentation pose, stepped by
        // 1/PresentationHz at the current actor tick.
        if(!screenPosition.HasValue)
            _presentation?.CapturePresentationPose(display.Anchor,1.0/PresentationHz,
                (ulong)ActorPresentationTick,"actors",Step:true,Animate:false);
        // A copy shows for a DisplayBlend drawing only when the drawing before it was not
        // DisplayBlend. For example, flags true, true, false, true give copies visible, hidden,
        // hidden, visible.
        bool display_blend=true;
        for(int index=0;index<drawings.Count;index++)
        {
            var drawing=drawings[index];
            var drawing_view=display.Drawings[index];
            display.Copies[index].Visible=drawing.DisplayBlend&&display_blend;display_blend=!drawing.DisplayBlend;
            // A null Texture falls back to _screenWhiteTexture.
            drawing_view.Texture=drawing.Texture??_screenWhiteTexture;
            drawing_view.Modulate=drawing.Tint;drawing_view.FlipH=drawing.FlipX;drawing_view.FlipV=drawing.FlipY;
            drawing_view.Position=drawing.Offset;drawing_view.Size=drawing.Size;drawing_view.Visible=true;
            // DisplayBlend takes precedence over Blend, and no blend at all leaves the material
            // null. _screenBlendMaterials must hold an entry for each of the three modes the check
            // allows.
            drawing_view.Material=drawing.DisplayBlend?DisplayBlendMaterial:
                drawing.Blend is {} blend?_screenBlendMaterials[blend]:null;
        }
        // Views left over from an earlier, larger show are hidden, not freed, so a later show can
        // use them again.
        for(int index=drawings.Count;index<display.Drawings.Count;index++)
        {display.Drawings[index].Visible=false;display.Copies[index].Visible=false;}
        return Godot.Error.Ok;
    }
    /// <summary>
    /// Shows an existing display again with its previous drawings, position and tint, and returns
    /// DoesNotExist for an unknown key.
    /// </summary>
    public Godot.Error ShowScreenQuads(string key)
    {
        if(!ScreenQuads.TryGetValue(key,out var display))return Godot.Error.DoesNotExist;
        display.Active=true;display.Control.Visible=true;return Godot.Error.Ok;
    }
    /// <summary>
    /// Hiding keeps the entry in ScreenQuads so the one-argument ShowScreenQuads can bring it back.
    /// An unknown key is ignored.
    /// </summary>
    public void HideScreenQuads(string key)
    {
        if(!ScreenQuads.TryGetValue(key,out var display))return;
        display.Active=false;display.Control.Visible=false;
    }
    public void CloseScreenQuads(string key)
    {
        // The entry is removed first, so later calls with this key return DoesNotExist or do
        // nothing. The control is queued for freeing, and the anchor is freed at once.
        if(!ScreenQuads.Remove(key,out var display))return;
        display.Control.Visible=false;display.Control.QueueFree();display.Anchor.Free();
    }
    /// <summary>
    /// Works only for screen-pinned displays. For example, a position of (100,50) plus (10,-5)
    /// gives (110,45).
    /// </summary>
    public Godot.Error MoveScreenQuads(string key,Godot.Vector2 delta)
    {
        if(!ScreenQuads.TryGetValue(key,out var display))return Godot.Error.DoesNotExist;
        if(!delta.IsFinite()||display.ScreenPosition==null)return Godot.Error.InvalidData;
        display.ScreenPosition=display.ScreenPosition.Value+delta;display.Control.Position=display.ScreenPosition.Value;
        return Godot.Error.Ok;
    }
    /// <summary>
    /// Works only for actor-anchored displays, whose ScreenPosition is null, and shifts the
    /// anchor's local Position after restoring presentation poses.
    /// </summary>
    public Godot.Error MoveScreenQuads(string key,Godot.Vector3 delta)
    {
        if(!ScreenQuads.TryGetValue(key,out var display))return Godot.Error.DoesNotExist;
        if(!delta.IsFinite()||display.ScreenPosition!=null)return Godot.Error.InvalidData;
        _presentation?.RestorePresentationPoses();_presentationDirty=true;display.Anchor.Position+=delta;
        return Godot.Error.Ok;
    }
    /// <summary>
    /// Replaces the whole control's Modulate, so all quads in the group are tinted together until
    /// the next full ShowScreenQuads resets it to white.
    /// </summary>
    public Godot.Error TintScreenQuads(string key,Godot.Color color)
    {
        if(!ScreenQuads.TryGetValue(key,out var display))return Godot.Error.DoesNotExist;
        if(!float.IsFinite(color.R)||!float.IsFinite(color.G)||!float.IsFinite(color.B)||
            !float.IsFinite(color.A))return Godot.Error.InvalidData;
        display.Control.Modulate=color;return Godot.Error.Ok;
    }
    /// <summary>
    /// Calling this again is harmless: an actor already registered returns Ok. An existing child
    /// named "Shadow" is reused as it is. Otherwise ShadowTexture must be set, or the call returns
    /// FileMissingDependencies.
    /// </summary>
    public Godot.Error PrepareActorShadow(string actorId)
    {
        if(!Actors.TryGetValue(actorId,out var actor))return Godot.Error.DoesNotExist;
        if(_actorShadows.ContainsKey(actorId))return Godot.Error.Ok;
        var shadow=actor.GetNodeOrNull<Godot.MeshInstance3D>("Shadow");
        if(shadow==null)
        {
            if(ShadowTexture==null)return Godot.Error.FileMissingDependencies;
            // The shader is built once and shared by every shadow created afterwards, so
            // ShadowsSubtractDisplay only counts at first build. One variant samples the screen
            // and subtracts the decal's red times the per-instance strength, clamped at zero. The
            // other uses blend_sub with the decal colour and alpha.
            _shadowShader??=new()
            {
                Code=ShadowsSubtractDisplay?DisplaySpace.WithFunctions(
                    "shader_type spatial;render_mode unshaded,depth_draw_never,cull_disabled,shadows_disabled;uniform sampler2D decal:filter_linear;uniform sampler2D screen:hint_screen_texture,filter_nearest;instance uniform float strength=1.0;void fragment(){vec4 d=texture(decal,UV);if(d.a<=0.0)discard;vec3 under=texture(screen,SCREEN_UV).rgb;vec3 shown=solderen_display_space?under:solderen_encode(under);ALBEDO=solderen_out(max(shown-vec3(d.r*strength),vec3(0.0)));}"):
                    "shader_type spatial;render_mode unshaded,blend_sub,depth_draw_never,cull_disabled;uniform sampler2D decal:filter_nearest;void fragment(){vec4 c=texture(decal,UV);ALBEDO=c.rgb;ALPHA=c.a;}"
            };
            // Each created shadow gets its own material around the shared shader.
            var material=new Godot.ShaderMaterial{Shader=_shadowShader};
            material.SetShaderParameter(ShadowDecalParameter,ShadowTexture);
            // The plane sits 0.005 above the actor origin, which is the same lift
            // PlaceActorShadows adds. It starts hidden until it is placed or made visible.
            shadow=new Godot.MeshInstance3D
            {
                Name="Shadow",
                Mesh=new Godot.PlaneMesh{Size=ShadowSize},
                Position=new(0.0f,0.005f,0.0f),
                MaterialOverride=material,
                Visible=false
            };
            actor.AddChild(shadow);
            // The new shadow is registered in _modelViews with its current basis and a false flag.
            _modelViews.Add((actorId,shadow,shadow.Basis,false));
        }
        _actorShadows.Add(actorId,shadow);
        return Godot.Error.Ok;
    }
    /// <summary>
    /// Setting TopLevel detaches the shadow from the actor's transform, and PlaceActorShadows then
    /// skips it. A hidden placement returns before the transform or strength is written. Only the
    /// origin of the transform is checked for finiteness.
    /// </summary>
    public Godot.Error PlaceActorShadow(string actorId,Godot.Transform3D transform,float strength,bool visible=true)
    {
        if(!_actorShadows.TryGetValue(actorId,out var shadow))return Godot.Error.Unconfigured;
        if(!transform.Origin.IsFinite()||!float.IsFinite(strength))return Godot.Error.InvalidParameter;
        shadow.TopLevel=true;shadow.Visible=visible;
        if(!visible)return Godot.Error.Ok;
        shadow.GlobalTransform=transform;
        // Strength is cached per shadow, so the instance parameter is written only on the first
        // call or when the value changes.
        if(!_shadowStrengths.TryGetValue(shadow,out float current)||current!=strength)
        {shadow.SetInstanceShaderParameter(ShadowStrengthParameter,strength);
            _shadowStrengths[shadow]=strength;}
        return Godot.Error.Ok;
    }
    /// <summary>
    /// Keeps each attached, visible shadow on the actor's walkmesh surface, in the actor's local
    /// space. For example, actor Y 2, surface Y 1 and scale Y 2 give (1-2)/2+0.005=-0.495. An actor
    /// with no walkmesh entry gets slot 0. An out-of-range slot, a failed surface lookup or a
    /// near-zero scale keeps 0.005.
    /// </summary>
    private void PlaceActorShadows()
    {
        foreach (var pair in _actorShadows)
        {
            var shadow = pair.Value;
            if (shadow.TopLevel || !shadow.Visible || !Actors.TryGetValue(pair.Key, out var actor)) continue;
            int walkmeshSlot = ActorWalkmeshes.GetValueOrDefault(pair.Key);
            float offset = 0.005f;
            if (walkmeshSlot >= 0 && walkmeshSlot < WalkmeshLayers.Length)
            {
                var surface = SurfacePosition(actor.Position, -1, WalkmeshLayers[walkmeshSlot]);
                float actorScaleY = actor.Scale.Y;
                if (surface.Ok && actorScaleY > 1e-6f)
                    offset = (surface.Position.Y - actor.Position.Y) / actorScaleY + 0.005f;
            }
            // Writes only on change, and also resets local X and Z to zero.
            if (shadow.Position.Y != offset) shadow.Position = new Godot.Vector3(0.0f, offset, 0.0f);
        }
    }
    /// <summary>
    /// Changes only visibility; a shadow made TopLevel by PlaceActorShadow stays detached.
    /// </summary>
    public Godot.Error SetActorShadowVisible(string actor,bool visible)
    {if(!_actorShadows.TryGetValue(actor,out var shadow))return Godot.Error.Unconfigured;
        shadow.Visible=visible;
        return Godot.Error.Ok;}
    /// <summary>
    /// An empty source clears the alias and brings back AABB-centre sorting with no offset.
    /// Otherwise the source must be another known actor, and a source that would lead back to this
    /// actor is rejected. For example, with B aliased to A, setting A to B walks from B, reaches A
    /// and returns InvalidParameter.
    /// </summary>
    public Godot.Error SetSpriteDepthSource(string actor,string source)
    {
        if(!CharacterSprites.TryGetValue(actor,out var sprite))return Godot.Error.DoesNotExist;
        if(source.Length==0)
        {if(_spriteDepthSources.Remove(actor))
            {
                // Clear the copied source plane's centre key with the alias.
                sprite.SortingOffset=0.0f;
                sprite.SortingUseAabbCenter=true;
            }
            return Godot.Error.Ok;}
        // The actor needs a character sprite, but the source only has to be in Actors.
        if(source==actor||!Actors.ContainsKey(source))return Godot.Error.DoesNotExist;
        var walk=source;
        while(_spriteDepthSources.TryGetValue(walk,out var next))
        {
            if(next==actor)return Godot.Error.InvalidParameter;
            walk=next;
        }
        _spriteDepthSources[actor]=source;
        // With AABB-centre sorting off, the SortingOffset from UpdateSpriteDepthSources is
        // measured against the sprite's origin.
        sprite.SortingUseAabbCenter=false;
        UpdateSpriteDepthSources();
        return Godot.Error.Ok;
    }
    public bool TryGetSpriteDepthSource(string actor,out string source)=>_spriteDepthSources.TryGetValue(actor,out source);
    /// <summary>
    /// The key of a point is its depth along the camera's forward axis for an orthogonal camera, or
    /// its distance from the camera otherwise. Each aliased sprite's offset becomes its own origin
    /// key minus its source's key. For example, 10 minus 7 gives 3.
    /// </summary>
    private void UpdateSpriteDepthSources()
    {
        if(_spriteDepthSources.Count==0)return;
        var camera=_presentation?.SamplePresentationPose(Camera).Transform??Camera.GlobalTransform;
        bool orthogonal=Camera.Projection==Godot.Camera3D.ProjectionType.Orthogonal;
        var forward=-camera.Basis.Z.Normalized();
        float Key(Godot.Vector3 point)=>orthogonal?forward.Dot(point-camera.Origin):
            camera.Origin.DistanceTo(point);
        Godot.Transform3D Pose(Godot.Node3D node)=>_presentation?.SamplePresentationPose(node).Transform??node.GlobalTransform;
        // A non-sprite actor uses its pose origin, and an unknown id gives NaN. An aliased sprite
        // follows its chain. A sprite without AABB sorting uses its origin minus its offset. Any
        // other sprite uses its bounds, taking CustomAabb when its size is not zero and growing
        // the bounds by ExtraCullMargin. The bounds give the corner toward the camera when
        // orthogonal, or the centre otherwise.
        float SourceKey(string id,int remaining)
        {
            if(!CharacterSprites.TryGetValue(id,out var sprite))
            return Actors.TryGetValue(id,out var actor)?Key(Pose(actor).Origin):float.NaN;
            Godot.Transform3D sprite_pose=Pose(sprite);
            // Chained aliases use the source's visible key, not its anchor.
            if(_spriteDepthSources.TryGetValue(id,out var next))
            {
                // remaining limits how deep the recursion goes; when it runs out or the chain
                // yields NaN, the sprite's own origin is used.
                float chained=remaining>0?SourceKey(next,remaining-1):float.NaN;
                return float.IsFinite(chained)?chained:Key(sprite_pose.Origin);
            }
            if(!sprite.SortingUseAabbCenter)return Key(sprite_pose.Origin)-sprite.SortingOffset;
            var bounds=sprite.CustomAabb.Size!=Vector3.Zero?sprite.CustomAabb:sprite.GetAabb();
            if(sprite.ExtraCullMargin>0.0f)bounds=bounds.Grow(sprite.ExtraCullMargin);
            bounds=sprite_pose*bounds;
            return Key(orthogonal?bounds.GetSupport(-forward):bounds.GetCenter())-sprite.SortingOffset;
        }
        foreach(var (id,source)in _spriteDepthSources)
            if(CharacterSprites.TryGetValue(id,out var sprite))
            {
                float target=SourceKey(source,_spriteDepthSources.Count);
                // A non-finite source key sets the offset to 0.
                sprite.SortingOffset=float.IsFinite(target)?Key(Pose(sprite).Origin)-target:0.0f;
            }
    }
    /// <summary>
    /// Returns false only for an unknown actor. A sprite actor with a state reports that state. Any
    /// other actor reports its node scale and rotation, unless the first primary ModelInstance in
    /// _modelViews overrides them.
    /// </summary>
    public bool TryGetActorAppearance(string actor,out ActorAppearance appearance)
    {
        appearance=default;
        if(!Actors.TryGetValue(actor,out var node))return false;
        if(CharacterSprites.ContainsKey(actor)&&SpriteStates.TryGetValue(actor,out var state))
        appearance=new ActorAppearance(
            state.MirroredTransform,state.DirectionMirror,state.Scale,new(state.Tilt.X,state.Tilt.Y,state.Angle));
        else
        {
            appearance=new ActorAppearance(false,false,node.Scale,node.Rotation);
            foreach(var entry in _modelViews)
            if(entry.Actor==actor&&entry.Primary&&entry.Node is ModelInstance model)
            {
                // Mirrored fills both mirror flags, and DrawingScale is used once the model's
                // appearance is prepared.
                appearance=new ActorAppearance(model.Mirrored,model.Mirrored,
                    model.AppearancePrepared?model.DrawingScale:model.Scale,model.Angles);
                break;
            }
        }
        return true;
    }
    public Godot.Error PrepareSpriteStyles(string actorId)=>
        PrepareSpriteStyles(actorId,null);
    /// <summary>Prepares styles; with <paramref name="anchorBias"/> their shaders use that bias.</summary>
    public Godot.Error PrepareSpriteStyles(string actorId,float? anchorBias)
    {
        if(!Actors.ContainsKey(actorId))return Godot.Error.DoesNotExist;
        SpriteTints.EnsureCapacity(Actors.Count);ActorSpriteMirrors.EnsureCapacity(Actors.Count);
        ActorHeadings.EnsureCapacity(Actors.Count);ActorTimeScales.EnsureCapacity(Actors.Count);
        _stoppedVisualActors.EnsureCapacity(Actors.Count);_presentationSnaps.EnsureCapacity(Actors.Count);
        ActorForcedAnimations.EnsureCapacity(Actors.Count);
        if(!SpriteTints.ContainsKey(actorId))SpriteTints.Add(actorId,new SpriteTint());
        foreach(var key in SpriteBlendNames)
        {
            string shader_key=anchorBias.HasValue?SpriteAnchoredShaderKeys[key]:key;
            if(!SpriteShaders.TryGetValue(shader_key,out var shader))
                SpriteShaders[shader_key]=shader=new()
                {Code=SpriteShaderCode(key,false,anchored:anchorBias.HasValue)};
            if(!_spriteMaterials.TryGetValue((actorId,key),out var material))
            {
                material=new ShaderMaterial{Shader=shader};
                // The highlight gain is set only when the material is created.
                if(key=="add")material.SetShaderParameter(AdditiveHighlightParameter,_additiveHighlightGain);
                _spriteMaterials.Add((actorId,key),material);
            }
            else if((object)material.Shader!=(object)shader)material.Shader=shader;
            if(anchorBias.HasValue)
            {float bias=anchorBias.Value;material.SetShaderParameter(SpriteAnchorDepthBiasParameter,bias);}
        }
        return Godot.Error.Ok;
    }
    /// <summary>
    /// "add" gives blend_add with linear filtering and the additive uniform and fragment,
    /// "subtract" gives blend_sub, and any other value gives blend_mix. A layer shader takes
    /// precedence over an anchored one. Both give the whole quad the depth of one point, shifted by
    /// a bias in view space. The fragment discards above clip_height for side 1 and below it for
    /// side 2, where second_tint is used.
    /// </summary>
    private static string SpriteShaderCode(string blend,bool layer,bool anchored=false)
    {
        string mode=blend=="add"?"blend_add":blend=="subtract"?"blend_sub":"blend_mix";
        return DisplaySpace.WithFunctions("shader_type spatial;render_mode unshaded,cull_disabled,depth_draw_never," + mode +
            ";uniform sampler2D picture:source_color,repeat_disable," + (blend == "add"
            ? "filter_linear;" : "filter_nearest;") + (blend=="add"?AdditiveHighlightUniform:"") +
            "uniform int clip_side=0;uniform float clip_height=0.0;uniform vec2 clip_frame=vec2(0.0);uniform vec4 tint:source_color=vec4(1.0);uniform vec4 second_tint:source_color=vec4(1.0);" +
            "uniform bool tint_bypass=false;uniform vec2 pivot=vec2(0.0);" +
            "uniform vec3 scale_sign=vec3(1.0);uniform bool world_space=false;uniform bool scale_before_rotation=false;uniform float repeat_x=1.0;uniform float strip_width=0.0;uniform float strip_center=0.0;uniform float strip_phase=0.0;uniform float angle=0.0;uniform vec2 tilt=vec2(0.0);" +
            (layer?"uniform vec3 depth_anchor=vec3(0.0);uniform float depth_bias=0.0;":
                anchored?"uniform float anchor_depth_bias=0.0;":"") +
            "void vertex(){VERTEX.x=(VERTEX.x-strip_center)*repeat_x+strip_center+(repeat_x/2.0-1.0)*strip_width+strip_phase;UV.x*=repeat_x;vec3 stretch=vec3(length(MODEL_MATRIX[0].xyz),length(MODEL_MATRIX[1].xyz),length(MODEL_MATRIX[2].xyz));VERTEX.xy-=pivot;if(scale_before_rotation){VERTEX*=stretch*scale_sign;}VERTEX.xy=mat2(vec2(cos(angle),sin(angle)),vec2(-sin(angle),cos(angle)))*VERTEX.xy;VERTEX.xz=vec2(cos(tilt.y)*VERTEX.x+sin(tilt.y)*VERTEX.z,-sin(tilt.y)*VERTEX.x+cos(tilt.y)*VERTEX.z);VERTEX.yz=mat2(vec2(cos(tilt.x),sin(tilt.x)),vec2(-sin(tilt.x),cos(tilt.x)))*VERTEX.yz;VERTEX.xy+=pivot*(scale_before_rotation?stretch.xy:vec2(1.0));if(!scale_before_rotation)VERTEX*=scale_sign;if(scale_before_rotation){MODELVIEW_MATRIX=VIEW_MATRIX*mat4((world_space?MODEL_MATRIX[0]/max(stretch.x,0.000001):INV_VIEW_MATRIX[0]),(world_space?MODEL_MATRIX[1]/max(stretch.y,0.000001):INV_VIEW_MATRIX[1]),(world_space?MODEL_MATRIX[2]/max(stretch.z,0.000001):INV_VIEW_MATRIX[2]),MODEL_MATRIX[3]);}else if(!world_space)MODELVIEW_MATRIX=VIEW_MATRIX*mat4(INV_VIEW_MATRIX[0]*length(MODEL_MATRIX[0].xyz),INV_VIEW_MATRIX[1]*length(MODEL_MATRIX[1].xyz),INV_VIEW_MATRIX[2]*length(MODEL_MATRIX[2].xyz),MODEL_MATRIX[3]);" +
            (layer?"vec4 depth_point=VIEW_MATRIX*vec4((MODEL_MATRIX*vec4(depth_anchor,1.0)).xyz,1.0);depth_point.z+=depth_bias;vec4 depth_clip=PROJECTION_MATRIX*depth_point;POSITION=PROJECTION_MATRIX*MODELVIEW_MATRIX*vec4(VERTEX,1.0);POSITION.z=depth_clip.z/depth_clip.w*POSITION.w;":
                anchored?"vec4 anchor_point=VIEW_MATRIX*vec4(MODEL_MATRIX[3].xyz,1.0);anchor_point.z+=anchor_depth_bias;vec4 anchor_clip=PROJECTION_MATRIX*anchor_point;POSITION=PROJECTION_MATRIX*MODELVIEW_MATRIX*vec4(VERTEX,1.0);POSITION.z=anchor_clip.z/anchor_clip.w*POSITION.w;":"") +
            "}void fragment(){float source_y=clip_frame.x+UV.y*clip_frame.y;if((clip_side==1 && source_y>clip_height)||(clip_side>=2 && source_y<clip_height))discard;vec4 c=texture(picture,vec2(repeat_x>1.0?fract(UV.x):UV.x,UV.y));c.rgb=solderen_in(c.rgb);c*=vec4(tint_bypass?vec3(1.0):solderen_in(clip_side>=2?second_tint.rgb:tint.rgb),tint.a);" +
            (blend == "add" ? AdditiveHighlightFragment : "ALBEDO=c.rgb;") + "ALPHA=c.a;}");
    }
    /// <summary>
    /// side must be 0 to 2 and the actor must already have a clip entry. For an actor without a
    /// sprite the clip is only stored. For a sprite, the clipped style is applied and the frame
    /// refreshed on success.
    /// </summary>
    public Godot.Error SetSpriteClip(string actor,int side,float height)
    {
        if(!float.IsFinite(height)||side<0||side>2)return Godot.Error.InvalidParameter;
        if(!_spriteClips.ContainsKey(actor))return Godot.Error.DoesNotExist;
        _spriteClips[actor]=(side,height);
        if(!CharacterSprites.ContainsKey(actor))return Godot.Error.Ok;
        var error=ApplySpriteStyle(actor,ClippedSpriteStyle);
        if(error==Godot.Error.Ok)CharacterFrameChanged(actor);
        return error;
    }
    /// <summary>
    /// The scale is uniform. The node gets its absolute value and the shader gets the sign, so -2
    /// gives scale (2,2,2) and sign (-1,-1,-1), and 0 gives sign 0. An actor without a sprite
    /// returns Ok with no change.
    /// </summary>
    public Godot.Error SetSpriteVisualScale(string actor,float value)
    {
        if(!float.IsFinite(value))return Godot.Error.InvalidParameter;
        if(!Actors.ContainsKey(actor))return Godot.Error.DoesNotExist;
        if(!CharacterSprites.TryGetValue(actor,out var sprite))return Godot.Error.Ok;
        if(!SpriteStates.TryGetValue(actor,out var state))return Godot.Error.Unconfigured;
        _presentation?.RestorePresentationPoses();_presentationDirty=true;
        state.Scale=Vector3.One*value;
        sprite.Scale=state.Scale.Abs();
        state.Material?.SetShaderParameter(SpriteScaleSignParameter,
            new Vector3(System.Math.Sign(state.Scale.X),System.Math.Sign(state.Scale.Y),System.Math.Sign(state.Scale.Z)));
        return Godot.Error.Ok;
    }
}
