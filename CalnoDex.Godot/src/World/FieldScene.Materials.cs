/*
 * Rewrites Godot shader source and sets a per-instance grid so that textured geometry on screen is
 * drawn with affine texture mapping and vertex positions snapped to a screen grid.
 * WithAffineTextures adds an instance uniform and two varyings; it appends to the vertex function
 * a step that snaps clip-space positions to the grid and passes UV multiplied by w, and in the
 * fragment function it divides that by the interpolated w and snaps the sample to texel centres.
 * SetAffineTextures writes the grid into every screen polygon part's instance parameter, and a
 * zero grid turns both effects off.
 */
using Godot;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace CalnoDex.World;

public partial class FieldScene
{
    public Vector2I AffineTextureGrid => _affineGrid;

    public Error SetAffineTextures(Vector2I grid)
    {
        // The grid must be both zero, which turns the effect off, or both positive; a grid with
        // one zero side is rejected.
        if (grid.X < 0 || grid.Y < 0 || (grid.X == 0) != (grid.Y == 0)) return Error.InvalidParameter;
        if (grid == _affineGrid) return Error.Ok;
        _affineGrid = grid;
        PresentOrderingTable();
        var value = AffineValue;
        foreach (var (_, display) in _screenPolygons)
            foreach (var (part, _) in display.Parts)
                part.SetInstanceShaderParameter(AffineParameter, value);
        return Error.Ok;
    }

    private Vector4 AffineValue => new(_affineGrid.X, _affineGrid.Y, 0, 0);

    internal static string WithAffineTextures(string code)
    {
        // Source that already mentions the injected uniform is returned unchanged, so the rewrite
        // can be applied more than once safely.
        if (code.Contains("solderen_affine_uv", StringComparison.Ordinal)) return code;
        int fragment = code.IndexOf("void fragment()", StringComparison.Ordinal);
        if (fragment >= 0)
        {
            int open = code.IndexOf('{', fragment), close = BodyEnd(code, open);
            string body = code[(open + 1)..close];
            // Only the first texture read matched by TextureOfUv supplies the texture whose size
            // the snapped coordinate uses.
            var read = TextureOfUv.Match(body);
            if (read.Success)
            {
                // Dividing UV·w by w undoes perspective correction. When the effect is on, the
                // derivatives of the grid position solve a 2×2 system that moves the coordinate to
                // its value at the grid cell's centre; it is then snapped to a texel centre, with
                // a 1/1024 bias so values at exact texel edges are not floored down.
                string uv = """

                        vec2 solderen_uv = UV;
                        {
                            vec2 solderen_s = solderen_affine_uv.xy / solderen_affine_uv.z;
                            vec2 solderen_g = (solderen_affine_xy / solderen_affine_uv.z + 1.0) * 0.5 * solderen_affine.xy;
                            vec2 solderen_gx = dFdx(solderen_g), solderen_gy = dFdy(solderen_g), solderen_sx = dFdx(solderen_s), solderen_sy = dFdy(solderen_s);
                            if (solderen_affine.x > 0.0) {
                                float solderen_det = solderen_gx.x * solderen_gy.y - solderen_gy.x * solderen_gx.y;
                                vec2 solderen_to = floor(solderen_g) + 0.5 - solderen_g;
                                if (solderen_det != 0.0) {
                                    vec2 solderen_k = vec2(solderen_to.x * solderen_gy.y - solderen_gy.x * solderen_to.y, solderen_gx.x * solderen_to.y - solderen_to.x * solderen_gx.y) / solderen_det;
                                    solderen_s += solderen_sx * solderen_k.x + solderen_sy * solderen_k.y;
                                }
                                vec2 solderen_size = vec2(textureSize(#Texture#, 0));
                                solderen_uv = (floor(solderen_s * solderen_size + 1.0 / 1024.0) + 0.5) / solderen_size;
                            }
                        }

                    """.Replace("#Texture#", read.Groups[1].Value);
                body = TextureOfUv.Replace(body, m =>
                    "(solderen_affine.x > 0.0 ? textureLod(" + m.Groups[1].Value +
                    ", solderen_uv, 0.0) : texture(" + m.Groups[1].Value + ", solderen_own_uv))");
                // The original UV is first written as a placeholder so UvWord cannot rewrite it,
                // then restored, leaving the fallback branch sampling the unmodified UV.
                body = UvWord.Replace(body, "solderen_uv").Replace("solderen_own_uv", "UV", StringComparison.Ordinal);
                code = code[..(open + 1)] + uv + body + code[close..];
            }
        }
        int vertex = code.IndexOf("void vertex()", StringComparison.Ordinal);
        // If the vertex function already writes POSITION, that value is snapped; otherwise the
        // clip position is computed from the model-view and projection matrices.
        string model = vertex < 0 || !WritesPosition.IsMatch(code[vertex..
            BodyEnd(code, code.IndexOf('{', vertex))]) ?
            "PROJECTION_MATRIX * (MODELVIEW_MATRIX * vec4(VERTEX, 1.0))" : "POSITION";
        // Snapping applies only to points in front of the camera (w > 0). The y sign follows the
        // projection matrix's flip so grid rows are counted in the same direction either way;
        // positions are floored to whole cells with a 1/256 bias.
        string affine =
            $$"""

                    {
                        vec4 solderen_clip = {{model}};
                        if (solderen_affine.x > 0.0 && solderen_clip.w > 0.0) {
                            float solderen_down = PROJECTION_MATRIX[1][1] < 0.0 ? 1.0 : -1.0;
                            vec2 solderen_at = (vec2(solderen_clip.x, solderen_clip.y * solderen_down) / solderen_clip.w + 1.0) * 0.5 * solderen_affine.xy;
                            solderen_at = floor(solderen_at + 1.0 / 256.0) / solderen_affine.xy * 2.0 - 1.0;
                            solderen_clip.xy = vec2(solderen_at.x, solderen_at.y * solderen_down) * solderen_clip.w;
                        }
                        POSITION = solderen_clip;
                        solderen_affine_uv = vec4(UV * solderen_clip.w, solderen_clip.w, 0.0);
                        solderen_affine_xy = solderen_clip.xy;
                    }

                """;
        if (vertex < 0) code += $"\nvoid vertex() {{{affine}}}\n";
        else code = code.Insert(BodyEnd(code, code.IndexOf('{', vertex)), affine);
        int mode = code.IndexOf("render_mode", StringComparison.Ordinal);
        // Declarations go after the render_mode statement, or otherwise after the first line;
        // source with no newline gets them at the very start.
        int declarations = mode < 0 ? code.IndexOf('\n') + 1 : code.IndexOf(';', mode) + 1;
        return code.Insert(declarations, "\ninstance uniform vec4 solderen_affine = vec4(0.0);\nvarying vec4 solderen_affine_uv;\nvarying vec2 solderen_affine_xy;\n");
    }

    /// <summary>
    /// Counts braces from the opening one and returns the index of the brace that brings the depth
    /// back to zero; unbalanced source throws.
    /// </summary>
    private static int BodyEnd(string code, int open)
    {
        int depth = 0;
        for (int index = open; index < code.Length; index++)
        {
            if (code[index] == '{') depth++;
            else if (code[index] == '}' && --depth == 0) return index;
        }
        throw new InvalidOperationException("A shader function has no end.");
    }
}
