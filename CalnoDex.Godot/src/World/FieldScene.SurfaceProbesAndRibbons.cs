/*
 * Provides the scene's actor-level queries and controls. These cover height probes against actor
 * meshes, screen-space visibility and heading checks, walkmesh sampling, camera orbit measurement,
 * camera-facing sprite ribbons, and per-rig controls such as heading source, ribbons, terrain
 * following, pose copying and node tracks. Surface probing depends on call order:
 * PrepareSurfaceProbe fills _projectedFaces, and ProbeActorSurface reads that cache without
 * filling it. Sprite ribbons are built by SetSpriteRibbon, eased by AdvanceSpriteRibbons and
 * rebuilt as fresh triangle meshes by DrawSpriteRibbon on each advance. Most rig calls first
 * restore presentation poses and set _presentationDirty before touching nodes.
 */
using System;
using System.Collections.Generic;
using GD = Godot;
using Godot;

namespace CalnoDex.World
{
    public partial class FieldScene
    {
        /// <summary>
        /// Caches the triangle vertices of each primary mesh of the actor in _projectedFaces. It
        /// must run before ProbeActorSurface for any actor whose collision surface is enabled,
        /// because that probe refuses to fill the cache and returns Unconfigured instead.
        /// </summary>
        public GD.Error PrepareSurfaceProbe(string actorId)
        {
            if (!Actors.ContainsKey(actorId))
                return GD.Error.DoesNotExist;
            ActorCollisionSurfaces.EnsureCapacity(Actors.Count);

            foreach (var model in _modelViews)
            {
                // Only primary MeshInstance3D views of this actor that carry a mesh contribute;
                // every other model view is skipped.
                if (model.Actor != actorId || !model.Primary || model.Node is not MeshInstance3D instance ||
                    instance.Mesh == null)
                    continue;

                // Faces are keyed by the mesh SourceMeshOf returns, so instances that resolve to
                // the same mesh share one face array and are read once.
                var mesh = SourceMeshOf(instance.Mesh);
                if (!_projectedFaces.ContainsKey(mesh))
                    _projectedFaces.Add(mesh, mesh.GetFaces());
            }

            return GD.Error.Ok;
        }

        /// <summary>
        /// Each flag is tri-state: true adds the actor to its collection, false removes it, and
        /// null leaves it untouched. The collision and carry settings are therefore changed
        /// independently of each other.
        /// </summary>
        public GD.Error SetActorCollisionSurface(string actorId, bool? enabled, bool? carry = null)
        {
            if (!Actors.ContainsKey(actorId))
                return GD.Error.DoesNotExist;
            if (enabled == true)
                ActorCollisionSurfaces.Add(actorId);
            else if (enabled == false)
                ActorCollisionSurfaces.Remove(actorId);
            if (carry == true)
                ActorCarrySurfaces.Add(actorId);
            else if (carry == false)
                ActorCarrySurfaces.Remove(actorId);
            return GD.Error.Ok;
        }

        /// <summary>
        /// Tests the target's global position against the actor's mesh surfaces. If the actor's
        /// collision surface is off, this still returns Ok with a non-intersecting contact.
        /// </summary>
        public GD.Error ProbeActorSurface(string actorId, string targetId, out SurfaceContact contact)
        {
            contact = default;
            if (!Actors.ContainsKey(actorId) || !Actors.TryGetValue(targetId, out var target))
                return GD.Error.DoesNotExist;

            var intersects = false;
            var height = 0f;
            if (ActorCollisionSurfaces.Contains(actorId))
            {
                // cache: false makes an unprepared mesh fail with Unconfigured, and the contact is
                // then left at its default.
                var error = ActorSurfaceHeight(actorId, target.GlobalPosition, cache: false, out intersects, out height);
                if (error != GD.Error.Ok)
                    return error;
            }

            // The height is reported only on a hit, so a miss gives 0 rather than the negative
            // infinity the helper leaves behind.
            contact = new SurfaceContact(intersects, intersects ? height : 0f);
            return GD.Error.Ok;
        }

