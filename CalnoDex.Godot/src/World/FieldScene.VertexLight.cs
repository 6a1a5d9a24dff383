using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
	public VertexLight VertexLight => _vertexLight;
	/// <summary>Resolves the scene light or the one keyed to one map set.</summary>
	public VertexLight SetLight(string set) => set == "" ? _vertexLight :
		_setLights.GetValueOrDefault(set);
	/// <summary>
	/// Same lookup as SetLight. An unknown set gives null.
	/// </summary>
	private VertexLight LightOf(string set) => set == "" ? _vertexLight :
		_setLights.GetValueOrDefault(set);

	/// <summary>Applies <paramref name="light" /> to the static geometry registered under a map set; the
	/// empty set holds the scene light. Null removes the light from that set's surfaces.</summary>
	public Error SetVertexLight(VertexLight light, string set = "")
	{
		// && binds tighter: this rejects an invalid non-null light or a null set.
		if (light is not null && !light.IsValid || set is null)
			return Error.InvalidParameter;
		// The empty set holds the scene light. Null clears it rather than removing an entry.
		if (set == "")
			_vertexLight = light;
		else if (light is null)
			_setLights.Remove(set);
		else
			_setLights[set] = light;
		// Only surfaces registered under exactly this set are relit. Other sets keep their own
		// lights.
		foreach (var (mesh, surface, material, surfaceSet) in _lightNormalSurfaces)
			if (surfaceSet == set)
				ApplyVertexLight(mesh, surface, material, light);
		return Error.Ok;
	}

	/// <summary>Applies the scene's lighting to a surface if it can carry any, and records the surface for
	/// targeted relighting.</summary>
	private void RegisterLightNormals(ArrayMesh mesh, int surface, StandardMaterial3D material, string set = "")
	{
		// Unshaded, billboarded, multi-pass and animated materials are never registered, so they
		// never receive a proxy.
		if (material.ShadingMode == BaseMaterial3D.ShadingModeEnum.Unshaded || material.BillboardMode != BaseMaterial3D.BillboardModeEnum.Disabled ||
			material.NextPass is not null || MaterialAnimations.Exists(animation => ReferenceEquals(animation.Material, material)))
			return;
		_lightNormalSurfaces.Add((mesh, surface, material, set));
		// A surface's own set light applies from registration.
		if (LightOf(set) is { } light)
			ApplyVertexLight(mesh, surface, material, light);
	}

	/// <summary>Resolves which cached lit material a proxy came from, if any.</summary>
	private StandardMaterial3D VertexLitSource(ShaderMaterial material) => _vertexLitMaterials.FirstOrDefault(
		entry => ReferenceEquals(entry.Value.Material, material)).Key;

	/// <summary>Gives a lit surface a shader proxy carrying the light's parameters, or restores the plain
	/// material when light is null.</summary>
	private void ApplyVertexLight(ArrayMesh mesh, int surface, StandardMaterial3D material, VertexLight light)
	{
		if (light is null)
		{
			mesh.SurfaceSetMaterial(surface, material);
			return;
		}
		// One proxy exists per source material and is shared by every surface using it. The most
		// recent light's parameters apply to all of them.
		if (!_vertexLitMaterials.TryGetValue(material, out VertexLitMaterial entry))
		{
			entry = new VertexLitMaterial {
				Material = new ShaderMaterial { Shader = VertexLightShader(material, false, true, true), RenderPriority = material.RenderPriority },
				Source = material };
			_vertexLitMaterials.Add(material, entry);
		}
		ShaderMaterial lit = entry.Material;
		// The shader takes exactly three directions and colours. Unfilled slots stay zero.
		var directions = new Vector3[3];
		var colours = new Vector3[3];
		for (int i = 0; i < light.Directions.Length; i++)
		{
			directions[i] = light.Directions[i];
			colours[i] = light.Colours[i];
		}
		lit.SetShaderParameter(VertexLightBack, light.Back);
		lit.SetShaderParameter(VertexLightDirections, new Basis(directions[0], directions[1], directions[2]));
		lit.SetShaderParameter(VertexLightColours, new Basis(colours[0], colours[1], colours[2]));
		lit.SetShaderParameter(VertexLightNormalSteps, light.NormalSteps);
		lit.SetShaderParameter(VertexLightShadeSteps, light.ShadeSteps);
		// Caps the limit so an infinite value reaches the shader as a finite number.
		lit.SetShaderParameter(VertexLightShadeLimit, Math.Min(light.ShadeLimit, 1.0e30f));
		// Skinning is detected from the surface's bone format bit.
		lit.SetShaderParameter(VertexLightSkinned, ((long)mesh.SurfaceGetFormat(surface) & (long)Mesh.ArrayFormat.FormatBones) != 0);
		lit.SetShaderParameter(VertexLightDiffuse, _lightDiffuse.GetValueOrDefault(material, Vector3.One));
		lit.SetShaderParameter(VertexLightSpecular, _lightSpecular.GetValueOrDefault(material, Vector3.Zero));
		lit.SetShaderParameter(VertexLightSpecularPower, _lightSpecularPower.GetValueOrDefault(material, 2f));
		lit.SetShaderParameter(VertexLightSpecularOwn, _lightSpecularOwn.Contains(material));
		var reflection = _lightReflection.GetValueOrDefault(material);
		lit.SetShaderParameter(VertexLightReflectionWindow, reflection.Window);
		lit.SetShaderParameter(VertexLightReflectionStrength, reflection.Strength);
		entry.Changes++;
		SyncVertexLitMaterial(material, entry);
		mesh.SurfaceSetMaterial(surface, lit);
	}

	/// <summary>Recopies the albedo texture and colour from a source material into its proxy when they
	/// changed.</summary>
	private static void SyncVertexLitMaterial(StandardMaterial3D material, VertexLitMaterial lit)
	{
		Texture2D texture = material.AlbedoTexture;
		Color albedo = material.AlbedoColor;
		// Nothing is rewritten when the texture reference and albedo are unchanged since the last
		// sync.
		if (lit.Synced && ReferenceEquals(texture, lit.Texture) && albedo == lit.Albedo)
			return;
		ShaderMaterial proxy = lit.Material;
		// Parameters are rewritten only when they actually change.
		if (!lit.Synced || (texture is not null) != (lit.Texture is not null))
			proxy.SetShaderParameter(VertexLightTextured, texture is not null);
		if (texture is not null)
		{
			if (!lit.Synced || texture != lit.Texture)
				proxy.SetShaderParameter(VertexLightTexture, texture);
		}
		if (!lit.Synced || albedo != lit.Albedo)
			proxy.SetShaderParameter(VertexLightAlbedo, albedo);
		lit.Texture = texture;
		lit.Albedo = albedo;
		lit.Synced = true;
		lit.Changes++;
	}

	/// <summary>Brings every lit proxy up to date with its source material while any vertex light is set.</summary>
	private void SyncVertexLitMaterials()
	{
		// With no scene light and no set lights, proxies are left unsynced.
		if (_vertexLight is null && _setLights.Count == 0)
			return;
		foreach (var (material, lit) in _vertexLitMaterials)
			SyncVertexLitMaterial(material, lit);
	}
}
