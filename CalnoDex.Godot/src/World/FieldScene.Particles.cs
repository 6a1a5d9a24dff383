/*
 * Runs pooled particle effects drawn as camera-facing sprites, builds and caches the shaders and
 * materials they use, injects a depth-ordering vertex step into shader code, and keeps short-lived
 * warm-up copies of meshes in front of the camera. PrepareParticles sizes the pools and builds
 * materials; ResetParticles and SelectParticleBank fill per-bank settings; StartParticles
 * validates every bank, pops a free group and copies those settings onto that group's effects.
 * StopParticles and RetireParticleEffect hand a group back to the free stack once its last bank
 * retires. Group slots, the free stack and per-group live-bank counts are shared by these methods.
 */
using System.Collections.Generic;
using Godot;
using CalnoDex.Display;

namespace CalnoDex.World;

public partial class FieldScene : Node3D, IFieldPresentation
{
	/// <summary>
	/// The ordering vertex step. Rule 0 keeps the renderer's own placement. For rule 1 and up, the
	/// primitive's four corners are read from CUSTOM1..3, and equal third and fourth corners mark a
	/// triangle; a refused vertex goes to clip (2, 2, 2, 1), outside the visible volume. It is the
	/// whole body of an appended vertex(), or the end of an existing one.
	/// </summary>
	private const string OrderVertex =
		"// Writing POSITION anywhere makes the renderer take it for every vertex (its default is vec4(1.0), nothing drawn):\r\n" +
		"// rule 0 places the vertex as the renderer itself would.\r\n" +
		"POSITION = PROJECTION_MATRIX * (MODELVIEW_MATRIX * vec4(VERTEX, 1.0));\r\n" +
		"if (solderen_order_rule > 0.5) {\r\n" +
		"    vec3 solderen_c0 = CUSTOM1.xyz, solderen_c1 = vec3(CUSTOM1.w, CUSTOM2.xy), solderen_c2 = vec3(CUSTOM2.zw, CUSTOM3.x), solderen_c3 = CUSTOM3.yzw;\r\n" +
		"    bool solderen_tri = all(equal(solderen_c2, solderen_c3));\r\n" +
		"    vec4 solderen_v0 = MODELVIEW_MATRIX * vec4(solderen_c0, 1.0), solderen_v1 = MODELVIEW_MATRIX * vec4(solderen_c1, 1.0), solderen_v2 = MODELVIEW_MATRIX * vec4(solderen_c2, 1.0), solderen_v3 = MODELVIEW_MATRIX * vec4(solderen_c3, 1.0);\r\n" +
		"    mat4 solderen_z = mat4(solderen_v0, solderen_v1, solderen_v2, solderen_v3);\r\n" +
		"    bool solderen_refused = false, solderen_touch_x = false, solderen_touch_y = false;\r\n" +
		"    vec2 solderen_ndc[4];\r\n" +
		"    // NDC y points down the shown picture where the projection flips y (PROJECTION_MATRIX[1][1] < 0: Compatibility's\r\n" +
		"    // render target, Vulkan's clip space), up otherwise. The corners are kept as (x, screen-down y); the screen rectangle\r\n" +
		"    // is y up, the winding test screen-down.\r\n" +
		"    float solderen_down = PROJECTION_MATRIX[1][1] < 0.0 ? 1.0 : -1.0;\r\n" +
		"    for (int solderen_i = 0; solderen_i < 4; solderen_i++) {\r\n" +
		"        vec4 solderen_v = solderen_z[solderen_i];\r\n" +
		"        float solderen_sz = -solderen_v.z * solderen_order_table.x;\r\n" +
		"        if (solderen_sz < 0.0 || solderen_sz > 65535.0 || abs(solderen_v.x * solderen_order_table.x) > solderen_order_lateral || abs(solderen_v.y * solderen_order_table.x) > solderen_order_lateral) { solderen_refused = true; break; }\r\n" +
		"        vec4 solderen_p = PROJECTION_MATRIX * solderen_v;\r\n" +
		"        vec2 solderen_n = solderen_p.xy / solderen_p.w; solderen_n.y *= solderen_down;\r\n" +
		"        solderen_ndc[solderen_i] = solderen_n;\r\n" +
		"        if (solderen_p.w <= 0.0 || solderen_n.x < solderen_order_screen.x || solderen_n.x > solderen_order_screen.y || -solderen_n.y < solderen_order_screen.z || -solderen_n.y > solderen_order_screen.w) { solderen_refused = true; break; }\r\n" +
		"        // The touch area (x0, x1, y0, y1; screen-down y): some corner's x and some corner's y must fall inside it.\r\n" +
		"        if (solderen_n.x >= solderen_order_touch.x && solderen_n.x < solderen_order_touch.y) solderen_touch_x = true;\r\n" +
		"        if (solderen_n.y >= solderen_order_touch.z && solderen_n.y < solderen_order_touch.w) solderen_touch_y = true;\r\n" +
		"    }\r\n" +
		"    if (!solderen_refused && solderen_order_touch.x < solderen_order_touch.y && !(solderen_touch_x && solderen_touch_y)) solderen_refused = true;\r\n" +
		"    // Back faces: NCLIP of the first three corners on the shown picture (x right, y down) not positive.\r\n" +
		"    if (!solderen_refused && solderen_order_lateral > 0.0 && solderen_order_screen.x < solderen_order_screen.y) {\r\n" +
		"        vec2 solderen_d1 = solderen_ndc[1] - solderen_ndc[0], solderen_d2 = solderen_ndc[2] - solderen_ndc[0];\r\n" +
		"        if (solderen_order_rule > 0.5 && solderen_cull > 0.5 && solderen_d1.x * solderen_d2.y - solderen_d2.x * solderen_d1.y <= 0.0) solderen_refused = true;\r\n" +
		"    }\r\n" +
		"    float solderen_s0 = floor(-solderen_v0.z * solderen_order_table.x), solderen_s1 = floor(-solderen_v1.z * solderen_order_table.x), solderen_s2 = floor(-solderen_v2.z * solderen_order_table.x), solderen_s3 = floor(-solderen_v3.z * solderen_order_table.x);\r\n" +
		"    if (solderen_tri) solderen_s3 = solderen_s2;\r\n" +
		"    float solderen_order;\r\n" +
		"    if (solderen_order_rule < 1.5) solderen_order = solderen_tri ? floor((solderen_s0 + solderen_s1 + solderen_s2) * solderen_order_table.y) : floor((solderen_s0 + solderen_s1 + solderen_s2 + solderen_s3) * solderen_order_table.z);\r\n" +
		"    else if (solderen_order_rule < 2.5) solderen_order = floor(max(max(solderen_s0, solderen_s1), max(solderen_s2, solderen_s3)) * solderen_order_table.w);\r\n" +
		"    else solderen_order = floor(min(min(solderen_s0, solderen_s1), min(solderen_s2, solderen_s3)) * solderen_order_table.w);\r\n" +
		"    if (floor(solderen_order / solderen_order_entry.x) > solderen_order_last) solderen_refused = true;\r\n" +
		"    // Within an entry the table draws the primitive linked last first, so an earlier primitive of the surface stands nearer.\r\n" +
		"    float solderen_depth = (solderen_order_entry.z + (max(floor(solderen_order / solderen_order_entry.x), 0.0) + min(float(VERTEX_ID / 3) * 0.0005, 0.45)) * solderen_order_entry.w) * solderen_order_entry.y;\r\n" +
		"    vec4 solderen_at = PROJECTION_MATRIX * vec4(0.0, 0.0, -max(solderen_depth, 1e-4), 1.0);\r\n" +
		"    POSITION = PROJECTION_MATRIX * (MODELVIEW_MATRIX * vec4(VERTEX, 1.0));\r\n" +
		"    POSITION.z = solderen_at.z / solderen_at.w * POSITION.w;\r\n" +
		"    // The model's screen bound (frame.z 1 when set): the corners A = centre + (-h, +h) and B = centre + (h, -h) (view\r\n" +
		"    // axes, y up; h the half size) at the centre's view depth (no nearer than frame.w) projected; drawn only while A's x\r\n" +
		"    // and screen-down y lie before the far screen edges and B's beyond the near ones, each widened by the margin. For\r\n" +
		"    // h > 0 that is \"the square meets the screen\"; for h < 0 (A and B trade places) \"the square lies within it\".\r\n" +
		"    // Screen-down y is -NDC y, or NDC y where the projection flips y (Compatibility's render target).\r\n" +
		"    if (solderen_order_frame.z > 0.5) {\r\n" +
		"        vec4 solderen_b = MODELVIEW_MATRIX * vec4(solderen_order_bound.xyz, 1.0);\r\n" +
		"        float solderen_bz = -max(-solderen_b.z, solderen_order_frame.w);\r\n" +
		"        vec4 solderen_a = PROJECTION_MATRIX * vec4(solderen_b.x - solderen_order_bound.w, solderen_b.y + solderen_order_bound.w, solderen_bz, 1.0), solderen_e = PROJECTION_MATRIX * vec4(solderen_b.x + solderen_order_bound.w, solderen_b.y - solderen_order_bound.w, solderen_bz, 1.0);\r\n" +
		"        vec2 solderen_na = solderen_a.xy / solderen_a.w, solderen_ne = solderen_e.xy / solderen_e.w;\r\n" +
		"        if (!(solderen_na.x < 1.0 + solderen_order_frame.x && solderen_ne.x > -1.0 - solderen_order_frame.x && solderen_down * solderen_na.y < 1.0 + solderen_order_frame.y && solderen_down * solderen_ne.y > -1.0 - solderen_order_frame.y)) solderen_refused = true;\r\n" +
		"    }\r\n" +
		"    if (solderen_refused) POSITION = vec4(2.0, 2.0, 2.0, 1.0);\r\n" +
		"}\r\n";