        /// <summary>
        /// Finds the highest point of the actor's world-space triangles directly above or below a
        /// point. Only X and Z are used to test coverage, and Y is interpolated. The face array
        /// holds three vertices per triangle, and any trailing vertices that do not complete a
        /// triangle are ignored.
        /// </summary>
        private GD.Error ActorSurfaceHeight(
            string actorId, Vector3 point, bool cache, out bool intersects, out float height)
        {
            intersects = false;
            // Negative infinity lets the first covering triangle win Math.Max, so callers must
            // read intersects, not height, to detect a hit.
            height = float.NegativeInfinity;
            foreach (var model in _modelViews)
            {
                if (model.Actor != actorId || !model.Primary || model.Node is not MeshInstance3D instance ||
                    instance.Mesh == null)
                    continue;

                var mesh = SourceMeshOf(instance.Mesh);
                if (!_projectedFaces.TryGetValue(mesh, out var faces))
                {
                    // Returns immediately, discarding any hits already found on earlier models.
                    if (!cache) return GD.Error.Unconfigured;
                    faces = mesh.GetFaces();
                    _projectedFaces.Add(mesh, faces);
                }

                var transform = instance.GlobalTransform;
                for (var face = 0; face + 2 < faces.Length; face += 3)
                {
                    var v0 = transform * faces[face];
                    var v1 = transform * faces[face + 1];
                    var v2 = transform * faces[face + 2];
                    // This is twice the signed area of the triangle projected onto the XZ plane.
                    // Near zero means the triangle is degenerate or seen edge-on from above, like
                    // a vertical wall, and it cannot cover a point.
                    var denominator = (v1.Z - v2.Z) * (v0.X - v2.X) + (v2.X - v1.X) * (v0.Z - v2.Z);
                    if (Math.Abs(denominator) < 1.0e-6f)
                        continue;
                    // a and b are the barycentric weights of v0 and v1, and v2 gets 1 - a - b. For
                    // v0=(0,0), v1=(1,0), v2=(0,1) in XZ, the denominator is 1. The point
                    // (0.25,0.25) gives a=0.5 and b=0.25, so with Ys of 0, 4 and 8 the height is
                    // 0+1+2=3.
                    var a = ((v1.Z - v2.Z) * (point.X - v2.X) + (v2.X - v1.X) * (point.Z - v2.Z)) / denominator;
                    var b = ((v2.Z - v0.Z) * (point.X - v2.X) + (v0.X - v2.X) * (point.Z - v2.Z)) / denominator;
                    // The small tolerance keeps points lying exactly on an edge shared by two
                    // triangles from falling through both.
                    if (a < -1.0e-5f || b < -1.0e-5f || a + b > 1.00001f)
                        continue;
                    intersects = true; height = Math.Max(height, a * v0.Y + b * v1.Y + (1f - a - b) * v2.Y);
                }
            }

            return GD.Error.Ok;
        }

        /// <summary>
        /// Projects the actor's global position to pixel coordinates for the given viewport size
        /// and tests it against the rectangle. A position behind the near plane, or one whose
        /// projected W is near zero, returns Ok with visibility left at its default.
        /// </summary>
        public GD.Error QueryActorVisibility(string actorId, Vector2 viewport, Rect2 rectangle, out ActorVisibility visibility)
        {
            visibility = default;
            if (!viewport.IsFinite() || viewport.X <= 0f || viewport.Y <= 0f ||
                !rectangle.Position.IsFinite() || !rectangle.Size.IsFinite() ||
                rectangle.Size.X < 0f || rectangle.Size.Y < 0f)
                return GD.Error.InvalidParameter;
            if (!Actors.TryGetValue(actorId, out var actor))
                return GD.Error.DoesNotExist;

            var local = Camera.ToLocal(actor.GlobalPosition);
            if (-local.Z < Camera.Near)
                return GD.Error.Ok;

            var projected = Camera.GetCameraProjection() * new Vector4(local.X, local.Y, local.Z, 1f);
            if (Math.Abs(projected.W) <= 1.0e-6f)
                return GD.Error.Ok;
            // Maps normalized device coordinates to pixels, flipping Y so the top of the screen is
            // 0. With a 1280x720 viewport, NDC (0,0) lands at (640,360) and NDC (1,1) at (1280,0).
            var point = new Vector2(projected.X / projected.W * .5f + .5f, .5f - projected.Y / projected.W * .5f) *
                        viewport;
            visibility = new ActorVisibility(rectangle.HasPoint(point));
            return GD.Error.Ok;
        }

