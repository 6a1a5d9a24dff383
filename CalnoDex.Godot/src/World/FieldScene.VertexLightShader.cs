/*
 * Builds an unshaded Godot spatial shader that lights each vertex itself from a per-vertex normal
 * and three directional lights packed into mat3 uniforms, and caches it. The material's cull,
 * transparency, blend, depth, fog and filter settings, along with the three flags, pick the
 * render_mode text and the fragment's alpha line. All of these go into a string key, so one Shader
 * object serves every call with the same combination. After formatting, an sRGB helper is spliced
 * in, and the code passes through DisplaySpace.WithFunctions before it is cached.
 */
namespace CalnoDex.World;

public partial class FieldScene : Godot.Node3D, IFieldPresentation
{
    /// <summary>
    /// ownLight splices in OwnLightUniforms and OwnLightChoice; without it the scene's
    /// light_directions and light_colours are used. actorSpecular declares solderen_specular as an
    /// instance uniform; without it, solderen_specular is a #define of solderen_order_limits.w.
    /// </summary>
    internal static Godot.Shader VertexLightShader(
        Godot.StandardMaterial3D material,
        bool fading = false,
        bool ownLight = true,
        bool actorSpecular = true)
    {
        // Back and Front keep their own cull; Disabled and any other value draw both faces.
        var cull = material.CullMode switch
        {
            Godot.BaseMaterial3D.CullModeEnum.Back => "cull_back",
            Godot.BaseMaterial3D.CullModeEnum.Front => "cull_front",
            _ => "cull_disabled",
        };
        // For a material with no alpha transparency, a fade takes its alpha from solderen_alpha alone
        // and ignores the texel's alpha.
        var triangles = material.Transparency is not (Godot.BaseMaterial3D.TransparencyEnum.Alpha or
            Godot.BaseMaterial3D.TransparencyEnum.AlphaScissor or Godot.BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass);
        // A fade always blends, and fading also turns cut and hashed off, so a fade overrides
        // scissor and depth-prepass handling.
        var blended = material.Transparency == Godot.BaseMaterial3D.TransparencyEnum.Alpha || fading;
        var cut = !fading && material.Transparency == Godot.BaseMaterial3D.TransparencyEnum.AlphaScissor;
        // A depth-prepass material's alpha is forced to 1.0 at or above the threshold, so only
        // texels below it stay translucent.
        var hashed = !fading && material.Transparency == Godot.BaseMaterial3D.TransparencyEnum.AlphaDepthPrePass;
        // Blended materials map Add and Sub to their own modes and any other blend mode to
        // blend_mix; opaque and scissor materials add nothing and keep the default.
        var mode = hashed
            ? ", depth_prepass_alpha, blend_mix"
            : blended
                ? material.BlendMode switch
                {
                    Godot.BaseMaterial3D.BlendModeEnum.Add => ", blend_add",
                    Godot.BaseMaterial3D.BlendModeEnum.Sub => ", blend_sub",
                    _ => ", blend_mix",
                }
                : "";
        // A fade writes depth even while blending. A blended material with depth drawing disabled
        // writes none.
        var depth = fading ? ", depth_draw_always"
            : blended && material.DepthDrawMode == Godot.BaseMaterial3D.DepthDrawModeEnum.Disabled
                ? ", depth_draw_never" : "";
        var fog = material.DisableFog ? ", fog_disabled" : "";
        // Only the two plain linear filters sample linearly; every other value, anisotropic ones
        // included, samples nearest.
        var filter = material.TextureFilter is Godot.BaseMaterial3D.TextureFilterEnum.Linear or
            Godot.BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps
            ? "filter_linear" : "filter_nearest";
        // Every input that changes the generated text is in the key, with bools printed as True or
        // False. For example, an opaque back-culled linear material that isn't fading, with both
        // flags on and threshold 0.5, gives
        // cull_back|filter_linear|False|False|0.5|False|True|True.
        var key = cull + mode + depth + fog + "|" + filter + "|" + cut + "|" + hashed
            + "|" + material.AlphaScissorThreshold + "|" + fading + "|"
            + ownLight + "|" + actorSpecular + (fading && triangles ? "|opaque" : "");
        // A hit returns the very Shader object handed to earlier callers.
        if (VertexLightShaders.TryGetValue(key, out var cached)) return cached;
        // The invariant culture keeps a dot as the decimal separator in the shader text whatever
        // the locale.
        var threshold = material.AlphaScissorThreshold.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        // A whole number prints without a point, for example 1 as "1", which the shader language
        // would read as an int where a float is needed, so it becomes 1.0; exponent forms such as
        // 1E-05 are already float literals.
        if (!threshold.Contains('.') && !threshold.Contains('E')) threshold += ".0";
        // vertex() takes the normal from CUSTOM0 (or, when skinned with a nonzero NORMAL, NORMAL's
        // direction at CUSTOM0's length), turns it and divides by the first model column's length.
        // It then gets one clamped dot product per light from n * directions. Steps quantise by
        // floor: with normal_steps 4, a value of 0.6 becomes 0.5. A negative tint wraps: c -0.5
        // with white COLOR gives tinted -64, mod 192, shade 1.5. fragment() multiplies the texel
        // by shade, adds specular and reflection, and caps the result at 1.
        var shader = new Godot.Shader
        {
            Code =
$@"shader_type spatial;
render_mode unshaded, {cull}{mode}{depth}{fog};
uniform sampler2D albedo_texture : {filter}, repeat_disable;
uniform bool textured = false;
uniform vec4 albedo_color = vec4(1.0);
uniform vec3 light_back = vec3(0.0);
uniform mat3 light_directions = mat3(0.0);
uniform mat3 light_colours = mat3(0.0);
uniform float normal_steps = 0.0;
uniform float shade_steps = 0.0;
uniform float shade_limit = 1e30;
uniform bool skinned = false;
uniform vec3 light_diffuse = vec3(1.0);
uniform vec3 light_specular = vec3(0.0);
uniform float light_specular_power = 2.0;
uniform bool light_specular_own = false;
uniform vec4 reflection_window = vec4(0.0);
uniform float reflection_strength = 0.0;
instance uniform vec4 solderen_light_back = vec4(0.0);
instance uniform vec3 solderen_tint = vec3(1.0);
{(actorSpecular
    ? "instance uniform float solderen_specular = 1.0;"
    : "#define solderen_specular solderen_order_limits.w")}
uniform float solderen_alpha = 1.0;
{(ownLight ? OwnLightUniforms : "")}
varying vec3 shade;
varying vec3 shine;
varying vec2 reflection_uv;
void vertex() {{
    mat3 turn = mat3(MODEL_MATRIX);
    vec3 source = skinned && dot(NORMAL, NORMAL) > 0.0 ? normalize(NORMAL) * length(CUSTOM0.xyz) : CUSTOM0.xyz;
    vec3 n = turn * source / max(length(turn[0]), 1e-12);
    // An actor with a light of its own (SetActorVertexLight) is lit by it in place of the scene's.
    {(ownLight ? OwnLightChoice
    : "mat3 directions = light_directions; mat3 colours = light_colours;")}
    vec3 ir = max(n * directions, vec3(0.0));
    if (normal_steps > 0.0) ir = floor(ir * normal_steps) / normal_steps;
    vec3 c = (solderen_light_back.w > 0.0 ? solderen_light_back.xyz : light_back) + light_diffuse * (colours * ir);
    if (shade_steps > 0.0) c = floor(c * shade_steps) / shade_steps;
    shade = clamp(c, vec3(0.0), vec3(shade_limit));
    // The lit program stops the light times the vertex colour at 128, the texel as it is, before it adds the
    // specular light (Xenosaga's VU1 0x1d18-0x1d20: MINI 255, then MINI 128): a light brighter than that
    // brightens nothing but the specular.
    shade = min(shade, vec3(1.0) / max(COLOR.rgb, vec3(1e-6)));
    // The specular light: each light's colour by max(0, L·R)^power, R the direction to the eye reflected about the
    // normal, to the material's power, times its specular colour, capped at 1; the texel takes it as it takes the light.
    shine = vec3(0.0);
    if (any(greaterThan(light_specular, vec3(0.0)))) {{
        vec3 eye = normalize(CAMERA_POSITION_WORLD - (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz);
        vec3 r = 2.0 * n * dot(n, eye) - eye;
        vec3 s = max(r * directions, vec3(0.0));
        // max(0, L·R) to the material's power: squared, then squared again as many times as the material
        // says (Xenosaga's VU1 0x1dd0 loop on 1008.x).
        shine = min((colours * pow(s, vec3(light_specular_power))) * light_specular * (light_specular_own ? 1.0 : solderen_specular), vec3(1.0));
    }}
    // The reflection: the direction to the eye reflected about the normal, taken into the frame of the lights
    // as the diffuse and specular light take the normal (its x and y the first two lights' L·R), from -1..1
    // across the reflected picture's window (Xenosaga's VU1 0x1d58: the 973 matrix, then 1004, the unit).
    reflection_uv = vec2(0.0);
    if (reflection_strength > 0.0) {{
        vec3 eye = normalize(CAMERA_POSITION_WORLD - (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz);
        vec3 nn = normalize(n);
        vec3 r = (2.0 * nn * dot(nn, eye) - eye) * directions;
        reflection_uv = (r.xy + 1.0) * 0.5;
    }}
    // A console's lit vertex colour is clamped above (255) but not below: a light keyed negative (an effect
    // taking light away) leaves the channel it takes most from below zero, and the frame's packed colour
    // keeps only its low byte, so that channel wraps round (modulo 256) to bright: Lightning Blast's
    // darkening light (-100, -30, -60) turns Shion red, not dark (longplay 948.4 s). The vertex colour
    // counts 128 to the texel's own shade.
    vec3 tinted = c * COLOR.rgb * 128.0;
    vec3 wrapped = mod(trunc(tinted), 256.0) / 128.0 / max(COLOR.rgb, vec3(1e-6));
    shade = mix(shade, wrapped, vec3(lessThanEqual(tinted, vec3(-1.0))));
}}
void fragment() {{
    vec4 texel = textured ? texture(albedo_texture, UV) : vec4(1.0);
    vec4 c = texel * COLOR * albedo_color * vec4(solderen_tint, 1.0);
    vec3 g = min(c.rgb * shade + texel.rgb * albedo_color.rgb * solderen_tint * shine, vec3(1.0));
    if (reflection_strength > 0.0 && textured) {{
        vec2 at = reflection_window.xz + clamp(reflection_uv, vec2(0.0), vec2(1.0)) * reflection_window.yw;
        g = min(g + texture(albedo_texture, at).rgb * reflection_strength * solderen_tint, vec3(1.0));
    }}
    // The output space: sRGB itself (Compatibility), display values (display space), else linear.
    ALBEDO = OUTPUT_IS_SRGB ? solderen_shown(g) : solderen_out(g);
    {(fading && triangles ? "ALPHA = solderen_alpha;" : blended ? "ALPHA = c.a * solderen_alpha;"
        : cut ? $"ALPHA = c.a; ALPHA_SCISSOR_THRESHOLD = {threshold};"
        : hashed ? $"ALPHA = c.a >= {threshold} ? 1.0 : c.a;" : "")}
}}"
        };
        // The first render_mode sits on the code's second line, and its mode list holds only
        // commas, so the next semicolon ends that statement.
        var at = shader.Code.IndexOf("render_mode", System.StringComparison.Ordinal);
        // The helper goes just after the render_mode statement's semicolon. That keeps shader_type
        // and render_mode first, and defines solderen_shown before fragment() calls it.
        shader.Code = shader.Code.Insert(shader.Code.IndexOf(';', at) + 1,
            "\nvec3 solderen_shown(vec3 v) {\n"
            // The sRGB transfer, then the inverse of its cubic fit by Newton's method from a 2.2 gamma guess.
            + "    vec3 y = pow((clamp(v, 0.0, 1.0) + vec3(0.055)) / 1.055, vec3(2.4));\n"
            + "    vec3 x = pow(y, vec3(1.0 / 2.2));\n"
            + "    for (int i = 0; i < 5; i++) {\n"
            + "        vec3 f = x * (x * (x * 0.305306011 + 0.682171111) + 0.012522878) - y;\n"
            + "        vec3 d = x * (x * 0.915918033 + 1.364342222) + 0.012522878;\n"
            + "        x = max(x - f / d, vec3(0.0));\n"
            + "    }\n    return x;\n}\n");
        // This rewrite runs last, after the helper splice, so the cached Shader holds the final
        // code.
        shader.Code = CalnoDex.Display.DisplaySpace.WithFunctions(shader.Code);
        // A shader is stored only after a miss, so later calls with the same key skip building and
        // rewriting.
        VertexLightShaders.Add(key, shader);
        return shader;
    }
}
