// The engine's stand-in (see stubs/README.md): shader source that is never compiled; its material
// uniforms are read from the code.
using System.Text.RegularExpressions;

namespace Godot;

public partial class Shader : Resource
{
    // "uniform <precision> <type> <name>": global and instance uniforms, and the screen, depth and
    // normal-roughness textures, are not the material's to set.
    private static readonly Regex Uniform = new(
        @"(?<![\w.])(?<scope>global\s+|instance\s+)?uniform\s+(?:(?:lowp|mediump|highp)\s+)?\w+\s+(?<name>\w+)(?<rest>[^;]*);",
        RegexOptions.Compiled);
    private static readonly Regex Comments = new(@"//[^\n]*|/\*.*?\*/", RegexOptions.Compiled | RegexOptions.Singleline);

    public Shader() { }

    public string Code { get; set; } = "";

    // One dictionary per uniform, in the order of the code, holding its "name".
    public Godot.Collections.Array GetShaderUniformList(bool @getGroups = false)
    {
        var uniforms = new Godot.Collections.Array();
        foreach (Match match in Uniform.Matches(Comments.Replace(Code ?? "", " ")))
        {
            if (match.Groups["scope"].Success) continue;
            string rest = match.Groups["rest"].Value;
            if (rest.Contains("hint_screen_texture") || rest.Contains("hint_depth_texture")
                || rest.Contains("hint_normal_roughness_texture")) continue;
            var uniform = new Godot.Collections.Dictionary();
            uniform["name"] = match.Groups["name"].Value;
            uniforms.Add(uniform);
        }
        return uniforms;
    }
}