	/// <summary>
	/// Adds the ordering uniforms, the display function and OrderVertex to shader text. The
	/// uniforms go in first, and only then is vertex() searched for, because the insertion shifts
	/// every later index.
	/// </summary>
	private static string WithOrderingCode(string code)
	{
		// Used only when there is no render_mode. The uniforms then go after the first line, or at
		// index 0 if the text has no newline (IndexOf gives -1).
		var head = code.IndexOf('\n');
		var ri = code.IndexOf("render_mode", System.StringComparison.Ordinal);
		// Lands just past the semicolon that ends render_mode. If no semicolon follows it, IndexOf
		// gives -1 and the text goes at index 0.
		var at = ri >= 0 ? code.IndexOf(';', ri) + 1 : head + 1;
		// The defaults leave a shader unchanged: rule 0 keeps the renderer's placement, touch
		// (0,0,0,0) fails x < y so the touch test is skipped, frame.z 0 skips the screen bound,
		// and limits.y 0 turns culling off. The display function is added only when solderen_shown
		// is not already defined, so it is never declared twice.
		code = code.Insert(at, "\n" +
			"instance uniform float solderen_order_rule = 0.0;\n" +
			"instance uniform vec4 solderen_order_table = vec4(1.0);\n" +
			"instance uniform vec4 solderen_order_entry = vec4(1.0, 1.0, 0.0, 1.0);\n" +
			"instance uniform vec4 solderen_order_screen = vec4(-1.0, 1.0, -1.0, 1.0);\n" +
			"instance uniform vec4 solderen_order_limits = vec4(32767.0, 0.0, 3.0e38, 1.0);\n" +
			"#define solderen_order_lateral solderen_order_limits.x\n#define solderen_cull solderen_order_limits.y\n#define solderen_order_last solderen_order_limits.z\n" +
			"instance uniform vec4 solderen_order_bound = vec4(0.0);\ninstance uniform vec4 solderen_order_frame = vec4(0.0);\n" +
			"instance uniform vec4 solderen_order_touch = vec4(0.0);\n" +
			(code.Contains("vec3 solderen_shown(", System.StringComparison.Ordinal) ? "" : DisplayFunction));
		// Runs on the combined text before vertex() is searched, so the search sees the final
		// shader.
		code = CalnoDex.Display.DisplaySpace.WithFunctions(code);
		var mainAt = code.IndexOf("void vertex()", System.StringComparison.Ordinal);
		// With no vertex(), a new one is appended whose whole body is OrderVertex.
		if (mainAt < 0)
		{
			return code + "\nvoid vertex() {\r\n" + OrderVertex + "}\n";
		}
		// The ordering code goes at the end of the existing vertex() body. It runs after the
		// shader's own code, so its POSITION writes are the ones kept.
		return code.Insert(BodyEnd(code, code.IndexOf('{', mainAt)), OrderVertex);
	}
	/// <summary>
	/// The bank chosen by SelectParticleBank; ResetParticles sets it back to 0.
	/// </summary>
	public ParticleBank CurrentParticleBank => _particleBanks[_particleBank];
	public int PreparedParticleCount { get; private set; }
	/// <summary>
	/// Counts running effects, one per active bank per group, not groups.
	/// </summary>
	public int ActiveParticleBanks => ParticleEffects.Count;
	/// <summary>
	/// Groups in use: for example 64 groups with 61 on the free stack gives 3.
	/// </summary>
	public int ActiveParticleGroups => _particleGroups.GetLength(0) - _freeParticleCount;

