/*
 * Drives per-actor motion in the 3D field scene and swaps rebuilt meshes in for prepared models.
 * SetActorMotion merges a partial update into an actor's stored velocity, acceleration and
 * destination. It derives velocities for straight moves, steering and ballistic arcs, and writes
 * nothing until every check passes. AdvanceActorMotion then integrates that state one fixed tick
 * at a time at PresentationHz, bouncing grounded actors off their walkmesh. Motion states sit in a
 * pool (_actorMotionStates) and are activated by an entry in ActorMotion, so a reset actor reuses
 * its object, while polar placement overrides integration by pinning the actor at an offset from
 * its destination.
 */
using Godot;
using System;
using System.Collections.Generic;
namespace CalnoDex.World
{
    /// <summary>Prepared 3D field presentation backed by generic surfaceful collision state.</summary>
    public partial class FieldScene : Node3D, IFieldPresentation
    {
        /// <summary>
        /// Copies the material at each surface index from the model's current mesh, so that mesh
        /// must have at least as many surfaces as are passed in. The rebuilt mesh then replaces the
        /// model through ShowRounded.
        /// </summary>
        Error CommitRounded(int model,string key,SurfaceArrays[] surfaces)
        {
            var source=ModelMeshes[model]; var materials=new Material[surfaces.Length];
            for(int i=0;i<surfaces.Length;i++) materials[i]=source.SurfaceGetMaterial(i);
            return ShowRounded(model,key,RoundedMesh(surfaces,materials));
        }
        static ArrayMesh RoundedMesh(SurfaceArrays[] surfaces,Material[] materials)
        {
            // Builds one triangle surface per SurfaceArrays entry, so surface indices stay aligned
            // with the materials array.
            var rounded=new ArrayMesh();
            for(int surface=0;surface<surfaces.Length;surface++){
                // The array must have one slot per ArrayType up to Max, because
                // AddSurfaceFromArrays reads each kind of data by its slot index; slots left unset
                // stay empty.
                using var arrays=new Godot.Collections.Array(); arrays.Resize((int)Mesh.ArrayType.Max);
                arrays[(int)Mesh.ArrayType.Vertex]=surfaces[surface].Vertices; arrays[(int)Mesh.ArrayType.Normal]=surfaces[surface].Normals;
                arrays[(int)Mesh.ArrayType.TexUV]=surfaces[surface].Uvs; arrays[(int)Mesh.ArrayType.Color]=surfaces[surface].Colors;
                if(surfaces[surface].Lights!=null) arrays[(int)Mesh.ArrayType.Custom0]=surfaces[surface].Lights;
                // Custom0 carries the light values as three floats per vertex; without lights the
                // format mask starts at zero and no custom channel is declared.
                long format=surfaces[surface].Lights==null?0:(long)Mesh.ArrayCustomFormat.RgbFloat<<(int)Mesh.ArrayFormat.FormatCustom0Shift;
                // Order holds 12 floats per vertex, split into three RGBA channels Custom1 to
                // Custom3. For vertex 1 of a 24-float Order, floats 12–15 go to Custom1 entries
                // 4–7, 16–19 go to Custom2 and 20–23 go to Custom3. Each channel is a third of
                // Order's length and is declared RgbaFloat in the mask.
                if(surfaces[surface].Order!=null){ var transposed=new[]{new float[surfaces[surface].Order.Length/3],new float[surfaces[surface].Order.Length/3],new float[surfaces[surface].Order.Length/3]}; for(int i=0;i<surfaces[surface].Order.Length/12;i++)for(int j=0;j<12;j++)transposed[j/4][i*4+j%4]=surfaces[surface].Order[i*12+j]; arrays[(int)Mesh.ArrayType.Custom1]=transposed[0]; arrays[(int)Mesh.ArrayType.Custom2]=transposed[1]; arrays[(int)Mesh.ArrayType.Custom3]=transposed[2]; format|=(long)Mesh.ArrayCustomFormat.RgbaFloat<<(int)Mesh.ArrayFormat.FormatCustom1Shift|(long)Mesh.ArrayCustomFormat.RgbaFloat<<(int)Mesh.ArrayFormat.FormatCustom2Shift|(long)Mesh.ArrayCustomFormat.RgbaFloat<<(int)Mesh.ArrayFormat.FormatCustom3Shift; }
                // The custom-format bits assembled above are passed as this surface's format
                // flags.
                rounded.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles,arrays,null,null,(Mesh.ArrayFormat)format);
                rounded.SurfaceSetMaterial(surface,materials[surface]);
            }
            return rounded;
        }
        Error ShowRounded(int model,string key,ArrayMesh rounded)
        {
            // previous is the rounded mesh last shown for this model, or a default with no mesh on
            // the first call.
            _roundedModels.TryGetValue(model,out var previous);
            var source=ModelMeshes[model];
            // Only surfaces carrying Custom0 light data have their light-normal registration
            // carried over. The lookup is keyed by the original source mesh and surface index, and
            // an entry without a material means nothing matched, so registration is skipped.
            for(int surface=0;surface<rounded.GetSurfaceCount();surface++)if(((long)rounded.SurfaceGetFormat(surface)&(long)Mesh.ArrayFormat.FormatCustom0)!=0){
                    var entry=_lightNormalSurfaces.Find(light=>ReferenceEquals(light.Mesh,source)&&light.Surface==surface);
                    if(entry.Material!=null) RegisterLightNormals(rounded,surface,entry.Material,entry.Actor);
                }
            // Primary views that still show either the source mesh or the previous rounded mesh
            // switch to the new one, after their depth-cue and ordering resources are released.
            foreach(var view in _modelViews)if(view.Primary&&view.Node is MeshInstance3D mesh&&(ReferenceEquals(mesh.Mesh,source)||(previous.Mesh!=null&&ReferenceEquals(mesh.Mesh,previous.Mesh)))){ReleaseDepthCue(mesh);ReleaseOrdering(mesh);mesh.Mesh=rounded;}
            _roundedModels[model]=(rounded,key);
            // Old registrations are dropped only after the new ones were added, and they are
            // matched to the previous mesh by reference, so the new mesh's entries stay.
            if(previous.Mesh!=null)_lightNormalSurfaces.RemoveAll(entry=>ReferenceEquals(entry.Mesh,previous.Mesh));
            // Disposal comes last, once primary views no longer reference the previous mesh.
            previous.Mesh?.Dispose();return Error.Ok;
        }
        /// <summary>Apply distance-derived capture scaling to an instantiated model view.</summary>
        public Error SetModelScreenScale(string actor,in ModelScreenScale settings)
        {
            // Checks run in order, so invalid settings are reported before an unknown actor, and
            // an unknown actor before a missing presentation.
            if(!settings.IsValid) return Error.InvalidData;
            if(!Actors.ContainsKey(actor)) return Error.DoesNotExist;
            if(_presentation==null) return Error.Unavailable;
            Node3D view=null;Transform3D restTransform;
            // Only the actor's first primary view is scaled.
            foreach(var candidate in _modelViews)if(candidate.Actor==actor&&candidate.Primary){view=candidate.Node;break;}
            if(view==null) return Error.DoesNotExist;
            // On repeat calls the rest transform stays the one captured the first time, not the
            // view's current transform, so clearing restores the pre-scaling pose even if the view
            // has moved since.
            restTransform=ModelScreenScales.TryGetValue(actor,out var previous)?previous.Base:view.Transform;
            // This only stores the settings together with the view and its rest transform; the
            // view's transform is not changed here.
            ModelScreenScales[actor]=(settings.PixelsPerUnit,settings.ReferenceSize,settings.DepthQuantum,settings.FocalQuantum,settings.InverseQuantum,settings.ScaleQuantum,restTransform,view);return Error.Ok;
        }
        /// <summary>Return an instantiated model view to its prepared transform.</summary>
        public Error ClearModelScreenScale(string actor)
        {
            if(!Actors.ContainsKey(actor)) return Error.DoesNotExist;
            // Item8 is the stored view. Clearing an actor that has no scaling still succeeds.
            if(ModelScreenScales.Remove(actor,out var previous)){previous.Item8.Transform=previous.Base;}
            return Error.Ok;
        }
        /// <summary>Create source state before a cache timestamp can retime the actor.</summary>
        public Error PrepareActorMotion(string actorId)
        {
            if(!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
            // Creating a pooled state here does not activate motion, and repeat calls add nothing.
            if(!_actorMotionStates.ContainsKey(actorId))_actorMotionStates.Add(actorId,new ActorMotionState());
            // Sizing ActorMotion to the pool ahead of time lets later activations add entries
            // without growing the map.
            ActorMotion.EnsureCapacity(_actorMotionStates.Count);
            return Error.Ok;
        }
        /// <summary>Advance actor motion exactly like the source field's fixed ticks under presentation smoothing.</summary>
        public Error AdvanceActorMotion(string id,int ticks)
        {
            // Casting to uint turns negative counts into huge values, so this single comparison
            // limits ticks to 0..255.
            if((uint)ticks>255)return Error.InvalidParameter;
            if(!Actors.ContainsKey(id)) return Error.DoesNotExist;
            // An actor with no active motion is left untouched and still reports success.
            if(!ActorMotion.TryGetValue(id,out var motion)) return Error.Ok;
            _presentation?.RestorePresentationPoses();
            _presentationDirty=true;
            // Polar placement sets the position outright, so ticks are ignored and velocity is not
            // integrated.
            if(motion.Polar!=null){PlacePolar(id,motion);return Error.Ok;}
            for(int tick=0;tick<ticks;tick++){
                var velocity=motion.Velocity;
                var acceleration=motion.Acceleration;
                bool semiImplicit=motion.Integration==MotionIntegration.SemiImplicit;
                // Semi-implicit integration applies acceleration before moving, explicit after.
                // With PresentationHz 60, velocity 0 and acceleration −6 on Y, a semi-implicit
                // first tick moves −0.1/60, while an explicit first tick does not move.
                if(semiImplicit) velocity+=acceleration/(float)PresentationHz;
                // Local velocities are turned about the vertical axis by the actor's current
                // heading plus its offset on every tick, so a heading change mid-motion bends the
                // path; an actor with no heading uses 0.
                var next=motion.Local?velocity.Rotated(Vector3.Up,ActorHeadings.GetValueOrDefault(id)+motion.HeadingOffset):velocity;
                Actors[id].Position += next / (float)PresentationHz;
                bool landed=false;
                // Ground collision runs only for actors whose physics marks them grounded and only
                // when a walkmesh exists; an actor with no walkmesh entry uses layer 0.
                if(ActorPhysics.TryGetValue(id,out var physics)&&physics.Ground&&WalkmeshLayers.Length>0){
                    var surface=WalkmeshLayers[ActorWalkmeshes.GetValueOrDefault(id)];
                    var hit=SurfacePosition(Actors[id].Position,movement:null,layer:surface);
                    // Reaching or passing below the surface snaps the actor onto it; a failed
                    // projection leaves the position alone.
                    if(hit.Ok&&Actors[id].Position.Y<=hit.Position.Y){
                        var landing=Actors[id].Position;landing.Y=hit.Position.Y;Actors[id].Position=landing;
                        // Only a falling or vertically still actor bounces. The rebound is scaled
                        // by Restitution and set to zero when smaller than one tick of gravity.
                        // With PresentationHz 60, gravity −9.8 and restitution 0.5, a velocity of
                        // −2 rebounds to 1, but −0.2 gives 0.1, below 0.163, so the actor settles.
                        if(velocity.Y<=0.0f){velocity.Y=-velocity.Y*physics.Restitution;if(velocity.Y<Math.Abs(acceleration.Y)/(float)PresentationHz)velocity.Y=0.0f;landed=true;}
                    }
                }
                // On a landing tick explicit integration skips acceleration, so a settled actor
                // keeps zero vertical velocity.
                if(!semiImplicit&&!landed) velocity+=acceleration/(float)PresentationHz;
                // Advancing never changes acceleration; only velocity and position carry forward.
                motion.Velocity=velocity;
            }
            return Error.Ok;
        }
        /// <summary>Discard one actor's motion state.</summary>
        public Error ResetActorMotion(string actorId)
        {
            if(!Actors.ContainsKey(actorId))return Error.DoesNotExist;
            // Only the active entry is removed. The pooled state object remains and is reset when
            // SetActorMotion or SetActorPolarPlacement activates it again.
            ActorMotion.Remove(actorId);
            return Error.Ok;
        }
        /// <summary>Assign per-actor prepared-unit velocity to an actor.</summary>
        public Error SetActorMotion(string actorId,in ActorMotionUpdate update)
        {
            if(!Actors.TryGetValue(actorId,out var actor))return Error.DoesNotExist;
            // Ticks must be at least 1 because it divides the distance for destination moves.
            // Destination and DestinationFromActor are mutually exclusive, and Integration must be
            // one of the two known modes.
            if(update.Ticks<1||!float.IsFinite(update.PositionQuantum)||update.PositionQuantum<0.0f||(update.Integration.HasValue&&update.Integration.Value!=MotionIntegration.SemiImplicit&&update.Integration.Value!=MotionIntegration.Explicit)||update.Destination!=null&&update.DestinationFromActor!=null||update.Destination?.IsFinite()==false||update.DestinationOffset?.IsFinite()==false||update.VelocityRotation?.IsFinite()==false||update.DestinationY!=null&&!float.IsFinite(update.DestinationY.Value)||update.HeadingOffset!=null&&!float.IsFinite(update.HeadingOffset.Value))return Error.InvalidParameter;
            _presentation?.RestorePresentationPoses();
            // Fields the update leaves unset keep the actor's current motion values. With no
            // active motion, they start from zero, world space, no heading offset and
            // semi-implicit integration.
            ActorMotion.TryGetValue(actorId,out var previous);
            var velocity=previous?.Velocity??Vector3.Zero; var acceleration=previous?.Acceleration??Vector3.Zero;
            var angularVelocity=previous?.AngularVelocity??Vector3.Zero; var angularAcceleration=previous?.AngularAcceleration??Vector3.Zero;
            bool local=previous?.Local??false; float headingOffset=previous?.HeadingOffset??0.0f; var integration=previous?.Integration??MotionIntegration.SemiImplicit;
            Vector3? destination=previous?.Destination;
            // Copying from another actor also takes its local flag and heading offset. A source
            // actor with no active motion gives zero velocity, while local and offset stay as they
            // were.
            if(update.VelocityFromActor!=null){if(!Actors.ContainsKey(update.VelocityFromActor))return Error.DoesNotExist;if(ActorMotion.TryGetValue(update.VelocityFromActor,out var source)){velocity=source.Velocity;local=source.Local;headingOffset=source.HeadingOffset;}else velocity=Vector3.Zero;}
            // Per-component overrides come first, then VelocityScale, then VelocityDelta, then
            // VelocityRotation. For example, a previous velocity of (2,0,0) with no X override,
            // scale 3 and X delta 1 gives (7,0,0).
            velocity=new(update.Velocity.X??velocity.X,update.Velocity.Y??velocity.Y,update.Velocity.Z??velocity.Z);
            acceleration=new(update.Acceleration.X??acceleration.X,update.Acceleration.Y??acceleration.Y,update.Acceleration.Z??acceleration.Z);
            angularVelocity=new(update.AngularVelocity.X??angularVelocity.X,update.AngularVelocity.Y??angularVelocity.Y,update.AngularVelocity.Z??angularVelocity.Z);
            angularAcceleration=new(update.AngularAcceleration.X??angularAcceleration.X,update.AngularAcceleration.Y??angularAcceleration.Y,update.AngularAcceleration.Z??angularAcceleration.Z);
            if(update.VelocityScale!=null){if(!float.IsFinite(update.VelocityScale.Value))return Error.InvalidParameter;velocity*=update.VelocityScale.Value;}
            velocity+=new Vector3(update.VelocityDelta.X??0.0f,update.VelocityDelta.Y??0.0f,update.VelocityDelta.Z??0.0f);
            acceleration+=new Vector3(update.AccelerationDelta.X??0.0f,update.AccelerationDelta.Y??0.0f,update.AccelerationDelta.Z??0.0f);
            if(update.VelocityRotation!=null)velocity=Basis.FromEuler(update.VelocityRotation.Value,EulerOrder.Yxz)*velocity;
            // start is the actor's current position. Only the ballistic branch without a speed
            // changes it, and it becomes the actor's position on commit.
            local=update.Local??local;integration=update.Integration??integration;headingOffset=update.HeadingOffset??headingOffset;var start=actor.Position;
            if(update.DestinationFromActor!=null||update.Destination!=null){
                // DestinationY overrides only the height of whichever destination was chosen.
                Vector3 configured;if(update.DestinationFromActor!=null){if(!Actors.TryGetValue(update.DestinationFromActor,out var target))return Error.DoesNotExist;configured=target.Position;}else configured=update.Destination.Value;if(update.DestinationY!=null)configured.Y=update.DestinationY.Value;
                // MirrorDestinationX flips the offset's X while the actor's sprite is mirrored,
                // and it requires the actor to have a character sprite.
                if(update.DestinationOffset!=null){var offset=update.DestinationOffset.Value;if(update.MirrorDestinationX){if(!CharacterSprites.ContainsKey(actorId))return Error.DoesNotExist;if(SpriteStates.GetValueOrDefault(actorId)?.MirroredTransform==true)offset.X=-offset.X;}configured+=offset;}
                // Capture snaps to the PositionQuantum grid, flooring X and Z but ceiling Y: with
                // quantum 0.5, (1.3, 1.2, −0.2) becomes (1.0, 1.5, −0.5).
                if(update.CaptureDestination&&update.PositionQuantum>0.0f){float captureQuantum=update.PositionQuantum;configured=new Vector3(Mathf.Floor(configured.X/captureQuantum),Mathf.Ceil(configured.Y/captureQuantum),Mathf.Floor(configured.Z/captureQuantum))*captureQuantum;}
                destination=configured;
                // A plain destination move sets a velocity that covers the distance in Ticks
                // ticks, ignoring acceleration: 3 units over 30 ticks at PresentationHz 60 gives 6
                // units per second. For local motion, the velocity is rotated back by the heading
                // so that AdvanceActorMotion's forward rotation recovers it.
                if(!update.CaptureDestination&&!update.Ballistic){velocity=(configured-start)*(float)PresentationHz/update.Ticks;if(local)velocity=velocity.Rotated(Vector3.Up,-ActorHeadings.GetValueOrDefault(actorId)-headingOffset);}
            }
            // May use a destination kept from an earlier call. Both ends get the same grid
            // snapping as capture before the direction is taken, and the resulting velocity is in
            // world space.
            if(update.SpeedTowardDestination!=null){if(!float.IsFinite(update.SpeedTowardDestination.Value)||destination==null)return Error.InvalidParameter;Vector3 target=destination.Value,source=start;if(update.PositionQuantum>0.0f){float postureQuantum=update.PositionQuantum;target=new Vector3(Mathf.Floor(target.X/postureQuantum),Mathf.Ceil(target.Y/postureQuantum),Mathf.Floor(target.Z/postureQuantum))*postureQuantum;source=new Vector3(Mathf.Floor(start.X/postureQuantum),Mathf.Ceil(start.Y/postureQuantum),Mathf.Floor(start.Z/postureQuantum))*postureQuantum;}velocity=(target-source).Normalized()*update.SpeedTowardDestination.Value;local=false;}
            // Turns the current velocity toward the destination by at most SteeringRadians, in yaw
            // (about Y, from +X toward +Z) and in pitch, keeping the floored speed. The wrapped
            // difference picks the shorter turn: turning yaw 3.0 toward −3.0 gives a difference of
            // about −0.28, which a limit of 0.25 clamps to −0.25, so yaw becomes 3.25 across ±π
            // rather than swinging back through 0.
            if(update.SteeringRadians!=null){if(destination==null||!float.IsFinite(update.SteeringRadians.Value)||update.SteeringRadians.Value<0.0f||!float.IsFinite(update.SteeringVelocityQuantum)||update.SteeringVelocityQuantum<0.0f||!float.IsFinite(update.SteeringAngleQuantum)||update.SteeringAngleQuantum<0.0f)return Error.InvalidParameter;if(local)velocity=velocity.Rotated(Vector3.Up,ActorHeadings.GetValueOrDefault(actorId)+headingOffset);Vector3 target=destination.Value,source=start;float positionQuantum=update.PositionQuantum;if(positionQuantum>0.0f){target=new Vector3(Mathf.Floor(target.X/positionQuantum)*positionQuantum,Mathf.Ceil(target.Y/positionQuantum)*positionQuantum,Mathf.Floor(target.Z/positionQuantum)*positionQuantum);source=new Vector3(Mathf.Floor(source.X/positionQuantum)*positionQuantum,Mathf.Ceil(source.Y/positionQuantum)*positionQuantum,Mathf.Floor(source.Z/positionQuantum)*positionQuantum);}float velocityQuantum=update.SteeringVelocityQuantum,angleQuantum=update.SteeringAngleQuantum;if(velocityQuantum>0.0f)velocity=new Vector3(Mathf.Floor(velocity.X/velocityQuantum)*velocityQuantum,Mathf.Ceil(velocity.Y/velocityQuantum)*velocityQuantum,Mathf.Floor(velocity.Z/velocityQuantum)*velocityQuantum);Vector3 line=target-source;float speed=velocity.Length();if(velocityQuantum>0.0f)speed=Mathf.Floor(speed/velocityQuantum)*velocityQuantum;float targetYaw=Mathf.Atan2(line.Z,line.X),targetPitch=Mathf.Atan2(line.Y,new Vector2(line.X,line.Z).Length());float yaw=Mathf.Atan2(velocity.Z,velocity.X),pitch=Mathf.Atan2(velocity.Y,new Vector2(velocity.X,velocity.Z).Length());if(angleQuantum>0.0f){yaw=Mathf.Round(yaw/angleQuantum)*angleQuantum;pitch=Mathf.Round(pitch/angleQuantum)*angleQuantum;targetYaw=Mathf.Round(targetYaw/angleQuantum)*angleQuantum;targetPitch=Mathf.Round(targetPitch/angleQuantum)*angleQuantum;}yaw-=Math.Clamp(Mathf.Wrap(yaw-targetYaw,-Mathf.Pi,Mathf.Pi),-update.SteeringRadians.Value,update.SteeringRadians.Value);pitch-=Math.Clamp(Mathf.Wrap(pitch-targetPitch,-Mathf.Pi,Mathf.Pi),-update.SteeringRadians.Value,update.SteeringRadians.Value);velocity=new(Mathf.Cos(pitch)*Mathf.Cos(yaw)*speed,Mathf.Sin(pitch)*speed,Mathf.Cos(pitch)*Mathf.Sin(yaw)*speed);if(velocityQuantum>0.0f)velocity=new Vector3(Mathf.Floor(velocity.X/velocityQuantum)*velocityQuantum,Mathf.Ceil(velocity.Y/velocityQuantum)*velocityQuantum,Mathf.Floor(velocity.Z/velocityQuantum)*velocityQuantum);local=false;}
            // With BallisticSpeed, flight time is horizontal distance over speed, and vertical
            // velocity solves y = v·t + a·t²/2: distance 10 at speed 5 gives 2 s, and with no rise
            // and gravity −10, vertical velocity is 10. Without a speed, flight time is the whole
            // ticks an upward launch needs to fall back to its height, trunc(−2·vy·Hz/ay): vy 5
            // and ay −10 at 60 Hz give 60 ticks, or 1 s. GroundDestination lifts the end onto
            // walkmesh layer 0.
            if(update.Ballistic){if(update.BallisticSpeed!=null){if(destination==null||!float.IsFinite(update.BallisticSpeed.Value)||update.BallisticSpeed.Value<=0.0f||!float.IsFinite(acceleration.Y))return Error.InvalidParameter;Vector3 target=destination.Value;if(update.GroundDestination&&WalkmeshLayers.Length>0){var hit=SurfacePosition(target,movement:null,layer:WalkmeshLayers[0]);if(hit.Ok)target.Y=Math.Max(target.Y,hit.Position.Y);}Vector2 horizontal=new(target.X-start.X,target.Z-start.Z);float distance=horizontal.Length();if(distance<=0.0f||!float.IsFinite(distance))return Error.InvalidParameter;float seconds=distance/update.BallisticSpeed.Value;velocity=new(horizontal.X/distance*update.BallisticSpeed.Value,(target.Y-start.Y)/seconds-acceleration.Y*seconds/2.0f,horizontal.Y/distance*update.BallisticSpeed.Value);local=false;}else{if(destination==null||acceleration.Y==0.0f||!float.IsFinite(acceleration.Y)||!float.IsFinite(velocity.Y))return Error.InvalidParameter;double steps=Math.Truncate(-2.0*velocity.Y*PresentationHz/acceleration.Y);if(!double.IsFinite(steps)||steps<0.0||steps>int.MaxValue)return Error.InvalidParameter;float targetQuantum=update.PositionQuantum;if(targetQuantum>0.0f)start=new Vector3(Mathf.Floor(start.X/targetQuantum),Mathf.Floor(start.Y/targetQuantum),Mathf.Floor(start.Z/targetQuantum))*targetQuantum;Vector3 end=destination.Value;if(update.GroundDestination&&WalkmeshLayers.Length>0){var hit=SurfacePosition(end,movement:null,layer:WalkmeshLayers[0]);if(hit.Ok)end.Y=Math.Max(end.Y,hit.Position.Y);}float time=(float)(steps/PresentationHz);if(time==0.0f){velocity.X=0.0f;velocity.Z=0.0f;}else{velocity.X=(end.X-start.X)/time;velocity.Z=(end.Z-start.Z)/time;velocity.Y+=(end.Y-start.Y)/time;}if(update.InitialVerticalStep){start+=Vector3.Up*velocity.Y/(float)PresentationHz;velocity.Y+=acceleration.Y/(float)PresentationHz;}local=false;}}
            // Every rejection up to here returns before any motion state or position is written.
            if(!velocity.IsFinite()||!acceleration.IsFinite()||!angularVelocity.IsFinite()||!angularAcceleration.IsFinite()||!start.IsFinite()||destination?.IsFinite()==false)return Error.InvalidParameter;
            _presentationDirty=true;
            // A first activation reuses the pooled state if one exists, and resets it before the
            // fields below overwrite it.
            if(previous==null){if(!_actorMotionStates.TryGetValue(actorId,out previous)){previous=new ActorMotionState();_actorMotionStates.Add(actorId,previous);}previous.Reset();ActorMotion[actorId]=previous;}
            previous.Velocity=velocity;previous.Acceleration=acceleration;previous.AngularVelocity=angularVelocity;previous.AngularAcceleration=angularAcceleration;
            previous.Destination=destination;
            previous.Local=local;previous.HeadingOffset=headingOffset;previous.Integration=integration;actor.Position=start;
            // Active polar placement overrides the position just set.
            if(previous.Polar!=null)PlacePolar(actorId,previous);
            return Error.Ok;
        }
        /// <summary>Configure or clear source-polar placement after actor-model state changes.</summary>
        public Error SetActorPolarPlacement(string actorId,ActorPolarPlacement? placement)
        {
            if(!Actors.ContainsKey(actorId))return Error.DoesNotExist;
            // A null placement is valid and clears polar placement.
            if(placement is {IsValid:false})return Error.InvalidParameter;
            if(!ActorMotion.TryGetValue(actorId,out var motion))
            {
                // Clearing polar placement for an actor with no active motion does nothing.
                if(placement==null)return Error.Ok;
                if(!_actorMotionStates.TryGetValue(actorId,out motion)){motion=new ActorMotionState();_actorMotionStates.Add(actorId,motion);}
                motion.Reset();ActorMotion[actorId]=motion;
            }
            // Placement is centred on the motion's destination, so a destination must already be
            // set.
            if(placement!=null&&motion.Destination==null)return Error.Unconfigured;
            _presentation?.RestorePresentationPoses();_presentationDirty=true;
            motion.Polar=placement;
            // Clearing leaves the actor where it was, and later ticks integrate from there.
            if(placement!=null)PlacePolar(actorId,motion);
            return Error.Ok;
        }
        void PlacePolar(string id,ActorMotionState motion)
        {
            // Missing settings or a missing destination leave the position as it is.
            if(motion.Polar is not ActorPolarPlacement settings||motion.Destination is not Vector3 center)return;
            var (lon,lat,radius)=settings.SourceOffset();
            // The offset's three components are scaled per axis and added directly along X, Y and
            // Z.
            Actors[id].Position=center+new Vector3((float)lon*settings.AxisScale.X,(float)lat*settings.AxisScale.Y,(float)radius*settings.AxisScale.Z);
        }
        /// <summary>Set source-authored surfaceful properties on triangles using the global material index.</summary>
        public Error SetSurfaceMaterial(int index,int? blockedClasses=null,int? jumpBlockedClasses=null,bool? walkable=null,bool? jumpUpHill=null)
        {
            // Null masks fail the `is < 0` pattern, so only supplied negative values are rejected.
            if(index<0||blockedClasses is < 0||jumpBlockedClasses is < 0)return Error.InvalidParameter;
            // Every triangle in every layer with this material index is rewritten. Null arguments
            // keep the triangle's current values, and finding no match still returns success.
            foreach(var layer in WalkmeshLayers)for(int i=0;i<layer.Triangles.Length;i++)if(layer.Triangles[i].MaterialIndex==index)layer.Triangles[i]=layer.Triangles[i] with {BlockedClasses=blockedClasses??layer.Triangles[i].BlockedClasses,JumpBlockedClasses=jumpBlockedClasses??layer.Triangles[i].JumpBlockedClasses,Walkable=walkable??layer.Triangles[i].Walkable,JumpUpHill=jumpUpHill??layer.Triangles[i].JumpUpHill};
            return Error.Ok;
        }
        /// <summary>Project a point on the matching walkmesh.</summary>
        public SurfaceHit SurfacePosition(Vector3 point,int startTriangle=-1,WalkSurface layer=null,SurfaceConstraints? movement=null){WalkSurface surface=layer??WalkLayer;return surface==null?SurfaceHit.Missing:surface.Project(point,startTriangle,movement);}
    }
}
