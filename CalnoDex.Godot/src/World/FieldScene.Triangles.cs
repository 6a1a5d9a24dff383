/*
 * Builds keyed, immediate-mode triangle meshes for presentation overlays. DrawTriangles rebuilds a
 * key's mesh on every call, with one surface per texture and blend pair. TriangleMaterial caches
 * materials per pair and shaders per blend. Additive surfaces get a per-key material copy so that
 * one key's boost cannot change another key's drawing. RemoveTriangles frees the node along with
 * those copies.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using CalnoDex.Display;
namespace CalnoDex.World;
#pragma warning disable CA1001

public partial class FieldScene : Node3D, IFieldPresentation
{
	/// <summary>Replaces the triangles drawn under <paramref name="key" />.</summary>
	public Error DrawTriangles(string key, ReadOnlySpan<FieldTriangle> triangles,
		uint layers = 1u, float boost = 1f)
	{
		// An empty key is rejected, while layers are taken as given.
		if (key.Length == 0 || !float.IsFinite(boost))
			return Error.InvalidParameter;
		if (!_triangleSets.TryGetValue(key, out var set))
		{
			ImmediateMesh mesh = new();
			MeshInstance3D active = new()
			{
				Name = $"Triangles_{key}",
				Mesh = mesh,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
			};
			AddChild(active);
			_triangleSets[key] = set = (active, mesh);
		}
		set.Node.Layers = layers;
		// Clearing first makes each call a full replacement, and an empty span leaves the key
		// drawing nothing.
		set.Mesh.ClearSurfaces();
		if (triangles.Length == 0)
			return Error.Ok;
		// One surface per texture and blend, in order of first appearance.
		List<(Texture2D Texture, FieldBlend Blend)> groups = [];
		// The order is preserved; for example, (A, Mix), (B, Add), (A, Mix) yields two surfaces, A
		// first.
		foreach (FieldTriangle triangle in triangles)
			if (!groups.Contains((triangle.Texture, triangle.Blend)))
				groups.Add((triangle.Texture, triangle.Blend));
		foreach ((Texture2D texture, FieldBlend blend) in groups)
		{
			ShaderMaterial material = TriangleMaterial(texture, blend);
			// Boost is set per key, so each key's additive triangles draw with a copy of their own.
			if (blend == FieldBlend.Add)
			{
				// Only additive surfaces reach this cache, so the key and texture are enough
				// without the blend.
				if (!_triangleBoostMaterials.TryGetValue((key, texture), out var own))
					_triangleBoostMaterials[(key, texture)] = own = (ShaderMaterial)material.Duplicate();
				material = own;
			}
			// Materials from the shared cache are used by every key, so these writes also reach
			// other keys' non-additive surfaces.
			material.SetShaderParameter(TriangleNearParameter, Camera.Near * 1.01f);
			material.SetShaderParameter(TriangleBoostParameter,
				blend == FieldBlend.Add ? boost : 1f);
			set.Mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, material);
			// UV2 carries the depth pull and the behind flag to the shader.
			foreach (FieldTriangle triangle in triangles)
			{
				// Each group rescans every triangle, so the cost grows with the number of groups
				// times the number of triangles.
				if (!ReferenceEquals(triangle.Texture, texture) || triangle.Blend != blend)
					continue;
				Vector2 relation = new(triangle.Pull, triangle.Behind ? 1f : 0f);
				set.Mesh.SurfaceSetColor(triangle.Ca);
				set.Mesh.SurfaceSetUV(triangle.Ua);
				set.Mesh.SurfaceSetUV2(relation);
				set.Mesh.SurfaceAddVertex(triangle.A);
				set.Mesh.SurfaceSetColor(triangle.Cb);
				set.Mesh.SurfaceSetUV(triangle.Ub);
				set.Mesh.SurfaceSetUV2(relation);
				set.Mesh.SurfaceAddVertex(triangle.B);
				set.Mesh.SurfaceSetColor(triangle.Cc);
				set.Mesh.SurfaceSetUV(triangle.Uc);
				set.Mesh.SurfaceSetUV2(relation);
				set.Mesh.SurfaceAddVertex(triangle.C);
			}
			set.Mesh.SurfaceEnd();
		}
		return Error.Ok;
	}

	/// <summary>Retires a triangle set. An unknown key is ignored.</summary>
	public void RemoveTriangles(string key)
	{
		if (_triangleSets.Remove(key, out var set))
			set.Node.QueueFree();
		// Keys are copied to a list first, because removing entries while enumerating the
		// dictionary would throw.
		foreach (var own in _triangleBoostMaterials.Keys.Where(entry => entry.Key == key).ToList())
			_triangleBoostMaterials.Remove(own);
	}

	private ShaderMaterial TriangleMaterial(Texture2D texture, FieldBlend blend)
	{
		if (_triangleMaterials.TryGetValue((texture, blend), out var material))
			return material;
		if (!TriangleShaders.TryGetValue(blend, out Shader shader))
		{
			// Any blend other than add or subtract uses mix.
			string mode = blend switch
			{
				FieldBlend.Add => "blend_add",
				FieldBlend.Subtract => "blend_sub",
				_ => "blend_mix"
			};
			// The vertex stage moves view depth toward the camera by UV2.x, clamped in front of
			// the near plane. A behind flag pins depth just inside the far plane for either
			// clip-space depth convention. The fragment stage multiplies the texture by the vertex
			// colour and the boost.
			TriangleShaders[blend] = shader = new Shader
			{
				Code = DisplaySpace.WithFunctions("shader_type spatial; render_mode unshaded,cull_disabled,depth_draw_never," + mode + "; "
				+ "uniform sampler2D picture : source_color, filter_nearest, hint_default_white; "
				+ "uniform float near = 0.5; uniform float boost = 1.0; "
				+ "void vertex(){ vec4 view = MODELVIEW_MATRIX * vec4(VERTEX, 1.0); POSITION = PROJECTION_MATRIX * view; "
				+ "vec4 pulled = PROJECTION_MATRIX * vec4(view.xy, min(view.z + UV2.x, -near), 1.0); "
				+ "POSITION.z = pulled.z / pulled.w * POSITION.w; "
				+ "if (UV2.y > 0.5) { POSITION.z = (CLIP_SPACE_FAR > 0.5 ? CLIP_SPACE_FAR - 0.00001 : CLIP_SPACE_FAR + 0.00001) * POSITION.w; } } "
				+ "void fragment(){ vec4 c = texture(picture, UV) * COLOR; ALBEDO = solderen_out(solderen_encode(c.rgb * boost)); ALPHA = c.a; }")
			};
		}
		material = new ShaderMaterial { Shader = shader };
		// A null texture leaves the sampler on its white default, so only the vertex colour shows.
		if (texture is not null)
			material.SetShaderParameter("picture", texture);
		_triangleMaterials[(texture, blend)] = material;
		return material;
	}

	/// <summary>Resolves which cached lit material a proxy came from, if any.</summary>
	private StandardMaterial3D VertexLitSource(Material material) => _vertexLitMaterials.FirstOrDefault(
		entry => ReferenceEquals(entry.Value.Material, material)).Key;
}