	/// <summary>Allocates every picture bank's sprite nodes up front, unless they are made on demand. Materials
	/// stay shared by texture, blend, filter and depth; only pooled sprite nodes are replicated.</summary>
	public Error PrepareParticles(System.ReadOnlySpan<int> bankCapacities, int groups = 64, bool onDemand = false)
	{
		// Exactly eight bank capacities and 1 to 64 groups are accepted.
		if (bankCapacities.Length != 8 || groups < 1 || groups > 64)
			return Error.InvalidParameter;
		for (var bank = 0; bank < 8; bank++)
		{
			// Each bank holds at most 32767 sprites; zero leaves a bank without sprites.
			if (bankCapacities[bank] < 0 || bankCapacities[bank] > 32767)
				return Error.InvalidParameter;
		}
		// A later call never reallocates. It only checks that the request fits within the prepared
		// sizes and that every current shape has Normal-depth materials for all three blends. A
		// shape added since the first call has none, so the call fails with
		// FileMissingDependencies.
		if (_particleGroups.GetLength(0) != 0)
		{
			if (groups > _particleGroups.GetLength(0)) return Error.Unconfigured;
			for (var bank = 0; bank < 8; bank++)
				if (bankCapacities[bank] > _particleCapacities[bank]) return Error.Unconfigured;
			foreach (var shape in ParticleShapes.Values)
			{
				if (!_particleMaterials.ContainsKey((shape.Texture, "add", shape.Linear, ParticleDepth.Normal))
					|| !_particleMaterials.ContainsKey((shape.Texture, "subtract", shape.Linear, ParticleDepth.Normal))
					|| !_particleMaterials.ContainsKey((shape.Texture, "mix", shape.Linear, ParticleDepth.Normal)))
					return Error.FileMissingDependencies;
			}
			return Error.Ok;
		}
		foreach (var shape in ParticleShapes.Values)
		{
			// A zero width or non-positive size is refused here because StartParticles divides
			// Size.X by the texture width.
			if (shape.Texture == null || shape.Texture.GetWidth() <= 0 || !shape.Size.IsFinite() || shape.Size.X <= 0f)
				return Error.InvalidData;
			// Twelve cached materials per shape, three blends times four depths, so StartParticles
			// can look any of them up.
			foreach (var blend in new[] { "add", "subtract", "mix" })
				foreach (var depth in new[] { ParticleDepth.Overlay, ParticleDepth.Forward, ParticleDepth.Normal, ParticleDepth.Backward })
					BuildPictureMaterial(shape.Texture, blend, shape.Linear, depth);
		}
		// Slot [group, bank] stays null for zero-capacity banks and, in on-demand mode, until
		// ParticleGroup fills it.
		_particleGroups = new ParticleEffect[groups, 8];
		_freeParticleGroups = new int[groups];
		_particleGroupBanks = new int[groups];
		_freeParticleCount = groups;
		// At most one effect per bank per group is listed at once, so groups * 8 entries always
		// suffice.
		ParticleEffects.EnsureCapacity(groups * 8);
		for (var bank = 0; bank < 8; bank++)
		{
			var count = bankCapacities[bank];
			_particleCapacities[bank] = count;
			// On demand, sprites are made by ParticleGroup when a start first needs them.
			if (count == 0 || onDemand) continue;
			for (var group = 0; group < groups; group++)
			{
				// Hidden until StartParticles shows it; each group and bank gets its own root so a
				// whole effect hides at once.
				var root = new Node3D { Visible = false };
				AddChild(root);
				var effect = new ParticleEffect { Node = root, Group = group, Particles = new Particle[count] };
				_particleGroups[group, bank] = effect;
				for (var i = 0; i < count; i++)
				{
					var sprite = new Sprite3D { Visible = false, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled };
					root.AddChild(sprite);
					// Only applied when a presentation is attached.
					_presentation?.PreparePresentationPose(sprite, true);
					effect.Particles[i] = new Particle { Sprite = sprite };
					PreparedParticleCount++;
				}
			}
		}
		// Filled in reverse so popping from the end hands out low groups first: 3 groups give [2,
		// 1, 0], and the first pop yields 0.
		for (var i = 0; i < groups; i++) _freeParticleGroups[i] = groups - i - 1;
		_particlesOnDemand = onDemand;
		return Error.Ok;
	}