        /// <summary>
        /// Bad input and a surface miss both return InvalidData. Only bad input guarantees
        /// SurfaceHit.Missing; on a miss, surface holds whatever SurfacePosition produced.
        /// </summary>
        public GD.Error SampleSurface(Vector3 point, int layer, out SurfaceHit surface)
        {
            surface = SurfaceHit.Missing;
            if (!point.IsFinite() || layer < 0 || layer >= WalkmeshLayers.Length)
                return GD.Error.InvalidData;
            surface = SurfacePosition(point, -1, WalkmeshLayers[layer]);
            return surface.Ok ? GD.Error.Ok : GD.Error.InvalidData;
        }

        /// <summary>
        /// Measures the heading from the actor's parent-space Position to the point with Atan2(X,
        /// Z), so facing +Z is heading 0. An actor with no stored heading counts as heading 0, and
        /// a point on top of the actor gives heading 0 too.
        /// </summary>
        public GD.Error QueryActorAlignment(string actorId, Vector3 point, out ActorAlignment alignment)
        {
            alignment = default;
            if (!point.IsFinite())
                return GD.Error.InvalidParameter;
            if (!Actors.TryGetValue(actorId, out var actor))
                return GD.Error.DoesNotExist;
            var delta = point - actor.Position;
            var heading = Mathf.Atan2(delta.X, delta.Z);
            // Wrapping keeps the difference the short way round. Stored -3.1 against heading 3.1
            // differs by 6.2, which wraps to about -0.083 rather than counting as a near-full
            // turn.
            alignment = new ActorAlignment(Math.Abs(Mathf.Wrap(
                heading - ActorHeadings.GetValueOrDefault(actorId), -Mathf.Pi, Mathf.Pi)) <= 0.0015339808f);
            return GD.Error.Ok;
        }

        /// <summary>
        /// Describes the offset from CameraPoints[1].End to CameraPoints[0].End as yaw in radians
        /// in [0, τ), pitch in degrees above the XZ plane, and length. For an offset of (0,3,4),
        /// that gives yaw 0, pitch about 36.87° and distance 5.
        /// </summary>
        public CameraOrbit MeasureCameraOrbit()
        {
            var from = CameraPoints[0].End - CameraPoints[1].End;
            return new CameraOrbit(
                Mathf.PosMod(Mathf.Atan2(from.X, from.Z), Mathf.Tau), Mathf.RadToDeg(Mathf.Atan2(from.Y,
                    new Vector2(from.X, from.Z).Length())), from.Length());
        }

        /// <summary>
        /// Replaces any ribbon with the same id, freeing its nodes first. All parts share one
        /// unshaded, two-sided, alpha-blended material with depth writes off and nearest filtering.
        /// Blend "add" or "subtract" picks those modes, and anything else mixes. Current is sized
        /// to the anchor count and stays unstarted until the first successful advance.
        /// </summary>
        public GD.Error SetSpriteRibbon(string id, string owner, SpriteRibbonSpec spec)
        {
            if (string.IsNullOrEmpty(id) || !Actors.ContainsKey(owner) ||
                !CharacterSprites.ContainsKey(owner) || !spec.IsValid())
                return GD.Error.InvalidParameter;
            ClearSpriteRibbon(id);
            var texture = ImageTexture.CreateFromImage(spec.Texture);
            var material = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
                TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest, AlbedoTexture = texture,
                AlbedoColor = spec.Color,
                BlendMode = spec.Blend == "add" ? BaseMaterial3D.BlendModeEnum.Add :
                    spec.Blend == "subtract" ? BaseMaterial3D.BlendModeEnum.Sub : BaseMaterial3D.BlendModeEnum.Mix
            };
            // Index 0 holds front segments and index 1 holds segments marked Behind, matching how
            // DrawSpriteRibbon picks a mesh.
            var meshes = new ImmediateMesh[2];
            var drawings = new MeshInstance3D[2];
            for (var layer = 0; layer < 2; layer++)
            {
                meshes[layer] = new ImmediateMesh();
                drawings[layer] = new MeshInstance3D
                {
                    Mesh = meshes[layer], MaterialOverride = material, Visible = false, TopLevel = true,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                };
                // TopLevel with an identity transform makes the vertices written later act as
                // world positions, unaffected by Geometry's transform. The transform is set after
                // AddChild, once the node is in the tree.
                Geometry.AddChild(drawings[layer]);
                drawings[layer].GlobalTransform = Transform3D.Identity;
            }
            _ribbons[id] = new SpriteRibbon
            {
                Owner = owner, Spec = spec, Current = new Vector2[spec.Anchors.Length], Drawings = drawings,
                Meshes = meshes, Material = material
            };
            return GD.Error.Ok;
        }

