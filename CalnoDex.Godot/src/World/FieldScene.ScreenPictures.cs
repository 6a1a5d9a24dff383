/*
 * Keeps a fixed set of full-screen picture layers, plus keyed screen polygons and screen quads,
 * for the field scene. PrepareScreenPictures builds two canvas layers once, with one Control per
 * picture entry and an offscreen SubViewport. Load, Set and Ease only write per-layer state.
 * AdvanceScreenPictures steps eases once per call and decides whether masked 3D objects are
 * re-rendered over the pictures. RedrawPictures queues redraws, and DrawPicture paints each layer
 * on a 320-by-224 grid. ShowScreenPolygons batches polygons into pooled ImmediateMesh parts under
 * the camera, and PrepareScreenQuads pools 2D draw items per key.
 */
using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Display;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
	/// <summary>
	/// Runs only once, because a non-null _picturesFront marks setup as done, so every public entry
	/// point calls it before touching canvases. Every picture canvas starts under the front layer,
	/// and PlacePicture moves it later.
	/// </summary>
	private void PrepareScreenPictures()
	{
		if (_picturesFront != null)
		{
			return;
		}
		_picturesFront = new CanvasLayer
		{
			Layer = ScreenPicturesFrontLayer,
			Name = "Pictures"
		};
		_picturesBehind = new CanvasLayer
		{
			Layer = ScreenPicturesBehindLayer,
			Name = "PicturesBehind"
		};
		AddChild(_picturesBehind);
		AddChild(_picturesFront);
		for (int i = 0; i < _pictures.Length; i++)
		{
			ScreenPictureLayer layer = _pictures[i];
			Control canvas = new Control
			{
				MouseFilter = Control.MouseFilterEnum.Ignore,
				TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
				AnchorRight = 1.0f,
				AnchorBottom = 1.0f
			};
			// The lambda captures this iteration's canvas and layer, so each Control paints only
			// its own layer whenever QueueRedraw is called on it.
			canvas.Draw += () => DrawPicture(canvas, layer);
			_picturesFront.AddChild(canvas);
			layer.Canvas = canvas;
		}
		// Starts with rendering disabled. AdvanceScreenPictures turns it on only while a front
		// picture covers the room, and points it at the main camera's world.
		_overView = new SubViewport
		{
			Name = "PicturesOver",
			TransparentBg = true,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled
		};
		_overCamera = new Camera3D();
		_overView.AddChild(_overCamera);
		AddChild(_overView);
		_overPicture = new TextureRect
		{
			Texture = _overView.GetTexture(),
			AnchorRight = 1.0f,
			AnchorBottom = 1.0f,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			Visible = false,
			Material = new ShaderMaterial { Shader = new Shader { Code = "shader_type canvas_item;\nrender_mode blend_add;\nvoid fragment() { COLOR = vec4(texture(TEXTURE, UV).rgb, 1.0); }\n" } }
		};
		// Added after the picture canvases, so it is the last child of the front layer and draws
		// above them; its shader adds rgb with alpha forced to 1, so black offscreen pixels add
		// nothing.
		_picturesFront.AddChild(_overPicture);
	}

	/// <summary>
	/// Resets every layer, including those beyond the span's end, which get a null texture and
	/// fill. Each layer goes back to the front layer with Over blend and brightness 0, so nothing
	/// draws until SetScreenPicture raises it. Rows are left as they were.
	/// </summary>
	public void LoadScreenPictures(ReadOnlySpan<(Texture2D Texture, Color? Fill)> layers)
	{
		PrepareScreenPictures();
		for (int i = 0; i < _pictures.Length; i++)
		{
			ScreenPictureLayer layer = _pictures[i];
			PlacePicture(i, false);
			layer.Texture = i < layers.Length ? layers[i].Texture : null;
			layer.Fill = i < layers.Length ? layers[i].Fill : null;
			layer.Position = Vector2.Zero;
			layer.Scale = 1f;
			layer.Brightness = 0f;
			// Tick and Ticks both zero means no ease is running, so ScreenPicturesIdle treats the
			// layer as idle.
			layer.Tick = layer.Ticks = 0;
			layer.Blend = ScreenPictureBlend.Over;
		}
		RedrawPictures();
	}

	/// <summary>
	/// Copies every layer's whole state, including ease progress, so an ease that was running in
	/// the previous scene continues here. If the previous scene never prepared its pictures, this
	/// scene's layers are left untouched.
	/// </summary>
	public void CarryScreenPictures(FieldScene previous)
	{
		if (previous._picturesFront == null)
		{
			return;
		}
		PrepareScreenPictures();
		for (int i = 0; i < _pictures.Length; i++)
		{
			ScreenPictureLayer from = previous._pictures[i];
			ScreenPictureLayer into = _pictures[i];
			into.Texture = from.Texture;
			into.Fill = from.Fill;
			into.Position = from.Position;
			into.StartPosition = from.StartPosition;
			into.EndPosition = from.EndPosition;
			into.Scale = from.Scale;
			into.StartScale = from.StartScale;
			into.EndScale = from.EndScale;
			into.Brightness = from.Brightness;
			into.StartBrightness = from.StartBrightness;
			into.EndBrightness = from.EndBrightness;
			into.Tick = from.Tick;
			into.Ticks = from.Ticks;
			into.Ease = from.Ease;
			into.Blend = from.Blend;
			Array.Copy(from.Rows, into.Rows, into.Rows.Length);
			// Keeps each picture's front or behind placement, which also updates the environment
			// background mode.
			PlacePicture(i, from.Canvas.GetParent() == previous._picturesBehind);
		}
		RedrawPictures();
	}

	public void ClearScreenPictures()
	{
		// An empty span makes every layer's texture and fill null.
		LoadScreenPictures([]);
	}
	/// <summary>
	/// An out-of-range index or any non-finite number returns InvalidParameter before setup or any
	/// change. Otherwise any ease is cancelled by zeroing Tick and Ticks, while texture and fill
	/// stay as they are.
	/// </summary>
	public Error SetScreenPicture(int index, ScreenPictureBlend blend, Vector2 position, float scale, float brightness, bool behind = false, ReadOnlySpan<int> rows = default)
	{
		if (index < 0 || index >= _pictures.Length || !position.IsFinite() || !float.IsFinite(scale) || !float.IsFinite(brightness))
		{
			return Error.InvalidParameter;
		}
		PrepareScreenPictures();
		ScreenPictureLayer layer = _pictures[index];
		PlacePicture(index, behind);
		layer.Blend = blend;
		layer.Position = position;
		layer.Scale = scale;
		layer.Brightness = brightness;
		layer.Tick = layer.Ticks = 0;
		// Rows not supplied default to 320. For example, rows {100, 200} set rows 0 and 1 and
		// leave every later row at 320. Rows are read only by Wipe drawing.
		for (int i = 0; i < layer.Rows.Length; i++)
		{
			layer.Rows[i] = i < rows.Length ? rows[i] : 320;
		}
		RedrawPictures();
		return Error.Ok;
	}

	/// <summary>
	/// Eases from the current values to the targets over ticks calls of AdvanceScreenPictures, and
	/// does not redraw by itself. With ticks of zero or less, Tick 0 is not below Ticks, so no step
	/// ever runs and the values stay. Blend and placement are unchanged.
	/// </summary>
	public Error EaseScreenPicture(int index, Vector2 position, float scale, float brightness, CameraEase ease, int ticks)
	{
		if (index < 0 || index >= _pictures.Length || !position.IsFinite() || !float.IsFinite(scale) || !float.IsFinite(brightness))
		{
			return Error.InvalidParameter;
		}
		PrepareScreenPictures();
		ScreenPictureLayer layer = _pictures[index];
		layer.StartPosition = layer.Position;
		layer.StartScale = layer.Scale;
		layer.StartBrightness = layer.Brightness;
		layer.EndPosition = position;
		layer.EndScale = scale;
		layer.EndBrightness = brightness;
		layer.Ease = ease;
		layer.Tick = 0;
		layer.Ticks = ticks;
		return Error.Ok;
	}

	/// 1F-05 waits only on pictures still easing.
	public bool ScreenPicturesIdle
	{
		get
		{
			// Idle means no layer still has Tick below Ticks.
			foreach (ScreenPictureLayer layer in _pictures)
			{
				if (layer.Tick < layer.Ticks)
				{
					return false;
				}
			}
			return true;
		}
	}

	/// A picture in the FRONT layer viewport: behind sits under the room and cannot cover it.
	public bool ScreenPicturesCoverRoom
	{
		get
		{
			foreach (ScreenPictureLayer layer in _pictures)
			{
				// A null canvas, meaning pictures are not prepared yet, never counts. Fill alone
				// counts here, even though DrawPicture draws nothing without a texture.
				if (layer.Canvas?.GetParent() == _picturesFront && (layer.Texture != null || layer.Fill.HasValue) && (layer.Brightness > 0f || layer.Blend == ScreenPictureBlend.Wipe))
				{
					return true;
				}
			}
			return false;
		}
	}
	/// <summary>
	/// True when any canvas is parented to the behind layer; PlacePicture uses this to choose the
	/// background mode.
	/// </summary>
	private bool PicturesBehind
	{
		get
		{
			foreach (ScreenPictureLayer layer in _pictures)
			{
				if (layer.Canvas != null && layer.Canvas.GetParent() == _picturesBehind)
				{
					return true;
				}
			}
			return false;
		}
	}
	/// <summary>
	/// Gives the canvas a child index equal to the number of lower-index pictures already in the
	/// same layer, so pictures keep index order within each layer. For example, with pictures 0 and
	/// 2 in front and picture 1 moved front, order is 1 and picture 1 lands between them. The
	/// overlay TextureRect is never counted, so pictures stay before it.
	/// </summary>
	private void PlacePicture(int index, bool behind)
	{
		Control canvas = _pictures[index].Canvas;
		Node layer = behind ? _picturesBehind : _picturesFront;
		if (canvas.GetParent() != layer)
		{
			canvas.Reparent(layer, false);
		}
		int order = 0;
		for (int other = 0; other < index; other++)
		{
			if (_pictures[other].Canvas.GetParent() == layer)
			{
				order++;
			}
		}
		layer.MoveChild(canvas, Math.Min(order, layer.GetChildCount() - 1));
		bool behindCamera = PicturesBehind;
		// The environment is not created just to set ClearColor. It is touched only when one
		// already exists or a picture sits behind, in which case Canvas background mode shows
		// canvas layers up to ScreenPicturesBehindLayer behind the 3D scene.
		if (FieldEnvironment == null && !behindCamera)
		{
			return;
		}
		PrepareEnvironment();
		FieldEnvironment.Environment.BackgroundMode = behindCamera ? Godot.Environment.BGMode.Canvas : Godot.Environment.BGMode.ClearColor;
		FieldEnvironment.Environment.BackgroundCanvasMaxLayer = ScreenPicturesBehindLayer;
	}

	/// <summary>
	/// Each call raises Tick by one for every easing layer and lerps all three values by the eased
	/// fraction. For example, with Ticks 4 the third call gives Tick 3 and passes 0.75 to
	/// Ease.Apply; the fourth passes exactly 1.
	/// </summary>
	private void AdvanceScreenPictures()
	{
		bool moved = false;
		foreach (ScreenPictureLayer layer in _pictures)
		{
			if (layer.Tick < layer.Ticks)
			{
				layer.Tick++;
				moved = true;
				float weight = layer.Ease.Apply((float)layer.Tick / layer.Ticks);
				layer.Position = layer.StartPosition.Lerp(layer.EndPosition, weight);
				layer.Scale = Mathf.Lerp(layer.StartScale, layer.EndScale, weight);
				layer.Brightness = Mathf.Lerp(layer.StartBrightness, layer.EndBrightness, weight);
			}
		}
		if (moved)
		{
			RedrawPictures();
		}
		// While a front picture covers the room and a mask is set, objects on the mask are taken
		// off the main camera and drawn by _overCamera into the SubViewport, which shows
		// additively over the pictures. Otherwise they return to the main camera and the viewport
		// stops rendering.
		bool over = ScreenPicturesCoverRoom && ScreenPicturesOverMask != 0;
		Camera.CullMask = over ? Camera.CullMask & ~ScreenPicturesOverMask : Camera.CullMask | ScreenPicturesOverMask;
		_overPicture.Visible = over;
		_overView.RenderTargetUpdateMode = over ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
		if (!over)
		{
			return;
		}
		// The world and every projection setting are copied on each call, so the overlay camera
		// stays aligned as the main camera moves.
		_overView.World3D = Camera.GetViewport().World3D;
		_overView.Size = (Vector2I)GetViewport().GetVisibleRect().Size;
		_overCamera.CullMask = ScreenPicturesOverMask;
		_overCamera.GlobalTransform = Camera.GlobalTransform;
		_overCamera.KeepAspect = Camera.KeepAspect;
		_overCamera.Fov = Camera.Fov;
		_overCamera.Near = Camera.Near;
		_overCamera.Far = Camera.Far;
		_overCamera.HOffset = Camera.HOffset;
		_overCamera.VOffset = Camera.VOffset;
		_overCamera.Projection = Camera.Projection;
		_overCamera.Size = Camera.Size;
		_overCamera.FrustumOffset = Camera.FrustumOffset;
	}
	/// <summary>
	/// Painting itself happens later in DrawPicture through each canvas's Draw signal. Layers
	/// without a canvas, before preparation, are skipped.
	/// </summary>
	private void RedrawPictures()
	{
		foreach (ScreenPictureLayer layer in _pictures)
		{
			if (layer.Canvas != null)
			{
				// Only QuarterAdd, and AddUntilFull at any brightness other than 1, draw with add. The
				// material is swapped only when that changes.
				bool additive = layer.Blend == ScreenPictureBlend.QuarterAdd || (layer.Blend == ScreenPictureBlend.AddUntilFull && layer.Brightness != 1f);
				if (additive != (layer.Canvas.Material is CanvasItemMaterial))
				{
					layer.Canvas.Material = additive ? new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add } : null;
				}
				layer.Canvas.QueueRedraw();
			}
		}
	}

	/// <summary>
	/// Finds the largest cell that fits the 320-by-224 grid in the canvas, with DialoguePixelAspect
	/// widening cells, and centres the grid. For example, a 1280 by 720 canvas with aspect 1 gives
	/// scale min(4, 3.214) = 3.214, a grid about 1028.6 wide, origin x about 125.7 and origin y 0.
	/// </summary>
	private void DrawPicture(Control canvas, ScreenPictureLayer layer)
	{
		// Wipe still draws at zero brightness, because there brightness only chooses direction.
		// ScreenPicturesCoverRoom follows the same rule.
		if (layer.Texture == null || (layer.Brightness <= 0f && layer.Blend != ScreenPictureBlend.Wipe))
		{
			return;
		}
		Vector2 continent = canvas.GetRect().Size;
		float pixel = DialoguePixelAspect;
		float scale = Math.Min(continent.X / (320f * pixel), continent.Y / 224f);
		Vector2 cell = new Vector2(scale * pixel, scale);
		Vector2 origin = (continent - new Vector2(320, 224) * cell) / 2f;
		// Over pictures in the front layer black out the margins around the grid, so nothing
		// beneath shows at the sides.
		if (layer.Blend == ScreenPictureBlend.Over && canvas.GetParent() == _picturesFront && (origin.X > 0 || origin.Y > 0))
		{
			canvas.DrawRect(new Rect2(0, 0, origin.X, continent.Y), Colors.Black);
			canvas.DrawRect(new Rect2(continent.X - origin.X, 0, origin.X, continent.Y), Colors.Black);
			canvas.DrawRect(new Rect2(0, 0, continent.X, origin.Y), Colors.Black);
			canvas.DrawRect(new Rect2(0, continent.Y - origin.Y, continent.X, origin.Y), Colors.Black);
		}
		// In Wipe mode, Scale is the progress and Brightness only picks the side. Below 1 the row
		// grows in; above 1 it withdraws. At exactly 1 every row is full width.
		if (layer.Blend == ScreenPictureBlend.Wipe)
		{
			float amount = layer.Scale;
			bool open = layer.Brightness != 0f;
			Vector2 size = layer.Texture.GetSize();
			// Each row draws columns low to high out of 320. For example, with a row value of 320
			// and amount 0.5, shut is 160: closed draws the left half, open draws the right half.
			// At amount 1.5, open with reach 160 keeps the left half.
			for (int source = 0; source < layer.Rows.Length; source++)
			{
				int low = 0;
				int high = 320;
				if (amount < 1f)
				{
					int shut = (int)(layer.Rows[source] * amount);
					if (open)
					{
						low = 320 - shut;
					}
					else
					{
						high = shut;
					}
				}
				else if (amount > 1f)
				{
					int reach = (int)(layer.Rows[source] * (amount - 1f));
					if (open)
					{
						high = 320 - reach;
					}
					else
					{
						low = reach;
					}
				}
				low = Math.Clamp(low, 0, 320);
				high = Math.Clamp(high, 0, 320);
				if (high <= low)
				{
					continue;
				}
				// Column edges scale across the full canvas width rather than the grid. The fill
				// therefore reaches into the margins, while the texture span is converted back to
				// texel columns and clipped to the texture's width.
				float l = low / 320f * continent.X;
				float r = high / 320f * continent.X;
				float screenY = origin.Y + source * cell.Y;
				if (layer.Fill is { } fill)
				{
					canvas.DrawRect(new Rect2(l, screenY, r - l, cell.Y), fill);
				}
				// Rows beyond the texture's height still get the fill but no texture.
				if (source >= size.Y)
				{
					continue;
				}
				int left = (int)Math.Max(0.0, (l - origin.X) / cell.X);
				int right = (int)Math.Min(size.X, (r - origin.X) / cell.X);
				if (right > left)
				{
					canvas.DrawTextureRectRegion(layer.Texture, new Rect2(origin.X + left * cell.X, screenY, (right - left) * cell.X, cell.Y), new Rect2(left, source, right - left, 1));
				}
			}
			return;
		}
		// Outside Wipe, the texture is sized by Scale in grid units and centred on (160, 120) plus
		// Position. For example, a 64 by 32 texture at scale 2 and zero position spans (96, 88) to
		// (224, 152) before mapping to pixels.
		Vector2 drawn = layer.Texture.GetSize() * layer.Scale;
		Vector2 centre = new Vector2(160, 120) + layer.Position;
		// Tone is capped at 2, and QuarterAdd pictures are scaled further by GroundShare (a quarter).
		float tone = Math.Min(2f, layer.Brightness) * (layer.Blend == ScreenPictureBlend.QuarterAdd ? GroundShare : 1f);
		Rect2 area = new Rect2(origin + (centre - drawn / 2f) * cell, drawn * cell);
		Rect2 room = new Rect2(origin, new Vector2(320, 224) * cell);
		if (layer.Fill is { } paint)
		{
			// When the area encloses the whole grid, the fill paints the entire canvas, margins
			// included; otherwise it paints only the area.
			canvas.DrawRect(area.Encloses(room) ? new Rect2(Vector2.Zero, continent) : area, new Color(paint.R * tone, paint.G * tone, paint.B * tone, 1f));
		}
		canvas.DrawTextureRect(layer.Texture, area, false, new Color(tone, tone, tone, 1f));
	}

	/// <summary>
	/// Every polygon is checked before anything changes, so bad data returns InvalidData and leaves
	/// the key's previous display in place. The key's parts are then cleared and rebuilt.
	/// Consecutive polygons sharing a texture and blend form one surface, each mesh takes up to 256
	/// surfaces, and new parts are created under the camera only when the pool runs out.
	/// </summary>
	public Error ShowScreenPolygons(string key, IReadOnlyList<ScreenPolygon> polygons)
	{
		if (key.Length == 0)
		{
			return Error.InvalidParameter;
		}
		foreach (ScreenPolygon polygon in polygons)
		{
			if (polygon.Corners is not { Length: 3 or 4 } || polygon.Uv?.Length != polygon.Corners.Length || polygon.Colors?.Length != polygon.Corners.Length || !float.IsFinite(polygon.Depth) || polygon.Depth <= 0f || polygon.Blend is not (CanvasItemMaterial.BlendModeEnum.Mix or CanvasItemMaterial.BlendModeEnum.Add or CanvasItemMaterial.BlendModeEnum.Sub))
			{
				return Error.InvalidData;
			}
			for (int corner = 0; corner < polygon.Corners.Length; corner++)
			{
				Color colour = polygon.Colors[corner];
				if (!polygon.Corners[corner].IsFinite() || !polygon.Uv[corner].IsFinite() || !float.IsFinite(colour.R) || !float.IsFinite(colour.G) || !float.IsFinite(colour.B) || !float.IsFinite(colour.A))
				{
					return Error.InvalidData;
				}
			}
		}
		if (ScreenLayer == null)
		{
			CreateScreenLayer();
		}
		if (!_screenPolygons.TryGetValue(key, out ScreenPolygonDisplay display))
		{
			_screenPolygons.Add(key, display = new ScreenPolygonDisplay());
		}
		foreach ((MeshInstance3D part, ImmediateMesh surfaces) in display.Parts)
		{
			surfaces.ClearSurfaces();
			part.Visible = false;
		}
		int parts = 0;
		// Starting at 256 forces the first run to open a part.
		int left = 256;
		int order = 0;
		ImmediateMesh mesh = null;
		// Corners are in DialogueLayer coordinates. They are taken to viewport space, then placed
		// at each polygon's depth in front of the camera.
		Transform2D toViewport = DialogueLayer.GetGlobalTransformWithCanvas();
		ScreenDepthPlacement place = new ScreenDepthPlacement(Camera);
		for (int start = 0; start < polygons.Count; )
		{
			ScreenPolygon first = polygons[start];
			int end = start;
			// A run ends at the first polygon whose texture or blend differs. Each run gets the
			// next order value, which becomes its render priority slot.
			while (end < polygons.Count && polygons[end].Texture == first.Texture && polygons[end].Blend == first.Blend)
			{
				end++;
			}
			if (left == 256)
			{
				if (parts == display.Parts.Count)
				{
					ImmediateMesh fresh = new ImmediateMesh();
					MeshInstance3D created = new MeshInstance3D
					{
						Mesh = fresh,
						CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
					};
					Camera.AddChild(created);
					display.Parts.Add((created, fresh));
				}
				(MeshInstance3D part, mesh) = display.Parts[parts++];
				part.Transform = Transform3D.Identity;
				part.Visible = true;
				left = 0;
				part.SetInstanceShaderParameter(AffineParameter, AffineValue);
			}
			left++;
			mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, ScreenPolygonMaterial(first.Texture, first.Blend, order++));
			for (; start < end; start++)
			{
				ScreenPolygon polygon = polygons[start];
				void Corner(int corner)
				{
					Color colour = polygon.Colors[corner];
					// Colour channels are capped at ColourMost and then scaled by ColourCarry;
					// alpha passes through unchanged.
					mesh.SurfaceSetColor(new Color(Math.Min(colour.R, ColourMost) * ColourCarry, Math.Min(colour.G, ColourMost) * ColourCarry, Math.Min(colour.B, ColourMost) * ColourCarry, colour.A));
					mesh.SurfaceSetUV(polygon.Uv[corner]);
					mesh.SurfaceAddVertex(place.AtLocal(toViewport * polygon.Corners[corner], polygon.Depth));
				}
				Corner(0);
				Corner(1);
				Corner(2);
				// A quad becomes triangles 0-1-2 and 1-3-2, so its corners are read in strip order
				// rather than around the edge.
				if (polygon.Corners.Length == 4)
				{
					Corner(1);
					Corner(3);
					Corner(2);
				}
			}
			mesh.SurfaceEnd();
		}
		return Error.Ok;
	}

	/// <summary>
	/// Parts stay pooled under the key for the next ShowScreenPolygons call, and an unknown key
	/// does nothing.
	/// </summary>
	public void HideScreenPolygons(string key)
	{
		if (_screenPolygons.TryGetValue(key, out ScreenPolygonDisplay display))
		{
			foreach ((MeshInstance3D part, ImmediateMesh mesh) in display.Parts)
			{
				part.Visible = false;
				mesh.ClearSurfaces();
			}
		}
	}
	private ShaderMaterial ScreenPolygonMaterial(Texture2D texture, CanvasItemMaterial.BlendModeEnum blend, int order)
	{
		// Materials are cached per texture, blend and slot, and one shader per blend is shared.
		// Every order above 127 shares slot 127.
		int slot = Math.Clamp(order, 0, 127);
		if (_screenPolygonMaterials.TryGetValue((texture, blend, slot), out ShaderMaterial material))
		{
			return material;
		}
		if (!ScreenPolygonShaders.TryGetValue(blend, out Shader shader))
		{
			string option = blend switch
			{
				CanvasItemMaterial.BlendModeEnum.Add => "blend_add",
				CanvasItemMaterial.BlendModeEnum.Sub => "blend_sub",
				_ => "blend_mix"
			};
			ScreenPolygonShaders[blend] = shader = new Shader { Code = WithAffineTextures(DisplaySpace.WithFunctions($$"""
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, {{option}};
vec3 solderen_shown(vec3 v) {
    vec3 y = pow((clamp(v, 0.0, 1.0) + vec3(0.055)) / 1.055, vec3(2.4));
    vec3 x = pow(y, vec3(1.0 / 2.2));
    for (int i = 0; i < 5; i++) {
        vec3 f = x * (x * (x * 0.305306011 + 0.682171111) + 0.012522878) - y;
        vec3 d = x * (x * 0.915918033 + 1.364342222) + 0.012522878;
        x = max(x - f / d, vec3(0.0));
    }
    return x;
}
uniform sampler2D polygon_texture : filter_nearest;
uniform bool textured = false;
uniform float colour_step = 0.0;
void fragment() {
	vec4 texel = textured ? texture(polygon_texture, UV) : vec4(1.0);
	if (textured && colour_step > 0.0) texel.rgb = floor(texel.rgb * 31.0 + 0.5) * (8.0 / 255.0);
	vec3 shown = min(texel.rgb * COLOR.rgb * (255.0 / 128.0), vec3(1.0));
	if (colour_step > 0.0) shown = floor(shown * (255.0 / colour_step) + 0.002) * (colour_step / 255.0);
	ALBEDO = OUTPUT_IS_SRGB ? solderen_shown(shown) : solderen_out(shown);
	ALPHA = texel.a * COLOR.a;
}
""")) };
		}
		material = new ShaderMaterial
		{
			Shader = shader,
			RenderPriority = slot
		};
		// Without a texture the shader uses white, so only vertex colour shows, and
		// polygon_texture is left unset.
		material.SetShaderParameter("textured", texture != null);
		material.SetShaderParameter(ColourStepParameter, ColourStep);
		if (texture != null)
		{
			material.SetShaderParameter("polygon_texture", texture);
		}
		return _screenPolygonMaterials[(texture, blend, slot)] = material;
	}

	/// Prepare reusable 2D draw items.
	public Error PrepareScreenQuads(string key, int count)
	{
		// A key's Control under DialogueLayer and anchor under Geometry are created only once. The
		// white texture and the three blend materials are shared and made only on first use. Items
		// are added until there are count of them, and a smaller count never removes any.
		if (key.Length == 0 || count < 0)
		{
			return Error.InvalidParameter;
		}
		if (ScreenLayer == null)
		{
			CreateScreenLayer();
		}
		if (!ScreenQuads.TryGetValue(key, out ScreenQuadDisplay display))
		{
			Control control = new Control
			{
				MouseFilter = Control.MouseFilterEnum.Ignore,
				Visible = false
			};
			DialogueLayer.AddChild(control);
			Node3D anchor = new Node3D();
			Geometry.AddChild(anchor);
			_presentation?.PreparePresentationPose(anchor, false);
			display = new ScreenQuadDisplay { Control = control, Anchor = anchor };
			ScreenQuads.Add(key, display);
		}
		if (_screenWhiteTexture == null)
		{
			using Image image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
			image.Fill(Colors.White);
			_screenWhiteTexture = ImageTexture.CreateFromImage(image);
		}
		if (_screenBlendMaterials.Count == 0)
		{
			_screenBlendMaterials.Add(CanvasItemMaterial.BlendModeEnum.Mix, new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Mix });
			_screenBlendMaterials.Add(CanvasItemMaterial.BlendModeEnum.Add, new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add });
			_screenBlendMaterials.Add(CanvasItemMaterial.BlendModeEnum.Sub, new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Sub });
		}
		display.Drawings.EnsureCapacity(count);
		// Each new pair appends a BackBufferCopy directly before its TextureRect, both hidden, and
		// the two lists grow in step.
		while (display.Drawings.Count < count)
		{
			BackBufferCopy copy = new BackBufferCopy
			{
				CopyMode = BackBufferCopy.CopyModeEnum.Viewport,
				Visible = false
			};
			display.Control.AddChild(copy);
			display.Copies.Add(copy);
			TextureRect drawing = new TextureRect
			{
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.Scale,
				TextureFilter = CanvasItem.TextureFilterEnum.ParentNode,
				MouseFilter = Control.MouseFilterEnum.Ignore,
				Visible = false
			};
			display.Control.AddChild(drawing);
			display.Drawings.Add(drawing);
		}
		return Error.Ok;
	}
}