	/// <summary>Returns null when the picture cannot be mapped.</summary>
	public Material PictureMaterial(Texture2D texture, string blend, bool linear = false)
	{
		// Returns null for a missing or empty texture or an unknown blend. Otherwise returns the
		// cached Normal-depth material, building it on first request.
		if (texture == null || texture.GetWidth() <= 0) return null;
		if (blend != "mix" && blend != "add" && blend != "subtract") return null;
		return BuildPictureMaterial(texture, blend, linear, ParticleDepth.Normal);
	}
	ShaderMaterial BuildPictureMaterial(Texture2D texture, string blend, bool linear, ParticleDepth depth)
	{
		// Materials are cached per texture, blend, filter and depth; repeated calls return the
		// same instance.
		if (_particleMaterials.TryGetValue((texture, blend, linear, depth), out var material)) return material;
		// Only Overlay draws without a depth test. The other three depths share one shader and
		// differ only in the depth_bias parameter.
		var drawAfter = (byte)depth != (byte)ParticleDepth.Overlay;
		if (!_particleShaders.TryGetValue((blend, linear, drawAfter), out var shader))
		{
			// Shaders are shared across textures and depths, keyed by blend, filter and depth
			// testing. The vertex step rebuilds the model-view so the quad faces the camera, keeps
			// the node's per-axis scale and rolls by the angle the model's x axis makes in the
			// view plane. The whole sprite takes the depth of its anchor moved by depth_bias along
			// view z.
			shader = new Shader
			{
				Code = DisplaySpace.WithFunctions("shader_type spatial; render_mode unshaded,cull_disabled,depth_draw_never," + (drawAfter ? "" : "depth_test_disabled,")
					+ (blend == "subtract" ? "blend_sub" : blend == "mix" ? "blend_mix" : "blend_add")
					+ "; uniform sampler2D picture:source_color,repeat_disable," + (linear || blend == "add" ? "filter_linear" : "filter_nearest")
					+ "; " + (blend == "add" ? AdditiveHighlightUniform : "")
					+ "uniform float depth_bias=0.0; void vertex(){vec3 stretch=vec3(length(MODEL_MATRIX[0].xyz),length(MODEL_MATRIX[1].xyz),length(MODEL_MATRIX[2].xyz));"
					+ "vec3 right=INV_VIEW_MATRIX[0].xyz;vec3 up=INV_VIEW_MATRIX[1].xyz;float turn=atan(dot(MODEL_MATRIX[0].xyz,up),dot(MODEL_MATRIX[0].xyz,right));"
					+ "vec3 rolled=right*cos(turn)+up*sin(turn);vec3 rolledUp=up*cos(turn)-right*sin(turn);MODELVIEW_MATRIX=VIEW_MATRIX*mat4(vec4(rolled*stretch.x,0.0),vec4(rolledUp*stretch.y,0.0),vec4(INV_VIEW_MATRIX[2].xyz*stretch.z,0.0),MODEL_MATRIX[3]);"
					+ "POSITION=PROJECTION_MATRIX*MODELVIEW_MATRIX*vec4(VERTEX,1.0);"
					+ "vec4 anchor=MODELVIEW_MATRIX[3];anchor.z+=depth_bias;vec4 projected=PROJECTION_MATRIX*anchor;POSITION.z=projected.z/projected.w*POSITION.w;}"
					+ " void fragment(){vec4 c=texture(picture,UV);c.rgb=solderen_in(c.rgb);c*=COLOR;"
					+ (blend == "add" ? AdditiveHighlightFragment : "ALBEDO=c.rgb;") + "ALPHA=c.a;}")
			};
			_particleShaders.Add((blend, linear, drawAfter), shader);
		}
		// Priority 127 makes overlay sprites draw after the depth-tested ones.
		material = new ShaderMaterial { Shader = shader, RenderPriority = drawAfter ? 0 : 127 };
		if (blend == "add")
			material.SetShaderParameter(AdditiveHighlightParameter, _additiveHighlightGain);
		material.SetShaderParameter(ParticlePicture, texture);
		// View space looks down -z, so -1 pushes a Backward sprite one unit farther away and +1
		// pulls a Forward one nearer. Overlay and Normal get no shift.
		material.SetShaderParameter(ParticleDepthBias, depth switch
		{
			ParticleDepth.Backward => -1f,
			ParticleDepth.Forward => 1f,
			_ => 0f,
		});
		_particleMaterials[(texture, blend, linear, depth)] = material;
		return material;
	}
	public Error ResetParticles(string attachment = null, ParticleSpace space = ParticleSpace.Heading, string anchor = "", float headingOffset = 0f,
		bool startOrigin = false)
	{
		// Space must be 0 to 3, and the Anchor space needs both an attachment and a non-empty
		// anchor name.
		if ((byte)space > 3 || !float.IsFinite(headingOffset) || (space == ParticleSpace.Anchor && (attachment == null || anchor == "")))
			return Error.InvalidParameter;
		// A null attachment makes each StartParticles attach to the actor it starts on.
		if (attachment != null && !Actors.ContainsKey(attachment)) return Error.DoesNotExist;
		if (space == ParticleSpace.Anchor)
		{
			var found = false;
			// The anchor may come from any rig bank belonging to the attachment actor.
			foreach (var rig in _rigBanks.Values)
				if (rig.Actor == attachment && rig.Anchors.ContainsKey(anchor)) { found = true; break; }
			if (!found) return Error.Unconfigured;
		}
		// Clears every bank, reselects bank 0 and stores the placement settings that later
		// StartParticles calls copy.
		foreach (var bank in _particleBanks) bank.Reset();
		_particleBank = 0;
		_particleAttachment = attachment;
		_particleSpace = space;
		_particleAnchor = anchor;
		_particleHeadingOffset = headingOffset;
		_particleStartOrigin = startOrigin;
		return Error.Ok;
	}
	public Error SelectParticleBank(int bank, int count, int delay, int emissionTicks)
	{
		// The uint cast also rejects negative banks, and the capacity is indexed only after that
		// check passes. Count may not exceed the prepared capacity.
		if ((uint)bank >= 8 || count < 0 || count > _particleCapacities[bank] || delay < 0 || emissionTicks < 0)
			return Error.InvalidParameter;
		_particleBank = bank;
		// Selecting a bank resets its speed scale, angle and view offsets; its other settings keep their latest values.
		var bankState = _particleBanks[bank];
		bankState.Count = count;
		bankState.Delay = delay;
		bankState.EmissionTicks = emissionTicks;
		bankState.SpeedScale = 1f;
		bankState.Angle = 0f;
		System.Array.Clear(bankState.ViewOffsets);
		return Error.Ok;
	}
	public Error StartParticles(string actor)
	{
		// The stored attachment wins; otherwise the effect follows the starting actor.
		var attachment = _particleAttachment ?? actor;
		// Both the owner and the attachment must be present actors.
		if (!Actors.ContainsKey(actor) || !Actors.TryGetValue(attachment, out var lifetime)) return Error.DoesNotExist;
		if (_particleSpace == ParticleSpace.Anchor && (!Rigs.TryGetValue(attachment, out var rig) || !rig.Anchors.ContainsKey(_particleAnchor)))
			return Error.DoesNotExist;
		// Counts banks with a non-zero count; empty banks are skipped in both passes.
		var active = 0;
		for (var bank = 0; bank < 8; bank++)
		{
			var state = _particleBanks[bank];
			if (state.Count == 0) continue;
			// Any rejection refuses the whole command before checking pool space or changing any bank.
			var invalid = state.Count < 0 || state.Count > _particleCapacities[bank] || state.Delay < 0
				|| state.EmissionTicks < 0 || state.StartDelay < 0 || state.EndDelay < 1
				|| !state.Start.IsFinite() || !state.End.IsFinite() || !state.Gravity.IsFinite()
				|| !state.Size.IsFinite() || !state.SizeDelta.IsFinite() || !state.Color.IsFinite()
				|| !state.ColorDelta.IsFinite() || !float.IsFinite(state.Speed * state.SpeedScale)
				|| !float.IsFinite(state.StartRange) || !float.IsFinite(state.EndRange)
				|| !float.IsFinite(state.Angle) || !float.IsFinite(state.RotationSpeed) || !float.IsFinite(state.Alpha)
				|| !float.IsFinite(state.FadeIn) || !float.IsFinite(state.FadeOut);
			// Only "random", "circle" and "line" are accepted range modes.
			if (!invalid) invalid = state.RangeMode is not ("random" or "circle" or "line");
			if (invalid) return Error.InvalidData;
			if ((byte)state.Depth > 3) return Error.InvalidData;
			// A material exists only if PrepareParticles built it, or PictureMaterial did for
			// Normal depth.
			if (!ParticleShapes.TryGetValue(state.Shape, out var shape)
				|| !_particleMaterials.ContainsKey((shape.Texture, state.Blend, shape.Linear, state.Depth)))
				return Error.FileMissingDependencies;
			active++;
		}
		// Nothing to draw is success, and no group is taken.
		if (active == 0) return Error.Ok;
		// Capacity applies to concurrent groups, never to lifetime command count.
		if (_freeParticleCount == 0) return Error.OutOfMemory;
		// Pops the next free group from the top of the stack.
		var group = _freeParticleGroups[--_freeParticleCount];
		// The group returns to the free stack only after this many banks have retired.
		_particleGroupBanks[group] = active;
		for (var bank = 0; bank < 8; bank++)
		{
			var state = _particleBanks[bank];
			if (state.Count == 0) continue;
			// Preallocated pools return the slot as it is; on demand, the slot is created or grown
			// to this count.
			var effect = ParticleGroup(group, bank, state.Count);
			var shape = ParticleShapes[state.Shape];
			effect.Owner = actor;
			effect.Texture = shape.Texture;
			effect.Linear = shape.Linear;
			// World units per texture pixel, so the sprite spans Size.X: size 2 on a 64-pixel
			// texture gives 0.03125.
			effect.PixelSize = shape.Size.X / shape.Texture.GetWidth();
			effect.Offset = shape.Offset;
			// Copied so later bank changes do not reach an effect that is already running.
			state.ViewOffsets.CopyTo(effect.ViewOffsets, 0);
			effect.Attachment = attachment;
			effect.Space = _particleSpace;
			effect.Anchor = _particleAnchor;
			effect.HeadingOffset = _particleHeadingOffset;
			effect.StartOrigin = _particleStartOrigin;
			effect.Count = state.Count;
			effect.Age = 0;
			effect.Delay = state.Delay;
			effect.EmissionTicks = state.EmissionTicks;
			effect.StartDelay = state.StartDelay;
			effect.EndDelay = state.EndDelay;
			effect.Blend = state.Blend;
			effect.RangeMode = state.RangeMode;
			effect.Prewarm = state.Prewarm;
			effect.RandomRotation = state.RandomRotation;
			effect.Start = state.Start;
			effect.End = state.End;
			// Gravity is stored already turned by the global basis.
			effect.Gravity = Geometry.GlobalBasis * state.Gravity;
			effect.Size = state.Size;
			effect.SizeDelta = state.SizeDelta;
			effect.Color = state.Color;
			effect.ColorDelta = state.ColorDelta;
			effect.StartRange = state.StartRange;
			effect.EndRange = state.EndRange;
			// The speed scale is applied once here, at start.
			effect.Speed = state.Speed * state.SpeedScale;
			effect.Rotation = state.Angle;
			effect.RotationSpeed = state.RotationSpeed;
			effect.Alpha = state.Alpha;
			effect.FadeIn = state.FadeIn;
			effect.FadeOut = state.FadeOut;
			effect.Node.GlobalTransform = Transform3D.Identity;
			// Starts hidden while particles are suspended.
			effect.Node.Visible = !_particlesSuspended;
			var material = _particleMaterials[(shape.Texture, state.Blend, shape.Linear, state.Depth)];
			for (var i = 0; i < effect.Count; i++)
			{
				var particle = effect.Particles[i];
				var sprite = particle.Sprite;
				// Every member starts hidden and not live, with its pose marked for reset.
				particle.Age = -1;
				particle.Live = false;
				particle.ResetPose = true;
				particle.Velocity = Vector3.Zero;
				sprite.Visible = false;
				sprite.Texture = shape.Texture;
				sprite.PixelSize = effect.PixelSize;
				// Dividing by PixelSize turns the world offset into the pixel units Sprite3D uses.
				sprite.Offset = shape.Offset / effect.PixelSize;
				// Uses the same filter rule as the shader: linear for linear shapes and for
				// additive blending.
				sprite.TextureFilter = shape.Linear || state.Blend == "add"
					? BaseMaterial3D.TextureFilterEnum.Linear : BaseMaterial3D.TextureFilterEnum.Nearest;
				sprite.MaterialOverride = material;
			}
			// One list entry per active bank of this group.
			ParticleEffects.Add(effect);
		}
		return Error.Ok;
	}
	ParticleEffect ParticleGroup(int group, int bank, int count)
	{
		var effect = _particleGroups[group, bank];
		// Preallocated pools were sized by PrepareParticles and are used as they are.
		if (!_particlesOnDemand) return effect;
		if (effect == null)
		{
			var root = new Node3D { Visible = false };
			AddChild(root);
			effect = _particleGroups[group, bank] = new ParticleEffect { Node = root, Group = group, Particles = System.Array.Empty<Particle>() };
		}
		// Pools only grow. An effect keeps the largest count it has needed, and existing sprites
		// are reused.
		if (effect.Particles.Length >= count) return effect;
		var particles = new Particle[count];
		System.Array.Copy(effect.Particles, particles, effect.Particles.Length);
		for (var i = effect.Particles.Length; i < count; i++)
		{
			var sprite = new Sprite3D { Visible = false, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled };
			effect.Node.AddChild(sprite);
			_presentation?.PreparePresentationPose(sprite, true);
			particles[i] = new Particle { Sprite = sprite };
			PreparedParticleCount++;
		}
		effect.Particles = particles;
		return effect;
	}
	public void StopParticles(string actor, bool immediate = false)
	{
		// Walks backwards so RemoveAt does not skip the next entry.
		for (var i = ParticleEffects.Count - 1; i >= 0; i--)
		{
			var effect = ParticleEffects[i];
			if (effect.Owner != actor) continue;
			effect.EmissionTicks = 0; // finish current members, spawn no more
			// Without immediate, the effect stays listed with emission stopped; only immediate
			// retires it and removes it here.
			if (immediate)
			{
				RetireParticleEffect(effect);
				ParticleEffects.RemoveAt(i);
			}
		}
	}
	void RetireParticleEffect(ParticleEffect effect)
	{
		// Hides the effect, clears its owner and resets every member so the slot can be handed out
		// again.
		effect.Age = -1;
		effect.Node.Visible = false;
		effect.Owner = "";
		for (var i = 0; i < effect.Count; i++)
		{
			var particle = effect.Particles[i];
			particle.Live = false;
			particle.Age = -1;
			particle.ResetPose = true;
			particle.Sprite.Visible = false;
		}
		// For example, a group started with three active banks goes back on the free stack when
		// the third one retires.
		if (--_particleGroupBanks[effect.Group] == 0)
			_freeParticleGroups[_freeParticleCount++] = effect.Group;
	}