        /// <summary>
        /// Edits the Behind flag inside the stored spec, so the change shows on the next draw. The
        /// uint casts reject negative layers in the same comparison.
        /// </summary>
        public GD.Error SetSpriteRibbonLayer(string id, int layer, bool behind)
        {
            if (!_ribbons.TryGetValue(id, out var ribbon))
                return GD.Error.DoesNotExist;
            if ((uint)layer >= (uint)ribbon.Spec.Behind.Length)
                return GD.Error.InvalidParameter;
            ribbon.Spec.Behind[layer] = behind;
            return GD.Error.Ok;
        }

        /// <summary>
        /// Succeeds even for an unknown id. Detaching before QueueFree takes the nodes out of the
        /// tree now instead of when the queued free runs.
        /// </summary>
        public GD.Error ClearSpriteRibbon(string id)
        {
            if (!_ribbons.Remove(id, out var ribbon))
                return GD.Error.Ok;
            foreach (var drawing in ribbon.Drawings)
            {
                drawing.GetParent()?.RemoveChild(drawing);
                drawing.QueueFree();
            }
            return GD.Error.Ok;
        }

        public bool HasSpriteRibbon(string id) => _ribbons.ContainsKey(id);

        /// <summary>
        /// Returns false until the ribbon has had a successful advance. The span views the live
        /// Current array, so later advances change what it shows.
        /// </summary>
        public bool TryGetSpriteRibbonPoints(string id, out ReadOnlySpan<Vector2> points)
        {
            points = default;
            if (!_ribbons.TryGetValue(id, out var ribbon) || !ribbon.Started) return false;
            points = ribbon.Current;
            return true;
        }

        /// <summary>
        /// Moves from toward to by the fraction follow. With a positive quantum it moves only in
        /// whole quanta, and truncation toward zero means it never overshoots. From 0 to 10 with
        /// follow 0.5 and quantum 3, the steps round to 3, half truncates to 1, and the result is
        /// 3. Then 3 goes to 6, and then it stalls at 6 because one remaining step halves to 0.
        /// </summary>
        private static float RibbonStep(float from, float to, float follow, float quantum)
        {
            if (quantum <= 0f)
                return from + (to - from) * follow;
            var steps = Math.Round((to - from) / quantum);
            return from + (float)(Math.Truncate(steps * follow) * quantum);
        }

        /// <summary>
        /// Hides both drawings and zeroes the counts first, so a ribbon whose owner, tree
        /// membership, sprite or anchor lookup fails stays hidden this pass. Started is set even
        /// when the owner or body is invisible and nothing is drawn.
        /// </summary>
        private void AdvanceSpriteRibbons(bool advanceActors)
        {
            foreach (var ribbon in _ribbons.Values)
            {
                var spec = ribbon.Spec;
                foreach (var drawing in ribbon.Drawings)
                    drawing.Visible = false;
                ribbon.BehindSegments = ribbon.FrontSegments = 0;
                if (!Actors.TryGetValue(ribbon.Owner, out var owner) || !owner.IsInsideTree() ||
                    !CharacterSprites.TryGetValue(ribbon.Owner, out var body))
                    continue;

                var valid = true;
                for (var anchor = 0; anchor < spec.Anchors.Length; anchor++)
                {
                    // A failure here leaves the anchors before it already updated for this pass.
                    if (!TryGetDrawingAnchor(ribbon.Owner, spec.Anchors[anchor], out var drawn))
                    {
                        valid = false;
                        break;
                    }
                    var target = new Vector2(drawn.X, drawn.Y);
                    // The first pass and every anchor below Snapped jump straight to the target.
                    // The rest ease only when advanceActors is true and otherwise hold still while
                    // still being redrawn.
                    if (!ribbon.Started || anchor < spec.Snapped)
                        ribbon.Current[anchor] = target;
                    else if (advanceActors)
                        ribbon.Current[anchor] = new Vector2(
                            RibbonStep(ribbon.Current[anchor].X, target.X, spec.Follow, spec.Quantum),
                            RibbonStep(ribbon.Current[anchor].Y, target.Y, spec.Follow, spec.Quantum));
                }
                if (!valid)
                    continue;

                ribbon.Started = true;
                if (owner.Visible && body.IsVisibleInTree())
                    DrawSpriteRibbon(ribbon, body.GlobalPosition);
            }
        }

