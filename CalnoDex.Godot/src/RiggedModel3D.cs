/*
 * Builds a Godot scene from a rigged model: a "Space" node carrying the model's rotation and
 * uniform scale, a skeleton whose bones are named "b" plus their index, a skinned mesh with one
 * material per surface, and an animation player holding every clip. CreateAnimation turns a clip
 * into position, rotation and scale tracks addressed as "Space/Skeleton:b" plus the bone index,
 * which matches the hierarchy the constructor builds. Export converts the built node tree into a
 * GLB byte buffer. InstallClips reuses CreateAnimation for another player by rewriting each track
 * path to point at that player's skeleton.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Godot;

using CalnoDex;
using CalnoDex.Models;

namespace CalnoDex;

/// <summary>Scene node that builds a skinned, animated character from a rigged model.</summary>
	public partial class RiggedModel3D : Node3D
	{
		/// <summary>Creates the scene object for the hierarchy.</summary>
		public RiggedModel3D(RiggedModel model)
		{
			Name = "Character";
			// The quaternion takes its components in X, Y, Z, W order, and Scaled multiplies the
			// rotated basis by the single model scale on all three axes.
			var space = new Node3D { Name = "Space", Basis = new Basis(new Quaternion(model.Rotation.X, model.Rotation.Y, model.Rotation.Z, model.Rotation.W)).Scaled(Vector3.One * model.Scale) };
			AddChild(space);
			// Each created child gets this node as Owner, which marks it as part of the scene
			// rooted here.
			space.Owner = this;
			var skeleton = new Skeleton3D { Name = "Skeleton" };
			space.AddChild(skeleton);
			skeleton.Owner = this;
			for (int index = 0; index < model.Bones.Count; index++)
			{
				var bone = model.Bones[index];
				// Bone names must match the track paths built in CreateAnimation, so bone 3 is
				// "b3" and its tracks target "Space/Skeleton:b3".
				skeleton.AddBone("b" + index);
				// A negative parent index leaves the bone as a root.
				if (bone.Parent >= 0) skeleton.SetBoneParent(index, bone.Parent);
				// The rest transform is a translation only, with no rotation or scale.
				skeleton.SetBoneRest(index, new Transform3D(Basis.Identity, new Vector3(bone.RestPosition.X, bone.RestPosition.Y, bone.RestPosition.Z)));
				// ResetBonePose copies the rest just set into the bone's current pose.
				skeleton.ResetBonePose(index);
			}
			var mesh = new ArrayMesh();
			for (int index = 0; index < model.Surfaces.Count; index++)
			{
				var surface = model.Surfaces[index];
				using var tool = new SurfaceTool();
				tool.SetSkinWeightCount(SurfaceTool.SkinWeightCount.Skin4Weights);
				tool.Begin(Mesh.PrimitiveType.Triangles);
				foreach (var vertex in surface.Vertices)
				{
					// SurfaceTool applies the attributes set before AddVertex to that vertex.
					tool.SetUV(new Vector2(vertex.UV.X, vertex.UV.Y));
					if (surface.VertexColours) tool.SetColor(new Color(vertex.Colour.X, vertex.Colour.Y, vertex.Colour.Z, vertex.Colour.W));
					// Each vertex is bound entirely to one bone: the first of four influences
					// carries weight 1 and the other three carry weight 0.
					tool.SetBones([vertex.Bone, 0, 0, 0]);
					tool.SetWeights([1, 0, 0, 0]);
					tool.AddVertex(new Vector3(vertex.Position.X, vertex.Position.Y, vertex.Position.Z));
				}
				// The resource name joins the lower-cased blend and the surface index, so an Add
				// surface at index 2 is named "add2".
				var material = new StandardMaterial3D
				{
					ResourceName = surface.Blend.ToString().ToLowerInvariant() + index.ToString(CultureInfo.InvariantCulture),
					AlbedoColor = new Color(surface.ColourMultiplier.X, surface.ColourMultiplier.Y, surface.ColourMultiplier.Z, surface.ColourMultiplier.W),
					Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
					AlphaScissorThreshold = 0.5f,
					ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
					CullMode = surface.TwoSided ? BaseMaterial3D.CullModeEnum.Disabled : BaseMaterial3D.CullModeEnum.Back,
					TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
				};
				var image = surface.Texture;
				if (image != null)
					using (var bitmap = Image.CreateFromData(image.Width, image.Height, false, image.Format == Imaging.RasterFormat.Rgba8 ? Image.Format.Rgba8 : Image.Format.L8, image.Pixels))
						material.AlbedoTexture = ImageTexture.CreateFromImage(bitmap);
				// Any blend other than Opaque switches from the 0.5 alpha scissor to alpha
				// blending without depth writes. Blends other than Add and Subtract use Mix.
				if (surface.Blend != RigBlend.Opaque)
				{
					material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
					material.BlendMode = surface.Blend switch { RigBlend.Add => BaseMaterial3D.BlendModeEnum.Add, RigBlend.Subtract => BaseMaterial3D.BlendModeEnum.Sub, _ => BaseMaterial3D.BlendModeEnum.Mix };
					material.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled;
				}
				if (surface.VertexColours) { material.VertexColorUseAsAlbedo = true; material.VertexColorIsSrgb = true; }
				tool.SetMaterial(material);
				tool.Commit(mesh);
			}
			// The skin comes from the bones' rest transforms, and the ".." path resolves to the
			// skeleton parent once the mesh node is added.
			var meshNode = new MeshInstance3D { Name = "Mesh", Mesh = mesh, Skeleton = new NodePath(".."), Skin = skeleton.CreateSkinFromRestTransforms() };
			skeleton.AddChild(meshNode);
			meshNode.Owner = this;
			var player = new AnimationPlayer { Name = "AnimationPlayer" };
			AddChild(player);
			player.Owner = this;
			var library = new AnimationLibrary();
			foreach (var (name, clip) in model.Animations) library.AddAnimation(name, CreateAnimation(clip));
			// Under the empty library name, clips can be played by their bare names.
			player.AddAnimationLibrary("", library);
		}
		/// <summary>Exports the scene as a GLB buffer.</summary>
		public byte[] Export()
		{
			using var document = new GltfDocument();
			using var state = new GltfState();
			var error = document.AppendFromScene(this, state);
			// A failed scene conversion throws instead of exporting a partial file.
			if (error != Error.Ok) throw new InvalidDataException($"The rig could not be converted ({error}).");
			var buffer = document.GenerateBuffer(state);
			if (buffer.Length == 0) throw new InvalidDataException("The rig could not be built.");
			return buffer;
		}
		/// <summary>Builds an animation from the serialised clip data.</summary>
		public static Animation CreateAnimation(RigClip source)
		{
			// The loop mode stays None while the closing keys are sampled at the clip length; the
			// clip's own loop setting is only applied after all tracks exist.
			var animation = new Animation { Length = (float)source.Length, LoopMode = Animation.LoopModeEnum.None };
			foreach (var bone in source.Tracks)
			{
				if (bone.Positions.Count > 0)
				{
					var track = animation.AddTrack(Animation.TrackType.Position3D);
					animation.TrackSetPath(track, "Space/Skeleton:b" + bone.Bone);
					foreach (var key in bone.Positions) animation.PositionTrackInsertKey(track, key.Time, new Vector3(key.Value.X, key.Value.Y, key.Value.Z));
					// A key sampled at the clip length is added so the track always reaches the
					// full length.
					animation.PositionTrackInsertKey(track, source.Length, animation.PositionTrackInterpolate(track, source.Length));
				}
				if (bone.Rotations.Count > 0)
				{
					var track = animation.AddTrack(Animation.TrackType.Rotation3D);
					animation.TrackSetPath(track, "Space/Skeleton:b" + bone.Bone);
					foreach (var key in bone.Rotations) animation.RotationTrackInsertKey(track, key.Time, new Quaternion(key.Value.X, key.Value.Y, key.Value.Z, key.Value.W));
					animation.RotationTrackInsertKey(track, source.Length, animation.RotationTrackInterpolate(track, source.Length));
				}
				if (bone.Scales.Count > 0)
				{
					var track = animation.AddTrack(Animation.TrackType.Scale3D);
					animation.TrackSetPath(track, "Space/Skeleton:b" + bone.Bone);
					// Scales are kept away from zero.
					foreach (var key in bone.Scales) animation.ScaleTrackInsertKey(track, key.Time, new Vector3(key.Value.X, key.Value.Y, key.Value.Z).Max(Vector3.One / 4096));
					animation.ScaleTrackInsertKey(track, source.Length, animation.ScaleTrackInterpolate(track, source.Length));
				}
			}
			animation.LoopMode = source.Loop ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None;
			return animation;
		}
		/// <summary>Installs clips into a shared player.</summary>
		public static void InstallClips(AnimationPlayer player, Skeleton3D skeleton, IEnumerable<(string Name, RigClip Clip)> clips)
		{
			// Clips go into the player's default library, named by the empty string.
			var library = player.GetAnimationLibrary("");
			// Track paths are resolved from the player's root node, so the skeleton is addressed
			// relative to that node.
			string root = player.GetNode(player.RootNode).GetPathTo(skeleton).ToString();
			foreach (var (name, clip) in clips)
			{
				// A name already in the library is skipped and keeps its existing animation.
				if (library.HasAnimation(name)) continue;
				var animation = CreateAnimation(clip);
				for (int index = 0; index < animation.GetTrackCount(); index++)
				{
					string location = animation.TrackGetPath(index).ToString();
					int separator = location.IndexOf(':');
					// Only the node part of the path is replaced: "Space/Skeleton:b5" with a root
					// of "Rig/Skeleton" becomes "Rig/Skeleton:b5", and paths without a colon after
					// the first character are left unchanged.
					if (separator > 0) animation.TrackSetPath(index, root + location[separator..]);
				}
				library.AddAnimation(name, animation);
			}
		}
	}