	/// <summary>The warm-up instances, in the order they were bound.</summary>
	public IReadOnlyList<MeshInstance3D> WarmUpDrawings => _warmUps;

	/// <summary>Binds a warm-up instance of every <see cref="MeshInstance3D"/> under <paramref name="root"/>
	/// under the camera, once per mesh and material, so the renderer prepares each model before it is first
	/// shown.</summary>
	public void WarmUpDrawingsUnder(Node root)
	{
		// Nothing is bound without a live camera.
		if (Camera == null || !GodotObject.IsInstanceValid(Camera)) return;
		// Searches recursively, including nodes not owned by root.
		foreach (var node in root.FindChildren("*", "MeshInstance3D", true, false))
		{
			// Skips instances that are already warm-up copies, so a root that contains the camera
			// does not warm its own copies.
			if (node is not MeshInstance3D authored || authored.Mesh == null || _warmUps.Contains(authored)) continue;
			// Once per (mesh, material) pair: reference identity is the key.
			var key = (authored.Mesh.GetInstanceId(), authored.MaterialOverride?.GetInstanceId() ?? 0UL);
			// The warmed set is never cleared here, so a pair warmed once is never warmed again.
			if (!_warmed.Add(key)) continue;
			// The authored model's mesh, materials and render settings, at the warm-up scale.
			var warm = new MeshInstance3D
			{
				Name = "WarmUp",
				Mesh = authored.Mesh,
				MaterialOverride = authored.MaterialOverride,
				MaterialOverlay = authored.MaterialOverlay,
				Layers = authored.Layers,
				CastShadow = authored.CastShadow,
				Transparency = authored.Transparency,
				Position = new Vector3(0f, 0f, -1f),
				Scale = Vector3.One * WarmUpScale,
			};
			// The per-surface overrides travel separately.
			for (var surface = 0; surface < authored.GetSurfaceOverrideMaterialCount(); surface++)
				warm.SetSurfaceOverrideMaterial(surface, authored.GetSurfaceOverrideMaterial(surface));
			// Placed as a child of the camera, one unit in front of it, so it lies in view.
			Camera.AddChild(warm);
			_warmUps.Add(warm);
		}
		// Each call that holds warm-ups restarts the two-step countdown.
		if (_warmUps.Count > 0) _warmUpFrames = 2;
	}