        /// <summary>
        /// Builds the ribbon from camera-facing quads. Sample points are weighted mixes of the
        /// current anchors, laid out in the camera's right/up plane at the body. Each pair of
        /// neighbouring points is widened in screen space and turned back into world positions near
        /// the body's depth. Segments are grouped into layers, and a layer flagged Behind goes to
        /// the second mesh, pushed farther away.
        /// </summary>
        private void DrawSpriteRibbon(SpriteRibbon ribbon, Vector3 origin)
        {
            var spec = ribbon.Spec;
            var anchors = spec.Anchors.Length;
            // Integer division, so trailing weights beyond a whole multiple of the anchor count
            // are unused.
            var samples = spec.Samples.Length / anchors;
            var cameraBasis = Camera.GlobalBasis;
            var right = cameraBasis.X;
            var up = cameraBasis.Y;
            // One scratch buffer shared by every ribbon. It only grows.
            if (_ribbonSamples.Length < samples)
                _ribbonSamples = new Vector3[samples];
            for (var index = 0; index < samples; index++)
            {
                var sampled = Vector2.Zero;
                for (var anchor = 0; anchor < anchors; anchor++)
                    sampled += ribbon.Current[anchor] * spec.Samples[index * anchors + anchor];
                // A sampled offset of (2,1) places the point two units along camera right and one
                // along camera up from the body.
                _ribbonSamples[index] = origin + right * sampled.X + up * sampled.Y;
            }

            // Returning here leaves the meshes uncleared, but the drawings are already hidden by
            // AdvanceSpriteRibbons, so nothing shows.
            var depth = -Camera.ToLocal(origin).Z;
            if (depth <= Camera.Near)
                return;
            var viewport = Camera.GetViewport().GetVisibleRect();
            var height = viewport.Size.Y;
            // Width is scaled from ReferenceHeight to the real viewport height. Width 8 at
            // reference 240 on a 720-pixel viewport gives a half width of 12 pixels.
            var halfWidth = spec.Width * .5f * height / spec.ReferenceHeight;
            var textureWidth = 1f / spec.Texture.GetWidth();
            foreach (var mesh in ribbon.Meshes)
                mesh.ClearSurfaces();
            var drawing = new bool[2];
            var segment = 0;
            var behindSegments = 0;
            var frontSegments = 0;
            for (var index = 0; index + 1 < samples; index++)
            {
                var worldA = _ribbonSamples[index];
                var worldB = _ribbonSamples[index + 1];
                // Skipped segments do not advance segment, so texture columns and layers count
                // drawn segments only. The next drawn segment starts from the stored corners,
                // bridging any gap.
                if (worldA.IsEqualApprox(worldB) || Camera.IsPositionBehind(worldA) ||
                    Camera.IsPositionBehind(worldB))
                    continue;
                var a = Camera.UnprojectPosition(worldA);
                var b = Camera.UnprojectPosition(worldB);
                var perpendicular = b - a;
                if (perpendicular.LengthSquared() == 0f)
                    continue;
                perpendicular = new Vector2(-perpendicular.Y, perpendicular.X).Normalized() * halfWidth;
                // Only the first drawn segment seeds its start corners. Later segments reuse the
                // previous end corners, so quads join without cracks, using the previous segment's
                // width direction at the joint.
                if (segment == 0)
                {
                    ribbon.Corners[0] = a - perpendicular;
                    ribbon.Corners[1] = a + perpendicular;
                }
                var p0 = ribbon.Corners[0];
                var p1 = ribbon.Corners[1];
                var p2 = b - perpendicular;
                var p3 = b + perpendicular;
                ribbon.Corners[0] = p2;
                ribbon.Corners[1] = p3;
                // Groups segments into layers of SegmentsPerLayer, clamped to the last Behind
                // entry. With 4 per layer and three entries, segments 0-3, 4-7 and 8 onward map to
                // layers 0, 1 and 2. A non-positive SegmentsPerLayer or an empty Behind array
                // gives -1, meaning front and no depth shift.
                var layer = spec.SegmentsPerLayer > 0
                    ? Math.Min(segment / spec.SegmentsPerLayer, spec.Behind.Length - 1) : -1;
                var drawingIndex = layer >= 0 && spec.Behind[layer] ? 1 : 0;
                // Behind layers are pushed LayerDepth farther from the camera and front layers
                // pulled LayerDepth nearer.
                var offset = depth + (layer < 0 ? 0f : drawingIndex == 1 ? spec.LayerDepth : -spec.LayerDepth);
                var mesh = ribbon.Meshes[drawingIndex];
                // Each mesh opens its surface only when it receives its first segment, so a mesh
                // with no segments never gets a surface and stays hidden.
                if (drawingIndex == 0 ? !drawing[0] : !drawing[1])
                {
                    mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);
                    if (drawingIndex == 0) drawing[0] = true; else drawing[1] = true;
                }
                // u cycles through Columns tiles as segments advance, and v runs from 0 to
                // RowSpan.
                var u0 = segment % spec.Columns * textureWidth;
                var u1 = u0 + textureWidth;
                var v1 = spec.RowSpan;
                // Turns the screen corners back into world positions at the chosen distance, so
                // each quad faces the camera.
                var q0 = Camera.ProjectPosition(p0, offset);
                var q1 = Camera.ProjectPosition(p1, offset);
                var q2 = Camera.ProjectPosition(p2, offset);
                var q3 = Camera.ProjectPosition(p3, offset);
                // Two triangles, q0-q1-q2 and q1-q3-q2, cover the quad.
                mesh.SurfaceSetUV(new Vector2(u0, 0f)); mesh.SurfaceAddVertex(q0);
                mesh.SurfaceSetUV(new Vector2(u1, 0f)); mesh.SurfaceAddVertex(q1);
                mesh.SurfaceSetUV(new Vector2(u0, v1)); mesh.SurfaceAddVertex(q2);
                mesh.SurfaceSetUV(new Vector2(u1, 0f)); mesh.SurfaceAddVertex(q1);
                mesh.SurfaceSetUV(new Vector2(u1, v1)); mesh.SurfaceAddVertex(q3);
                mesh.SurfaceSetUV(new Vector2(u0, v1)); mesh.SurfaceAddVertex(q2);
                if (drawingIndex == 0) frontSegments++; else behindSegments++;
                segment++;
            }
            for (var index = 0; index < 2; index++)
                if (index == 0 ? drawing[0] : drawing[1])
                {
                    ribbon.Meshes[index].SurfaceEnd();
                    ribbon.Drawings[index].Visible = true;
                    // Biases transparent sorting in the same direction as the depth shift, so the
                    // behind mesh sorts under the front one.
                    ribbon.Drawings[index].SortingOffset = index == 1 ? -spec.LayerDepth : spec.LayerDepth;
                }
            ribbon.BehindSegments = behindSegments;
            ribbon.FrontSegments = frontSegments;
        }

        /// <summary>
        /// Hidden drawings report zero segments, and an unknown id gives (0, 0).
        /// </summary>
        public (int Front, int Behind) SpriteRibbonSegments(string id) =>
            _ribbons.TryGetValue(id, out var ribbon)
                ? (ribbon.Drawings[0].Visible ? ribbon.FrontSegments : 0,
                    ribbon.Drawings[1].Visible ? ribbon.BehindSegments : 0)
                : (0, 0);

        /// <summary>
        /// Only switching from animation-owned heading to off rewrites rotations. The stored
        /// heading goes back onto the rig's Y rotation and the anchor node's Y rotation becomes
        /// offset. Turning it on only records the node, offset and flag.
        /// </summary>
        public GD.Error SetRigHeadingFromAnimation(string actor, string anchor, float offset, bool enabled)
        {
            if (!float.IsFinite(offset))
                return GD.Error.InvalidParameter;
            if (!Rigs.TryGetValue(actor, out var rig) || !rig.Anchors.TryGetValue(anchor, out var node))
                return GD.Error.DoesNotExist;
            _presentation?.RestorePresentationPoses();
            _presentationDirty = true;
            if (rig.AnimationOwnsHeading && !enabled)
            {
                var rigRotation = rig.Rotation;
                rigRotation.Y = ActorHeadings.GetValueOrDefault(actor);
                rig.Rotation = rigRotation;
                var rotation = node.Rotation;
                rotation.Y = offset;
                node.Rotation = rotation;
            }
            rig.HeadingNode = node; rig.HeadingOffset = offset; rig.AnimationOwnsHeading = enabled;
            return GD.Error.Ok;
        }

        /// <summary>
        /// Slots run 0-31 and capacities 2-1024. The Ribbons array grows to slot + 1 and leaves
        /// null gaps. Each slot's RigRibbon child is created once and then reused. If Prepare
        /// fails, its error is returned and the out value stays null, but the child remains in the
        /// slot.
        /// </summary>
        public GD.Error PrepareRigRibbon(string actor, int slot, int capacity, out RigRibbon ribbon)
        {
            ribbon = null;
            if (slot < 0 || slot >= 32 || capacity < 2 || capacity > 1024)
                return GD.Error.InvalidParameter;
            if (!Rigs.TryGetValue(actor, out var rig))
                return GD.Error.DoesNotExist;
            if (slot >= rig.Ribbons.Length)
                Array.Resize(ref rig.Ribbons, slot + 1);
            var result = rig.Ribbons[slot];
            if (result == null)
            {
                result = new RigRibbon();
                rig.AddChild(result);
                rig.Ribbons[slot] = result;
            }
            var error = result.Prepare(capacity);
            if (error == GD.Error.Ok)
                ribbon = result;
            return error;
        }

        /// <summary>
        /// Enabling grounds the actor first. If grounding fails, its error is returned and the flag
        /// keeps its old value.
        /// </summary>
        public GD.Error SetRigTerrainFollowing(string actor, bool enabled)
        {
            if (!Rigs.TryGetValue(actor, out var rig))
                return GD.Error.DoesNotExist;
            if (enabled)
            {
                var grounded = GroundActor(actor);
                if (grounded != GD.Error.Ok)
                    return grounded;
            }
            rig.FollowTerrain = enabled;
            return GD.Error.Ok;
        }

        public GD.Error SetRigVisibility(string actor, bool visible)
        {
            if (!Rigs.TryGetValue(actor, out var rig))
                return GD.Error.DoesNotExist;
            rig.Visible = visible;
            return GD.Error.Ok;
        }

        /// <summary>
        /// Only anchors that are still-valid GeometryInstance3D nodes can be toggled, and every
        /// other case reports DoesNotExist.
        /// </summary>
        public GD.Error SetRigPartVisibility(string actor, string name, bool visible)
        {
            if (!Rigs.TryGetValue(actor, out var rig) || !rig.Anchors.TryGetValue(name, out var node) ||
                node is not GeometryInstance3D instance || !GodotObject.IsInstanceValid(instance))
                return GD.Error.DoesNotExist;
            instance.Visible = visible;
            return GD.Error.Ok;
        }

        /// <summary>
        /// Requires two distinct actors, each with a rig and a root. Before copying it drops the
        /// actor's transitions, sequences and root motion, ends its waits as Interrupted, stops the
        /// player and clears node tracks. A structure mismatch found while copying returns
        /// InvalidData after that state is cleared and part of the pose is already overwritten.
        /// </summary>
        public GD.Error CopyRigPose(string actor, string source)
        {
            if (actor == source || !Rigs.TryGetValue(actor, out var rig) ||
                !Rigs.TryGetValue(source, out var sourceRig) ||
                !Actors.TryGetValue(actor, out var actorRoot) ||
                !Actors.TryGetValue(source, out var sourceRoot))
                return GD.Error.DoesNotExist;
            // A shared parent means copying the local Transform puts the actor exactly where the
            // source stands.
            if (rig.Bank != sourceRig.Bank || actorRoot.GetParent() != sourceRoot.GetParent())
                return GD.Error.InvalidData;
            _presentation?.RestorePresentationPoses();
            _presentationDirty = true;
            RigPoseTransitions.Remove(actor);
            RigSequences.Remove(actor);
            RigRootMotion.Remove(actor);
            FinishRigWaits(actor, null, RigAnimationEnd.Interrupted);
            rig.Sequence.BlendRemaining = 0f;
            rig.Player.Stop(true);
            rig.NodeTracks.Clear();
            if (!CopyNodePose(rig, sourceRig))
                return GD.Error.InvalidData;
            actorRoot.Transform = sourceRoot.Transform;
            ActorHeadings[actor] = ActorHeadings.GetValueOrDefault(source);
            // The actor and every actor whose node lies beneath its root are queued in
            // _presentationSnaps.
            foreach (var actorEntry in Actors)
                if (ReferenceEquals(actorEntry.Value, actorRoot) ||
                    actorRoot.IsAncestorOf(actorEntry.Value))
                    _presentationSnaps.Add(actorEntry.Key);
            NotifyRigCompletions();
            return GD.Error.Ok;
        }

        /// <summary>
        /// Walks both trees depth first, pairing children by index. Each level needs matching child
        /// counts and matching Node3D-ness, and only Node3D local transforms are copied. It stops
        /// at the first mismatch, keeping any copies already made.
        /// </summary>
        private static bool CopyNodePose(Node target, Node source)
        {
            var count = target.GetChildCount();
            if (count != source.GetChildCount() || (target is Node3D) != (source is Node3D))
                return false;
            if (target is Node3D targetNode && source is Node3D sourceNode)
                targetNode.Transform = sourceNode.Transform;
            for (var index = 0; index < count; index++)
                if (!CopyNodePose(target.GetChild(index, false), source.GetChild(index, false)))
                    return false;
            return true;
        }

        /// <summary>
        /// Validates enum ranges and numbers, then keeps one track per node and channel, replacing
        /// a matching track in place or appending a new one. Relative starts and ends add the
        /// node's current value: current position (1,0,0) with Start (0,2,0) gives (1,2,0). The
        /// first step is applied at once.
        /// </summary>
        public GD.Error StartRigNodeTrack(string actor, in RigNodeTrackRequest request)
        {
            if (request.Channel > RigNodeChannel.Rotation || request.Curve > RigNodeCurve.Accelerate ||
                request.Order < EulerOrder.Xyz || request.Order > EulerOrder.Zyx ||
                request.Steps < 1 || request.Period < 1 ||
                !request.Start.IsFinite() || !request.End.IsFinite() || !float.IsFinite(request.Quantum) ||
                request.Quantum < 0f)
                return GD.Error.InvalidData;
            if (!Rigs.TryGetValue(actor, out var rig) || request.Node == null ||
                !rig.Anchors.TryGetValue(request.Node, out var node) || !GodotObject.IsInstanceValid(node))
                return GD.Error.DoesNotExist;
            _presentation?.RestorePresentationPoses();
            _presentationDirty = true;
            RigNodeTrack track = null;
            foreach (var existing in rig.NodeTracks)
                if (ReferenceEquals(existing.Node, node) && existing.Channel == request.Channel)
                {
                    track = existing;
                    break;
                }
            if (track == null)
            {
                track = new RigNodeTrack();
                rig.NodeTracks.Add(track);
            }
            Vector3 current;
            switch (request.Channel)
            {
                case RigNodeChannel.Position: current = node.Position; break;
                case RigNodeChannel.Scale: current = node.Scale; break;
                // Orthonormalizing removes scale and shear so the Euler angles reflect rotation
                // only.
                default: current = node.Basis.Orthonormalized().GetEuler(request.Order); break;
            }
            track.Node = node; track.Channel = request.Channel; track.Curve = request.Curve;
            track.Order = request.Order; track.Steps = request.Steps; track.Period = request.Period;
            track.Quantum = request.Quantum; track.Continue = request.Continue; track.Phase = 0f;
            track.Start = request.Start + (request.RelativeStart ? current : Vector3.Zero);
            track.End = request.End + (request.RelativeEnd ? current : Vector3.Zero);
            // An accelerating curve starts from the current value and holds Start and End as its
            // rate and change. The other curves start at Start.
            track.Current = request.Curve == RigNodeCurve.Accelerate
                ? new RigNodeTrackState { Value = current, Rate = track.Start, Change = track.End }
                : new RigNodeTrackState { Value = track.Start };
            track.Next = track.Advance(track.Current);
            track.Apply();
            return GD.Error.Ok;
        }

        /// <summary>
        /// Dropping the tracks leaves each node where its track last put it.
        /// </summary>
        public GD.Error ClearRigNodeTracks(string actor)
        {
            if (!Rigs.TryGetValue(actor, out var rig))
                return GD.Error.DoesNotExist;
            rig.NodeTracks.Clear();
            return GD.Error.Ok;
        }

        /// <summary>
        /// Succeeds for any actor with a rig, whether or not root motion was active.
        /// </summary>
        public GD.Error StopRigRootMotion(string actor)
        {
            if (!Rigs.ContainsKey(actor))
                return GD.Error.DoesNotExist;
            RigRootMotion.Remove(actor);
            return GD.Error.Ok;
        }
    }
}