	/// <summary>Removes the warm-up drawings once <see cref="_warmUpFrames"/> steps have carried them.</summary>
	void StepWarmUp()
	{
		// With the count at 2, the first step leaves 1 and returns; the second reaches 0 and
		// queues every copy for freeing.
		if (_warmUps.Count == 0 || --_warmUpFrames > 0) return;
		foreach (var warm in _warmUps)
			if (GodotObject.IsInstanceValid(warm)) warm.QueueFree();
		_warmUps.Clear();
	}

	#region IFieldPresentation
	/// <summary>
	/// Each interface member maps directly onto the matching member of this class.
	/// </summary>
	Node3D IFieldPresentation.Node => this;
	Camera3D IFieldPresentation.Camera => Camera;
	IReadOnlyDictionary<string, Node3D> IFieldPresentation.Actors => Actors;
	int IFieldPresentation.LoadedModels => ModelMeshes.Count;
	WalkSurface[] IFieldPresentation.WalkmeshLayers => WalkmeshLayers;
	string IFieldPresentation.PlayerId { get => PlayerId; set => PlayerId = value; }
	bool IFieldPresentation.ControlEnabled { get => ControlEnabled; set => ControlEnabled = value; }
	int IFieldPresentation.PlayerTriangle => PlayerTriangle;
	bool IFieldPresentation.CameraScriptMode { get => CameraScriptMode; set => CameraScriptMode = value; }
	bool IFieldPresentation.MirrorView { get => MirrorView; set => MirrorView = value; }
	Vector3 IFieldPresentation.CameraEye { get => CameraEye; set => CameraEye = value; }
	Vector3 IFieldPresentation.CameraTarget { get => CameraTarget; set => CameraTarget = value; }
	#endregion
}
